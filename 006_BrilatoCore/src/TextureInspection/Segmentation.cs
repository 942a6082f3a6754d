/*
 * Registers a rectangular texture zone of a reference image against live frames, cell by cell on a
 * grid. Initialize trims the zone and splits it into cells. It boxes each cell around the detected
 * corner nearest its centre and primes each cell's matcher with reference pixels.
 * FindGridsRegistrationOffsets matches each box in a live frame, may suppress doubtful offsets and
 * interpolates the rest. The shared m_gridInfo offsets then drive the copy, difference and
 * grid-line methods, so both steps must run before those. The preprocessed *_mat images read by
 * the copy and defect methods must be assigned through their protected setters first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Emgu.CV.CvEnum;
using Emgu.CV.Features2D;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using ImagingCore;
using ImagingCore.Contracts;
using Brilato.Core.ImageProcessing;
using Brilato.Core.Inspection;
using TubeContracts.Configuration;
using TubeContracts.Configuration.Inspection;
using TubeContracts.Inspection.Buffers;
using Native;
using JalbeNix.ServiceRegistry;
using TubeContracts.Enums.Inspection;
using Emgu.CV;
using Image = Brilato.Core.ImageProcessing.Image;

namespace Brilato.Core.TextureInspection
{
	/// <summary>
	/// Grid based registration of a texture zone against a reference image.
	/// </summary>
	public class Segmentation : IDisposable
	{
		#region Protected Fields

		/// <summary>
		/// Captured once by the constructor from the shared TextureInspectionControl instance. Most
		/// members cast it to IZoneInspectionSettingsGeneration0 on each use, so the settings
		/// object must implement that interface or those casts throw InvalidCastException.
		/// </summary>
		protected ITextureInspectionSettings Settings { get; private set; }

		/// <summary>
		/// Status codes kept as a cell's assign status. -1 means the matcher produced the offset,
		/// -2 and -3 mean the first or second interpolation pass for that axis filled it, and -4
		/// means no value. -4 is also passed to SetRect to mark a cell without a registration box,
		/// which the code detects with RegBoxRect.X &gt; -1.
		/// </summary>
		protected const int RegOffsetFirstTryAssigned = -1;
		private const int RegOffsetSecondTryAssigned = -2;
		private const int RegOffsetThirdTryAssigned = -3;
		private const int RegOffsetNotAssigned = -4;

		/// <summary>
		/// Single-channel version of the cropped zone, used only for corner detection. It exists
		/// only between Initialize and CleanUp.
		/// </summary>
		protected Mat GrayTextureZone { get; private set; }

		/// <summary>
		/// Inspection-wide settings supplying the subsampling factors, assigned in Initialize, so
		/// every method that divides by those factors needs Initialize first. The factors are used
		/// as integer divisors and must be nonzero.
		/// </summary>
		protected IInspectionSettings m_InspectionSettings;

		#endregion Protected Fields

		#region Private Fields

		/// <summary>
		/// Cached in Initialize so the pixel format stays known after CleanUp has released
		/// ReferenceImage.
		/// </summary>
		private bool m_referenceImageIsGray;

		/// <summary>
		/// True only when Initialize created ReferenceImage from the buffer itself. Dispose then
		/// releases it, while a caller-supplied image is only dropped.
		/// </summary>
		private bool m_ownsReferenceImage;

		/// <summary>
		/// The number of grid cells, horizontal and vertical, independently.
		/// </summary>
		protected Point NumberOfGrids { get; private set; }

		#endregion Private Fields

		#region Protected Properties

		/// <summary>
		/// The image on which the inspection was performed
		/// </summary>
		public Image TextureZoneImagePreprocessed { get; protected set; }

		/// <summary>
		/// The image on which the inspection was performed
		/// </summary>
		public Image TextureZoneImagePreprocessedDownsampled { get; protected set; }

		/// <summary>
		/// The image on which the inspection was performed
		/// </summary>
		public Image TextureZoneImageLivePreprocessed { get; protected set; }



		/// <summary>
		/// Contains the absolute difference between the live image and the preprocessed reference
		/// </summary>
		public Image DefectImage { get; protected set; }

		#endregion Protected Properties

		#region Public Properties

		/// <summary>
		/// Gets or sets the overlay.
		/// </summary>
		/// <value>
		/// The overlay.
		/// </value>
		public WpfImage Overlay { get; protected set; }


		/// <summary>
		/// Stage overlay slots filled by AssignOverlay in Initialize; at most one of them, or
		/// Overlay, holds the drawing target, chosen by SelectedOverlayImage. Only Overlay is drawn
		/// on in this class.
		/// </summary>
		public WpfImage BlurOverlay { get; set; }

		public WpfImage FirstErosionOrDilationOverlay { get; set; }

		public WpfImage SecondDilationOrErosionOverlay { get; set; }

		public WpfImage EdgeOverlay { get; set; }

		public WpfImage DiffOverlay { get; set; }

		/// <summary>
		/// Gets or sets the grid line thickness.
		/// </summary>
		/// <value>
		/// The grid line thickness.
		/// </value>
		public static int GridLineThickness { get; set; } = 1;

		/// <summary>
		/// The texture zone
		/// </summary>
		public Rectangle TextureZone { get; set; }

		/// <summary>
		/// The texture zone
		/// </summary>
		public Rectangle TextureZoneDownsampled { get; set; }

		#endregion Public Properties

		#region Protected Methods

		/// <summary>
		/// The reference image.
		/// </summary>
		protected Image ReferenceImage { get; private set; }

		/// <summary>
		/// The reference image.
		/// </summary>
		protected Image TextureZoneImage { get; private set; }

		/// <summary>
		/// The reference image.
		/// </summary>
		protected Mat TextureZoneImagePreprocessed_mat { get; set; }

		/// <summary>
		/// The reference image.
		/// </summary>
		protected Mat TextureZoneImagePreprocessedDownsampled_mat { get; set; }

		/// <summary>
		/// The reference image.
		/// </summary>
		protected Mat TextureZoneImageLivePreprocessed_mat { get; set; }

		/// <summary>
		/// Contains the absolute difference between the live image and the preprocessed reference
		/// </summary>
		protected Mat DefectImage_mat { get; set; }

		/// <summary>
		/// The grid information.
		/// </summary>
		protected GridInfo[][] m_gridInfo;

		#endregion Protected Methods

		#region Construction

		/// <summary>
		/// Initializes a new instance of the <see cref="Segmentation"/> class.
		/// </summary>
		public Segmentation()
		{
			// The settings object is fixed for the lifetime of this instance, so
			// TextureInspectionControl.Instance must be set up before construction.
			Settings = TextureInspectionControl.Instance.Settings;
		}

		#endregion Construction

		#region Preprocessing
		#region REFERENCE

		/// <summary>
		/// Looked up in the service registry on each access; the as-cast yields null if the
		/// registered entry is not an IWebViewingSettings.
		/// </summary>
		protected static IWebViewingSettings WebViewingSettings => ServiceExtensions.Settings[SettingsType.WebViewing] as IWebViewingSettings;

		protected static bool DoRotate => false;

		#region Segmentation block

		/// <summary>
		/// Sets the features.
		/// </summary>
		/// <param name="srcBuffer">The source buffer.</param>
		public void Initialize
			(
				IExclusiveNativeBuffer srcBuffer,
				Image srcImg,
				Rectangle textureRoi,
				WpfImage drawImage = null,
				bool doDetect = true
			)
		{
			// Re-read on every Initialize, so a changed subsampling setting takes effect with the
			// next call.
			m_InspectionSettings = ZoneProcessingControl<ITextureInspectionSettings, TextureInspectionZone>.InspectionSettings;

			// With no image supplied, the reference is wrapped from the buffer and owned by this
			// instance; CleanUp or Dispose releases it.
			ReferenceImage = srcImg ?? new Image(srcBuffer, processed: false);
			m_ownsReferenceImage = srcImg == null;
			m_referenceImageIsGray = ReferenceImage.IsGray;

			TextureZone = textureRoi;


			#region Need To Rotate Coords
			if (DoRotate)
			{
				// Mirrors the rectangle through the image centre. In a 1000-pixel-wide image, a
				// zone at X 100 with width 200 moves to X 1000 - 300 = 700 and keeps its size.
				var p = new Point(ReferenceImage.Width - (textureRoi.X + textureRoi.Width), ReferenceImage.Height - (textureRoi.Y + textureRoi.Height));
				TextureZone = new Rectangle(p, TextureZone.Size);
			}
			#endregion

			#region Draw Overlay

			// Clears all six overlay slots first so a target from an earlier Initialize never
			// lingers. It then stores the drawing target in the single slot matching
			// SelectedOverlayImage; Original and unknown values use Overlay. A null target leaves
			// every slot null, and DrawOverlay draws only when Overlay is set.
			void AssignOverlay(WpfImage l)
			{
				Overlay = null;
				BlurOverlay = null;
				FirstErosionOrDilationOverlay = null;
				SecondDilationOrErosionOverlay = null;
				EdgeOverlay = null;
				DiffOverlay = null;

				if (l == null)
				{
					Overlay = null;
					return;
				}

				switch (Settings.SelectedOverlayImage)
				{
					case SelectedTextureInspectionOverlayImage.Blur:
						BlurOverlay = l;
						break;

					case SelectedTextureInspectionOverlayImage.FirstErosionOrDilation:
						FirstErosionOrDilationOverlay = l;
						break;

					case SelectedTextureInspectionOverlayImage.SecondDilationOrErosion:
						SecondDilationOrErosionOverlay = l;
						break;

					case SelectedTextureInspectionOverlayImage.Edge:
						EdgeOverlay = l;
						break;

					case SelectedTextureInspectionOverlayImage.Diff:
						DiffOverlay = l;
						break;

					case SelectedTextureInspectionOverlayImage.Original:
					default:
						Overlay = l;
						break;
				}
			}

			AssignOverlay(drawImage);
			#endregion

			// Trim TextureZone
			int left = Math.Max(0, TextureZone.X),
				top = Math.Max(0, TextureZone.Y),
				width = TextureZone.Width,
				height = TextureZone.Height;

			// Clips the zone to the right and bottom image edges. Example: image width 1000 with
			// zone X 900 and width 200 gives Right 1100, so width becomes min(1000 - 900, 200) =
			// 100.
			if (TextureZone.Right > ReferenceImage.Width)
			{
				width = Math.Min(ReferenceImage.Width - TextureZone.X, TextureZone.Width);
			}
			if (TextureZone.Bottom > ReferenceImage.Height)
			{
				height = Math.Min(ReferenceImage.Height - TextureZone.Y, TextureZone.Height);
			}

			// From here on TextureZone is the clipped rectangle that every grid loop walks.
			TextureZone = new Rectangle(left, top, width, height);

			// Builds the downsampled zone by integer division, which rounds toward zero. Example:
			// X 101 and width 301 with horizontal subsampling 2 give X 50 and width 150.
			left = TextureZone.X / m_InspectionSettings.SubsamplingHorizontal;
			width = TextureZone.Width / m_InspectionSettings.SubsamplingHorizontal;

			top = TextureZone.Y / m_InspectionSettings.SubsamplingVertical;
			height = TextureZone.Height / m_InspectionSettings.SubsamplingVertical;

			TextureZoneDownsampled = new Rectangle(left, top, width, height);

			// Crop takes reference-image coordinates. The cropped zone image and every
			// registration box coordinate below are zone-local, with (0, 0) at the zone's
			// top-left.
			TextureZoneImage = ReferenceImage.Crop(TextureZone, "text area");
			// Allows one more cell than there are full cells on each axis, so a partial trailing
			// cell still has an entry. Example: width 350 with grid width 100 gives 4 columns,
			// three full and one 50 pixels wide. Width 300 also gives 4, and the loops that step
			// across the zone then visit only the first 3.
			NumberOfGrids
					= new Point(TextureZone.Width / ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Width + 1,
								TextureZone.Height / ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Height + 1);

			// Initializes grid rectangles to nonexistent
			m_gridInfo = new GridInfo[NumberOfGrids.Y][];
			// m_gridInfo is indexed [row][column]. GridInfo is a struct, since its methods are
			// called on fresh array elements, so each cell is updated in place through the array
			// or a ref local.
			for (var i = 0; i < NumberOfGrids.Y; i++)
			{
				m_gridInfo[i] = new GridInfo[NumberOfGrids.X];
				for (var j = 0; j < NumberOfGrids.X; j++)
				{
					// Every cell starts without a box, with status -4 and a zero offset.
					// DetectFeature later gives a box only to cells that contain a corner.
					m_gridInfo[i][j].SetRect(RegOffsetNotAssigned, RegOffsetNotAssigned);
					m_gridInfo[i][j].SetStatusAndOffset(RegOffsetNotAssigned, RegOffsetNotAssigned, 0, 0);

					// Each cell gets its own matcher instance, so the row-parallel loop in
					// FindGridsRegistrationOffsets never shares one matcher between threads.
					if (((IZoneInspectionSettingsGeneration0)Settings).UseSSD)
					{
						m_gridInfo[i][j].Registration = new SumOfSquaredDifferencesAvx2();
					}
					else
					{
						m_gridInfo[i][j].Registration = new SumOfAbsoluteDifferencesAvx2();
					}

					m_gridInfo[i][j].IsSuppressed = false;
					m_gridInfo[i][j].VoteCount = 0;
				}
			}

			// use GrayTextureZone Mat to find corners.
			var inImg = TextureZoneImage.Lock();
			// For a gray reference, the Mat wraps the zone image's locked pixels directly.
			// Otherwise the 4-channel BGRA pixels are converted into a newly allocated one-channel
			// Mat.
			if (m_referenceImageIsGray)
			{
				GrayTextureZone = new Mat(TextureZone.Height, TextureZone.Width, DepthType.Cv8U, 1, inImg.Scan0, inImg.Stride);
			}
			else
			{
				using (var threeByteSizedTextureZone = new Mat(TextureZone.Height, TextureZone.Width, DepthType.Cv8U, 4, inImg.Scan0, inImg.Stride))
				{
					GrayTextureZone = new Mat(TextureZone.Height, TextureZone.Width, DepthType.Cv8U, 1);
					CvInvoke.CvtColor(threeByteSizedTextureZone, GrayTextureZone, ColorConversion.Bgra2Gray);
				}
			}

			TextureZoneImage.Unlock(inImg);

			// registration time!
			if (doDetect)
			{
				// Order matters: DetectFeature needs GrayTextureZone, InitGridsRegistration needs
				// the boxes DetectFeature sets plus the zone image, and CleanUp then releases
				// both. With doDetect false nothing is released here and no cell gets a box.
				DetectFeature();

				InitGridsRegistration(TextureZoneImage, ((IZoneInspectionSettingsGeneration0)Settings).RegistrationSearchRadius.ToGdiSize());

				// Passes true only when this instance created the reference, so a caller's image
				// is never disposed here.
				CleanUp(srcImg == null);
			}
		}

		/// <summary>
		/// Releases the corner-detection and zone images once registration is set up; the reference
		/// is released only when clearReference is true. Each field is nulled so a later Dispose
		/// skips it.
		/// </summary>
		protected void CleanUp(bool clearReference)
		{
			GrayTextureZone?.Dispose();
			GrayTextureZone = null;

			if (clearReference)
			{
				ReferenceImage?.Dispose();
				ReferenceImage = null;
			}

			TextureZoneImage?.Dispose();
			TextureZoneImage = null;
		}

		#endregion Segmentation block

		#region Feature block

		/// <summary>
		/// Finds the corners.
		/// </summary>
		/// <param name="cornersMaxNumber">The maximum number of corners.</param>
		/// <param name="cornersQualityLevel">The minimum quality level of a corner.</param>
		/// <param name="cornersMinDistance">The minimum distance between corners.</param>
		/// <param name="cornersAverageBlockSize">The block size used for the corner evaluation.</param>
		/// <param name="cornersUseHarrisDetector">Whether the Harris detector is used.</param>
		/// <param name="cornersFreeParameterHarrisDetector">The free parameter of the Harris detector.</param>
		/// <returns></returns>
		private CCLKeyPoint[] FindCorners(
			int cornersMaxNumber, double cornersQualityLevel, double cornersMinDistance, int cornersAverageBlockSize, bool cornersUseHarrisDetector, double cornersFreeParameterHarrisDetector
			)
		{
			// Runs the OpenCV good-features-to-track detector on the gray zone with the configured
			// limits; keypoint coordinates are zone-local floats.
			var good = new GFTTDetector(cornersMaxNumber, cornersQualityLevel, cornersMinDistance, cornersAverageBlockSize,
				cornersUseHarrisDetector, cornersFreeParameterHarrisDetector);
			var keyPointInfos = good.Detect(GrayTextureZone);
			good.Dispose();

			// Only each keypoint's position is kept; the other keypoint data from the detector is
			// dropped.
			var results = new CCLKeyPoint[keyPointInfos.Length];

			for (int i = 0; i < keyPointInfos.Length; i++)
			{
				results[i].SetPoint(keyPointInfos[i].Point);
			}

			return results;
		}

		/// <summary>
		/// Detects the corners and assigns a registration box to each grid cell.
		/// </summary>
		protected virtual unsafe void DetectFeature()
		{
			var corners = FindCorners(
				((IZoneInspectionSettingsGeneration0)Settings).CornersMaxNumber, ((IZoneInspectionSettingsGeneration0)Settings).CornersQualityLevel, ((IZoneInspectionSettingsGeneration0)Settings).CornersMinDistance, ((IZoneInspectionSettingsGeneration0)Settings).CornersAverageBlockSize,
				((IZoneInspectionSettingsGeneration0)Settings).CornersUseHarrisDetector, ((IZoneInspectionSettingsGeneration0)Settings).CornersFreeParameterHarrisDetector
				);

			// Binary map of the zone: zero everywhere and 255 at each corner rounded to the
			// nearest pixel, so each cell can be searched for corners with FindNonZero.
			using (Mat cornersDetected = new Mat(TextureZone.Height, TextureZone.Width, DepthType.Cv8U, 1))
			{
				cornersDetected.SetTo(new MCvScalar(0));

				unsafe
				{
					// Indexes the map with TextureZone.Width as the row step, which matches the
					// packed layout of a freshly allocated 8-bit one-channel Mat. Example: a
					// corner at (12.6, 40.3) marks row 40, column 13.
					var pSrc = (byte*)cornersDetected.DataPointer.ToPointer();
					for (int i = 0; i < corners.Length; i++)
					{
						pSrc[(int)(corners[i].Point.Y + 0.5) * TextureZone.Width + (int)(corners[i].Point.X + 0.5)] = 255;
					}
				}

				// corners.Data is organized in X-Y coordinates
				for (int j = 0, a = 0; j < (TextureZone.Height - ((IZoneInspectionSettingsGeneration0)Settings).RegistrationBoxSize.Height); j += ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Height, a++)
				{
					// A cell is searched at each grid step only while a whole registration box
					// still fits before the zone edge. Example: zone width 300, grid 100, box 64:
					// starts 0, 100 and 200 pass (200 < 236), so three columns are searched. With
					// width 250, start 200 fails against 186, leaving the third column without
					// boxes.
					for (int b = 0, d = 0; b < (TextureZone.Width - ((IZoneInspectionSettingsGeneration0)Settings).RegistrationBoxSize.Width); b += ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Width, d++)
					{
						using (var nRects = new VectorOfPoint())
						{
							// The cell rectangle is clipped at the zone edge, so a trailing cell
							// can be narrower than the grid size.
							var roi = new Rectangle(b, j,
							Math.Min(((IZoneInspectionSettingsGeneration0)Settings).GridSize.Width, TextureZone.Width - b), Math.Min(((IZoneInspectionSettingsGeneration0)Settings).GridSize.Height, TextureZone.Height - j));
							using (Mat current = new Mat(cornersDetected, roi))
							{
								// FindNonZero returns corner positions relative to the cell; a
								// cell with no corner keeps its -4 box.
								CvInvoke.FindNonZero(current, nRects);
								if (nRects.Size > 0)
								{
									// the smallest distance to the expected center
									var mindist = int.MaxValue;
									var j1 = 0;
									for (var i1 = 0; i1 < nRects.Size; ++i1)
									{
										// Uses Manhattan distance from the cell centre; with the
										// strict comparison, ties keep the first corner found.
										var dist = Math.Abs(roi.Width / 2 - nRects[i1].X) + Math.Abs(roi.Height / 2 - nRects[i1].Y);
										if (dist < mindist)
										{
											mindist = dist;
											j1 = i1;
										}
									}
									// Centres the box on the chosen corner in zone coordinates,
									// then clamps it into [0, zone size - box size]. Example: box
									// 64, cell starting at x 100, corner at cell x 10: 110 - 32 =
									// 78 lies inside the range, so the box spans 78 to 141.
									m_gridInfo[a][d].SetRect(Math.Min(Math.Max(0, nRects[j1].X + b - ((IZoneInspectionSettingsGeneration0)Settings).RegistrationBoxSize.Width / 2), TextureZone.Width - ((IZoneInspectionSettingsGeneration0)Settings).RegistrationBoxSize.Width),
									Math.Min(Math.Max(0, nRects[j1].Y + j - ((IZoneInspectionSettingsGeneration0)Settings).RegistrationBoxSize.Height / 2), TextureZone.Height - ((IZoneInspectionSettingsGeneration0)Settings).RegistrationBoxSize.Height));
								}
							}
						}
					}
				}

				// Draws the grid and boxes only when Initialize stored a target in Overlay.
				DrawOverlay(corners);
			}
		}

		/// <summary>
		/// Wraps the overlay back buffer as a 4-channel Mat the size of the reference image, so
		/// Overlay must be a 32-bit image of exactly that size. Drawing happens in zone-local
		/// coordinates through a sub-Mat at TextureZone.
		/// </summary>
		private void DrawOverlay(CCLKeyPoint[] corners)
		{
			if (Overlay == null)
			{
				return;
			}
			// The bitmap stays locked for all of the drawing and is unlocked at the end of the
			// inner block.
			Overlay.Lock();

			using (var overlayMat = new Mat(ReferenceImage.Height, ReferenceImage.Width, DepthType.Cv8U, 4, Overlay.Writeable.BackBuffer, Overlay.Stride))
			{
				using (var subImage = new Mat(overlayMat, TextureZone))
				{
					// Overlay the features found
					MCvScalar gridLineColorScalar, boxColorScalar, wfInconsistentColorScalar;

					if (subImage.NumberOfChannels == 4)
					{
						gridLineColorScalar /* green color */ = new MCvScalar(0 /* b*/, 255 /* g */, 0 /* r */, 255 /* alpha */);
						boxColorScalar /* blue color */ = new MCvScalar(255 /* b */, 0 /* g */, 0 /* r */, 255 /* alpha */);
						wfInconsistentColorScalar /* dark green color */ = new MCvScalar(0 /* b */, 128 /* g */, 0 /* r */, 255 /* alpha */);
					}
					else
					{
						gridLineColorScalar /* green color */ = new MCvScalar(0 /* b */, 255 /* g */, 0 /* r */);
						boxColorScalar /* blue color */ = new MCvScalar(255 /* b */, 0 /* g */, 0 /* r */);
						wfInconsistentColorScalar /* dark green color */ = new MCvScalar(0 /* b */, 128 /* g */, 0 /* r */);
					}

					// Horizontals
					for (int i = ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Height; i < TextureZone.Height; i += ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Height)
					{
						// Draws horizontal grid lines at each multiple of the grid height inside
						// the zone, so the zone's own top edge gets no line. The vertical lines
						// below follow the same rule.
						CvInvoke.Line(subImage, new Point(0, i), new Point(TextureZone.Width, i), gridLineColorScalar, GridLineThickness, LineType.EightConnected, 0);
					}

					// Verticals
					for (int j = ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Width; j < TextureZone.Width; j += ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Width)
					{
						CvInvoke.Line(subImage, new Point(j, 0), new Point(j, TextureZone.Height), gridLineColorScalar, GridLineThickness, LineType.EightConnected, 0);
					}

					// Rectangles
					var boxSize = ((IZoneInspectionSettingsGeneration0)Settings).RegistrationBoxSize.ToGdiSize();
					for (int j = 0; j < NumberOfGrids.Y; ++j)
					{
						for (int i = 0; i < NumberOfGrids.X; ++i)
						{
							// A cell with a box gets its box outlined in blue; a cell without one
							// gets its whole grid cell outlined in dark green.
							if (m_gridInfo[j][i].RegBoxRect.X > -1)
							{
								CvInvoke.Rectangle(subImage, new Rectangle(m_gridInfo[j][i].RegBoxRect, boxSize), boxColorScalar, GridLineThickness, LineType.EightConnected, 0);
							}
							else
							{
								CvInvoke.Rectangle(subImage,
									new Rectangle(i * ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Width, j * ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Height, ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Width, ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Height),
									wfInconsistentColorScalar, GridLineThickness, LineType.EightConnected, 0);
							}
						}
					}

					Overlay.Unlock(null);
				}
			}
		}

		/// <summary>
		/// Draws the borders between grid cells with differing registration offsets.
		/// </summary>
		/// <param name="srcImage"></param>
		/// <param name="pixelValue"></param>
		/// <param name="bytesPerPixel">source image's bytes per pixel value. Either 1 or 4</param>
		public unsafe void ApplyDefectSuppressionOnGridLines(ExclusiveNativeBuffer srcImage, int pixelValue = 0, int bytesPerPixel = 1)
		{
			if (srcImage == null)
			{
				throw new ArgumentNullException(nameof(srcImage));
			}

			// srcImage is addressed in full-image coordinates, the same as TextureZone. A cell's
			// top or left border is overwritten with pixelValue on the zone's first row or column.
			// It is also overwritten wherever the cell's offset differs from the cell above or to
			// its left, tracing the seams between differently registered areas.
			var srcImageStride = srcImage.Stride;
			var srcImageWidth = srcImage.ColumnsInUse;
			var src = srcImage.MemoryPtr;

			for (int j = TextureZone.Y, a = 0; j < TextureZone.Bottom; j += ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Height, a++)
			{
				for (int b = TextureZone.X, c = 0; b < TextureZone.Right; b += ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Width, c++)
				{
					// a and c count cell rows and columns while j and b step through absolute
					// pixel positions. m_gridInfo must have an entry for every cell these loops
					// reach, which the +1 in NumberOfGrids provides.
					ref var gridInfo = ref m_gridInfo[a][c];

					// Width in bytes and bottom line of the grid cell
					var gWidth = ((b + Math.Min(((IZoneInspectionSettingsGeneration0)Settings).GridSize.Width, TextureZone.Right - b)) - b) * bytesPerPixel;
					// gWidth reduces to min(grid width, Right - b) times bytesPerPixel; Right
					// 1000, b 950, grid 100 and 4 bytes per pixel give 200 bytes. gHeight is the
					// exclusive bottom row of the cell.
					var gHeight = j + Math.Min(((IZoneInspectionSettingsGeneration0)Settings).GridSize.Height, TextureZone.Bottom - j);

					// Top line
					if (a == 0 || m_gridInfo[a - 1][c].RegBoxOffset.X != gridInfo.RegBoxOffset.X || m_gridInfo[a - 1][c].RegBoxOffset.Y != gridInfo.RegBoxOffset.Y)
					{
						// The top border is filled as gWidth bytes through memset, whereas the
						// left border below writes pixelValue per pixel as a single byte or a
						// whole int.
						ImagingCore.Memory.memset((void*)((byte*)src.ToPointer() + j * srcImageStride + b * bytesPerPixel), pixelValue, gWidth);
					}

					// Left line
					if (c == 0 || m_gridInfo[a][c - 1].RegBoxOffset.X != gridInfo.RegBoxOffset.X || m_gridInfo[a][c - 1].RegBoxOffset.Y != gridInfo.RegBoxOffset.Y)
					{
						// One-byte pixels are stepped by Stride, but four-byte pixels are stepped
						// by ColumnsInUse ints, so 32-bit buffers must have rows packed at that
						// width.
						if (bytesPerPixel == 1)
						{
							// Handle one byte per pixel, e.g. for src monochrome image
							var dst = (byte*)src.ToPointer() + j * srcImageStride + b;
							for (int y = j; y < gHeight; y++, dst += srcImageStride)
							{
								*dst = (byte)pixelValue;
							}
						}
						else
						{
							// Handle four bytes per pixel, e.g. for src bgr buffer
							var dst = (int*)src.ToPointer() + j * srcImageWidth + b;
							for (int y = j; y < gHeight; y++, dst += srcImageWidth)
							{
								*dst = pixelValue;
							}
						}
					}
				}
			}
		}

		#endregion Feature block

		#region Registration block

		/// <summary>
		/// Initializes the images for registration by precalculating downsampled images.
		/// </summary>
		/// <param name="referenceImage">The source image</param>
		/// <param name="searchRadius">The search radius for registration</param>
		public void InitGridsRegistration(Image referenceImage, Size searchRadius)
		{
			if (referenceImage == null)
			{
				throw new ArgumentNullException(nameof(referenceImage));
			}

			// Initialize calls this with the cropped zone image, so zone-local box coordinates
			// address it directly. Only cells with a box get their matcher initialized. A cell
			// without one keeps a matcher that FindGridsRegistrationOffsets never calls.
			var referenceImageBitmapData = referenceImage.Lock();

			if (Settings.ApplyRegistrationAfterPreprocessing == true)
			{
				// Box position and size are scaled down by the subsampling factors: a 64x64 box at
				// (78, 120) with 2x2 subsampling becomes 32x32 at (39, 60).
				Size downsampledRegBoxSize = new Size(((IZoneInspectionSettingsGeneration0)Settings).RegistrationBoxSize.Width / m_InspectionSettings.SubsamplingHorizontal, ((IZoneInspectionSettingsGeneration0)Settings).RegistrationBoxSize.Height / m_InspectionSettings.SubsamplingVertical);
				for (int gridYIdx = 0; gridYIdx < NumberOfGrids.Y; ++gridYIdx)
				{
					for (int gridXIdx = 0; gridXIdx < NumberOfGrids.X; ++gridXIdx)
					{
						ref var gridInfo = ref m_gridInfo[gridYIdx][gridXIdx];
						if (gridInfo.RegBoxRect.X > -1)
						{
							gridInfo.Registration.InitDownSampling(referenceImageBitmapData.Scan0,
							referenceImageBitmapData.Stride,
							new Size(referenceImageBitmapData.Width, referenceImageBitmapData.Height),
							new Rectangle(gridInfo.RegBoxRect.X / m_InspectionSettings.SubsamplingHorizontal,
										  gridInfo.RegBoxRect.Y / m_InspectionSettings.SubsamplingVertical,
										  downsampledRegBoxSize.Width,
										  downsampledRegBoxSize.Height), /* pass coordinate of reg box as region here */
							searchRadius,
							referenceImage.IsGray,
							((IZoneInspectionSettingsGeneration0)Settings).EnableDownSamplingRegistration);
						}
					}
				}
			}
			else
			{
				var regBoxSize = ((IZoneInspectionSettingsGeneration0)Settings).RegistrationBoxSize.ToGdiSize();
				for (int gridYIdx = 0; gridYIdx < NumberOfGrids.Y; ++gridYIdx)
				{
					for (int gridXIdx = 0; gridXIdx < NumberOfGrids.X; ++gridXIdx)
					{
						ref var gridInfo = ref m_gridInfo[gridYIdx][gridXIdx];
						if (gridInfo.RegBoxRect.X > -1)
						{
							gridInfo.Registration.InitDownSampling(referenceImageBitmapData.Scan0,
							referenceImageBitmapData.Stride,
							new Size(referenceImageBitmapData.Width, referenceImageBitmapData.Height),
							new Rectangle(gridInfo.RegBoxRect, regBoxSize), /* pass coordinate of reg box as region here */
							searchRadius,
							referenceImage.IsGray,
							((IZoneInspectionSettingsGeneration0)Settings).EnableDownSamplingRegistration);
						}
					}
				}
			}

			referenceImage.Unlock(referenceImageBitmapData);
		}

		/// <summary>
		/// Gets the grids registration offsets.
		/// </summary>
		/// <param name="liveImage">The image</param>
		/// <param name="initialOffset">The initial offset</param>
		public void FindGridsRegistrationOffsets(Image liveImage, Point initialOffset)
		{
			if (liveImage == null)
			{
				throw new ArgumentNullException(nameof(liveImage));
			}
			// A locked Image is a plain bitmap, so a top line of 0 and an all-ones mask are
			// passed; with the masking used in ApplyRegistrationOffsetsToImage, (0 + y) & -1 is
			// just y. TextureZone.X and Y shift the zone-local boxes into live-image coordinates.
			var liveImageBitmapData = liveImage.Lock();
			FindGridsRegistrationOffsets(
				liveImageBitmapData.Scan0, liveImageBitmapData.Stride, liveImageBitmapData.Width, liveImageBitmapData.Height,
				0, unchecked((long)-1), /* irrelevant parameters for live image*/
				TextureZone.X, TextureZone.Y,
				initialOffset);
			liveImage.Unlock(liveImageBitmapData);
		}

		public unsafe void FindGridsRegistrationOffsets(ExclusiveNativeBuffer liveImage, Point initialOffset)
		{
			if (liveImage == null)
			{
				throw new ArgumentNullException(nameof(liveImage));
			}

			// Takes a snapshot of every row and disposes it once the offsets are found; the
			// snapshot overload passes on its ring-buffer top line and mask.
			using (var liveBitmap = liveImage.CreateSnapShot(0, liveImage.Height))
			{
				FindGridsRegistrationOffsets(liveBitmap, initialOffset);
			}
		}

		public unsafe void FindGridsRegistrationOffsets(ExclusiveNativeSnapshotBuffer liveImage, Point initialOffset)
		{
			if (liveImage == null)
			{
				throw new ArgumentNullException(nameof(liveImage));
			}

			FindGridsRegistrationOffsets(
				liveImage.MemoryPtr, liveImage.Stride, liveImage.Width, liveImage.Height,
				liveImage.TopLine, liveImage.CircularRowsMask,
				TextureZone.X, TextureZone.Y,
				initialOffset);
		}

		/// <summary>
		/// Fills m_gridInfo with one offset per cell for this frame in four stages: parallel
		/// matching, optional voting, optional extreme-value suppression and interpolation. Each
		/// offset is stored as matcher result plus initialOffset, in downsampled pixels when
		/// ApplyRegistrationAfterPreprocessing is true and in full pixels otherwise.
		/// </summary>
		public void FindGridsRegistrationOffsets(IntPtr liveImagePtr, int liveImageStride, int liveImageWidth, int liveImageHeight, long liveImageTopLine, long liveImageCircularRowsMask,
			int roiX, int roiY, Point initialOffset)
		{
			// Each grid row is registered in parallel; the registration box of every cell
			// is matched against the live image within the search radius.
			var initialOffset_ = initialOffset;
			// Each iteration writes only its own row of m_gridInfo, so parallel iterations never
			// touch the same cell.
			Parallel.For
			(   0, NumberOfGrids.Y,
				gridYIdx =>
				{
					// This branch adds neither roiX nor roiY, so boxes are placed at their
					// downsampled zone-local coordinates plus initialOffset; the other branch adds
					// both to reach full-image coordinates.
					if (Settings.ApplyRegistrationAfterPreprocessing == true)
					{
						Size regBoxSize = new Size(((IZoneInspectionSettingsGeneration0)Settings).RegistrationBoxSize.Width / m_InspectionSettings.SubsamplingHorizontal, ((IZoneInspectionSettingsGeneration0)Settings).RegistrationBoxSize.Height / m_InspectionSettings.SubsamplingVertical);
						// Example: search radius 16x8 with subsampling 2x1 becomes 8x8, the same
						// window the extreme check below uses.
						Size regSearchRadius = new Size(((IZoneInspectionSettingsGeneration0)Settings).RegistrationSearchRadius.Width / m_InspectionSettings.SubsamplingHorizontal, ((IZoneInspectionSettingsGeneration0)Settings).RegistrationSearchRadius.Height / m_InspectionSettings.SubsamplingVertical);

						for (int gridXIdx = 0; gridXIdx < NumberOfGrids.X; ++gridXIdx)
						{
							ref var gridInfo = ref m_gridInfo[gridYIdx][gridXIdx];
							if (gridInfo.RegBoxRect.X > -1)
							{
								gridInfo.Registration.Process(liveImagePtr,
																  liveImageStride,
																  new Size(liveImageWidth, liveImageHeight),
																  new Rectangle(gridInfo.RegBoxRect.X / m_InspectionSettings.SubsamplingHorizontal + initialOffset_.X,
																				gridInfo.RegBoxRect.Y / m_InspectionSettings.SubsamplingVertical + initialOffset_.Y,
																				regBoxSize.Width, regBoxSize.Height),
																  regSearchRadius,
																  liveImageTopLine,
																  liveImageCircularRowsMask,
																  true, // always true for live image
																  out var regOffset,
																  out var corr
																  );

								// Marks both axes -1 and stores an offset that includes
								// initialOffset: an initial offset of (3, -2) and a matcher result
								// of (1, 1) store (4, -1).
								gridInfo.SetStatusAndOffset(RegOffsetFirstTryAssigned, RegOffsetFirstTryAssigned, regOffset.X + initialOffset_.X, regOffset.Y + initialOffset_.Y);
							}
							else
							{
								// Resetting cells without a box, plus suppression and votes, on
								// every call matters because interpolation overwrites statuses.
								// Without it, values from the previous frame would act as anchors.
								gridInfo.SetStatusAndOffset(RegOffsetNotAssigned, RegOffsetNotAssigned, 0, 0);
							}

							gridInfo.IsSuppressed = false;
							gridInfo.VoteCount = 0;
						}
					}
					else
					{
						var regBoxSize = ((IZoneInspectionSettingsGeneration0)Settings).RegistrationBoxSize.ToGdiSize();
						var regSearchRadius = ((IZoneInspectionSettingsGeneration0)Settings).RegistrationSearchRadius.ToGdiSize();

						for (int gridXIdx = 0; gridXIdx < NumberOfGrids.X; ++gridXIdx)
						{
							ref var gridInfo = ref m_gridInfo[gridYIdx][gridXIdx];
							if (gridInfo.RegBoxRect.X > -1)
							{
								gridInfo.Registration.Process(liveImagePtr,
																  liveImageStride,
																  new Size(liveImageWidth, liveImageHeight),
																  new Rectangle(new Point(roiX + gridInfo.RegBoxRect.X + initialOffset_.X, roiY + gridInfo.RegBoxRect.Y + initialOffset_.Y),
																				regBoxSize),
																  regSearchRadius,
																  liveImageTopLine,
																  liveImageCircularRowsMask,
																  m_referenceImageIsGray,
																  out var regOffset,
																  out var corr
																  );

								gridInfo.SetStatusAndOffset(RegOffsetFirstTryAssigned, RegOffsetFirstTryAssigned, regOffset.X + initialOffset_.X, regOffset.Y + initialOffset_.Y);
							}
							else
							{
								gridInfo.SetStatusAndOffset(RegOffsetNotAssigned, RegOffsetNotAssigned, 0, 0);
							}

							gridInfo.IsSuppressed = false;
							gridInfo.VoteCount = 0;
						}
					}
				}
			);

			// Voting runs as two complete passes, so every count is taken before any cell is
			// suppressed and suppression never changes a neighbour's vote.
			if (((IZoneInspectionSettingsGeneration0)Settings).EnableBadRegistrationSuppressionVoting == true)
			{
				#region Check consistency voting

				for (var i = 0; i < NumberOfGrids.Y; ++i)
				{
					for (var j = 0; j < NumberOfGrids.X; ++j)
					{
						ref var gridInfo = ref m_gridInfo[i][j];
						if (gridInfo.RegBoxAssignStatus.X == RegOffsetFirstTryAssigned) // first try assigned
						{
							// Window bounds clamp at the grid edges. Example: radius 1x1 at the
							// top-left cell covers rows 0-1 and columns 0-1, so at most 3
							// neighbours; an inner cell has up to 8.
							var i1 = Math.Max(0, i - ((IZoneInspectionSettingsGeneration0)Settings).VotingWindowRadiusSize.Height);
							var imax = Math.Min(NumberOfGrids.Y, i + ((IZoneInspectionSettingsGeneration0)Settings).VotingWindowRadiusSize.Height + 1);
							for (var j1 = i1; j1 < imax; ++j1)
							{
								var j2 = Math.Max(0, j - ((IZoneInspectionSettingsGeneration0)Settings).VotingWindowRadiusSize.Width);
								var jmax = Math.Min(NumberOfGrids.X, j + ((IZoneInspectionSettingsGeneration0)Settings).VotingWindowRadiusSize.Width + 1);
								for (var j3 = j2; j3 < jmax; ++j3)
								{
									// Only directly matched cells vote. A neighbour agrees when
									// both axis differences are within
									// MaximumAcceptableRegOffsetDifferenceForGrids, and the cell
									// itself always agrees, hence the decrement after the loop.
									if (m_gridInfo[j1][j3].RegBoxAssignStatus.X == RegOffsetFirstTryAssigned) // if successfully assigned from the previous stage
									{
										if (Math.Abs(gridInfo.RegBoxOffset.X - m_gridInfo[j1][j3].RegBoxOffset.X)
												<= ((IZoneInspectionSettingsGeneration0)Settings).MaximumAcceptableRegOffsetDifferenceForGrids
											&& Math.Abs(gridInfo.RegBoxOffset.Y - m_gridInfo[j1][j3].RegBoxOffset.Y)
												<= ((IZoneInspectionSettingsGeneration0)Settings).MaximumAcceptableRegOffsetDifferenceForGrids)
										{
											++gridInfo.VoteCount;
										}
									}
								}
							}

							--gridInfo.VoteCount; // exclude self
						}
					}
				}

				for (var i = 0; i < NumberOfGrids.Y; ++i)
				{
					for (var j = 0; j < NumberOfGrids.X; ++j)
					{
						ref var gridInfo = ref m_gridInfo[i][j];
						// From the first stage successfully assigned ... but too few votes cast from its neighbours
						if (gridInfo.RegBoxAssignStatus.X == RegOffsetFirstTryAssigned
							&& gridInfo.VoteCount < ((IZoneInspectionSettingsGeneration0)Settings).MinimumVotesAcceptanceThreshold)
						{
							// Example: a threshold of 4 with 3 agreeing neighbours suppresses the
							// cell. A suppressed cell keeps its measured offset but is no longer
							// used as an interpolation anchor.
							gridInfo.IsSuppressed = true;
						}
					}
				}

				#endregion Check consistency voting
			}

			#region extreme error correction method
			if (((IZoneInspectionSettingsGeneration0)Settings).EnableBadRegistrationSuppressionExtreme == true)
			{
				// Offsets that lie on the border of the search window in both directions
				// are not trustworthy and are suppressed.

				var radius = new Point(((IZoneInspectionSettingsGeneration0)Settings).RegistrationSearchRadius.Width, ((IZoneInspectionSettingsGeneration0)Settings).RegistrationSearchRadius.Height);

				// The bounds must match the window the matcher searched, which in preprocessed
				// mode is the downsampled radius.
				if (Settings.ApplyRegistrationAfterPreprocessing == true)
				{
					radius.X = (int)(((IZoneInspectionSettingsGeneration0)Settings).RegistrationSearchRadius.Width / m_InspectionSettings.SubsamplingHorizontal);
					radius.Y = (int)(((IZoneInspectionSettingsGeneration0)Settings).RegistrationSearchRadius.Height / m_InspectionSettings.SubsamplingVertical);
				}

				var xmin = initialOffset_.X - radius.X;
				var xmax = initialOffset_.X + radius.X;
				var ymin = initialOffset_.Y - radius.Y;
				var ymax = initialOffset_.Y + radius.Y;

				for (var i = 0; i < NumberOfGrids.Y; ++i)
				{
					for (var j = 0; j < NumberOfGrids.X; ++j)
					{
						ref var gridInfo = ref m_gridInfo[i][j];
						// Only a corner of the search window counts: with initial offset (0, 0)
						// and radius 8, an offset of (8, -8) is suppressed while (8, 3) is kept.
						// The check runs on every cell, including those without a box.
						if ((gridInfo.RegBoxOffset.X == xmin || gridInfo.RegBoxOffset.X == xmax) &&
							 (gridInfo.RegBoxOffset.Y == ymin || gridInfo.RegBoxOffset.Y == ymax))
						{
							gridInfo.IsSuppressed = true;
						}
					}
				}
			}
			#endregion

			#region Interpolation for assigning registration offset values for the remaining registration undefined boxes.
			// Four passes fill X offsets down columns (status -2), then along rows (-3), then Y
			// offsets along rows (-2) and down columns (-3). In each line, anchors are cells whose
			// status on that axis is not -4 and that are not suppressed. Cells before the first
			// anchor copy it, cells between anchors are interpolated linearly and cells after the
			// last anchor copy it. A line without anchors is left untouched.
			for (var colI = 0; colI < NumberOfGrids.X; ++colI)
			{
				var rowRef = 0;
				for (; rowRef < NumberOfGrids.Y; ++rowRef)
				{
					if (m_gridInfo[rowRef][colI].RegBoxAssignStatus.X == RegOffsetNotAssigned || m_gridInfo[rowRef][colI].IsSuppressed == true)
					{
						continue;
					}

					var prev = rowRef;
					// prevPoint is a copy of the anchor struct, so writes into the cells being
					// filled never change the value the interpolation starts from.
					var prevPoint = m_gridInfo[prev][colI];
					for (var j = 0; j < prev; ++j)
					{
						m_gridInfo[j][colI].SetX(RegOffsetSecondTryAssigned, prevPoint.RegBoxOffset.X);
					}
					for (++rowRef; rowRef < NumberOfGrids.Y; ++rowRef)
					{
						if (m_gridInfo[rowRef][colI].RegBoxAssignStatus.X == RegOffsetNotAssigned || m_gridInfo[rowRef][colI].IsSuppressed == true)
						{
							continue;
						}

						// Only gaps of at least one cell are filled. Example: anchors with X 2 at
						// row 1 and X 8 at row 4 give a step of 6 / 3 = 2, so rows 2 and 3 get 4
						// and 6. Row 0 copies 2, and rows after 4 copy 8.
						if (rowRef - prev > 1) //fix reg offset
						{
							var ydif = m_gridInfo[rowRef][colI].RegBoxOffset.X - prevPoint.RegBoxOffset.X;
							var ychunksize = (ydif == 0) ? 0 : (double)ydif / (double)(rowRef - prev);
							for (var j = prev + 1; j < rowRef; ++j)
							{
								var regularizedFactor = (prevPoint.RegBoxOffset.X + (j - prev) * ychunksize);
								// Rounds half away from zero: 2.5 becomes 3 and -2.5 becomes -3.
								m_gridInfo[j][colI].SetX(RegOffsetSecondTryAssigned, (int)((regularizedFactor < 0) ? (regularizedFactor - 0.5) : (regularizedFactor + 0.5)));
							}
						}
						prev = rowRef;
						prevPoint = m_gridInfo[prev][colI];
					}
					for (var j = prev + 1; j < NumberOfGrids.Y; ++j) // fill trailing cells
					{
						m_gridInfo[j][colI].SetX(RegOffsetSecondTryAssigned, prevPoint.RegBoxOffset.X);
					}
				}
			}

			// Cells filled by the column pass now count as anchors because their status is no
			// longer -4. This pass therefore mainly fills columns that had no anchor, and it
			// rewrites suppressed cells, which stay non-anchors, in rows that have an anchor.
			for (var rowI = 0; rowI < NumberOfGrids.Y; ++rowI)
			{
				var colRef = 0;
				for (; colRef < NumberOfGrids.X; ++colRef)
				{
					if (m_gridInfo[rowI][colRef].RegBoxAssignStatus.X == RegOffsetNotAssigned || m_gridInfo[rowI][colRef].IsSuppressed == true)
					{
						continue;
					}

					var prev = colRef;
					var prevPoint = m_gridInfo[rowI][prev];

					for (var j = 0; j < prev; ++j)
					{
						m_gridInfo[rowI][j].SetX(RegOffsetThirdTryAssigned, prevPoint.RegBoxOffset.X);
					}

					for (++colRef; colRef < NumberOfGrids.X; ++colRef)
					{
						if (m_gridInfo[rowI][colRef].RegBoxAssignStatus.X == RegOffsetNotAssigned || m_gridInfo[rowI][colRef].IsSuppressed == true)
						{
							continue;
						}

						if (colRef - prev > 1) // fix reg offset
						{
							var xdif = m_gridInfo[rowI][colRef].RegBoxOffset.X - prevPoint.RegBoxOffset.X;
							var xchunksize = (xdif == 0) ? 0 : (double)xdif / (double)(colRef - prev);
							for (var j = prev + 1; j < colRef; ++j)
							{
								var regularizedFactor = (prevPoint.RegBoxOffset.X + (j - prev) * xchunksize);
								m_gridInfo[rowI][j].SetX(RegOffsetThirdTryAssigned, (int)((regularizedFactor < 0) ? (regularizedFactor - 0.5) : (regularizedFactor + 0.5)));
							}
						}

						prev = colRef;
						prevPoint = m_gridInfo[rowI][prev];
					}

					for (var j = prev + 1; j < NumberOfGrids.X; ++j) // fill trailing cells
					{
						m_gridInfo[rowI][j].SetX(RegOffsetThirdTryAssigned, prevPoint.RegBoxOffset.X);
					}
				}
			}

			// Y offsets are interpolated in the opposite order to X, rows first and then columns;
			// statuses here are read only on the Y component.
			for (var rowI = 0; rowI < NumberOfGrids.Y; ++rowI)
			{
				var colRef = 0;
				for (; colRef < NumberOfGrids.X; ++colRef)
				{
					if (m_gridInfo[rowI][colRef].RegBoxAssignStatus.Y == RegOffsetNotAssigned || m_gridInfo[rowI][colRef].IsSuppressed == true)
					{
						continue;
					}

					var prev = colRef;
					var prevPoint = m_gridInfo[rowI][colRef];

					for (var j = 0; j < prev; ++j)
					{
						m_gridInfo[rowI][j].SetY(RegOffsetSecondTryAssigned, prevPoint.RegBoxOffset.Y);
					}

					for (++colRef; colRef < NumberOfGrids.X; ++colRef)
					{
						if (m_gridInfo[rowI][colRef].RegBoxAssignStatus.Y == RegOffsetNotAssigned || m_gridInfo[rowI][colRef].IsSuppressed == true)
						{
							continue;
						}

						if (colRef - prev > 1) // fix reg offset
						{
							var xdif = m_gridInfo[rowI][colRef].RegBoxOffset.Y - prevPoint.RegBoxOffset.Y;
							var xchunksize = (xdif == 0) ? 0 : (double)xdif / (double)(colRef - prev);
							for (var j = prev + 1; j < colRef; ++j)
							{
								var regularizedFactor = (prevPoint.RegBoxOffset.Y + (j - prev) * xchunksize);
								m_gridInfo[rowI][j].SetY(RegOffsetSecondTryAssigned, (int)((regularizedFactor < 0) ? (regularizedFactor - 0.5) : (regularizedFactor + 0.5)));
							}
						}

						prev = colRef;
						prevPoint = m_gridInfo[rowI][prev];
					}

					for (var j = prev + 1; j < NumberOfGrids.X; ++j) // fill trailing cells
					{
						m_gridInfo[rowI][j].SetY(RegOffsetSecondTryAssigned, prevPoint.RegBoxOffset.Y);
					}
				}
			}

			// Cells filled by the row pass above are anchors here, so this column pass reaches
			// only cells still at -4 or suppressed.
			for (var colI = 0; colI < NumberOfGrids.X; ++colI)
			{
				var rowRef = 0;
				for (; rowRef < NumberOfGrids.Y; ++rowRef)
				{
					if (m_gridInfo[rowRef][colI].RegBoxAssignStatus.Y == RegOffsetNotAssigned || m_gridInfo[rowRef][colI].IsSuppressed == true)
					{
						continue;
					}

					var prev = rowRef;
					var prevPoint = m_gridInfo[prev][colI];

					for (var j = 0; j < prev; ++j)
					{
						m_gridInfo[j][colI].SetY(RegOffsetThirdTryAssigned, prevPoint.RegBoxOffset.Y);
					}

					for (++rowRef; rowRef < NumberOfGrids.Y; ++rowRef)
					{
						if (m_gridInfo[rowRef][colI].RegBoxAssignStatus.Y == RegOffsetNotAssigned || m_gridInfo[rowRef][colI].IsSuppressed == true)
						{
							continue;
						}

						if (rowRef - prev > 1) // fix reg offset
						{
							var ydif = m_gridInfo[rowRef][colI].RegBoxOffset.Y - prevPoint.RegBoxOffset.Y;
							var ychunksize = (ydif == 0) ? 0 : (double)ydif / (double)(rowRef - prev);
							for (var j = prev + 1; j < rowRef; ++j)
							{
								var regularizedFactor = (prevPoint.RegBoxOffset.Y + (j - prev) * ychunksize);
								m_gridInfo[j][colI].SetY(RegOffsetThirdTryAssigned, (int)((regularizedFactor < 0) ? (regularizedFactor - 0.5) : (regularizedFactor + 0.5)));
							}
						}

						prev = rowRef;
						prevPoint = m_gridInfo[prev][colI];
					}

					for (var j = prev + 1; j < NumberOfGrids.Y; ++j) // fill trailing cells
					{
						m_gridInfo[j][colI].SetY(RegOffsetThirdTryAssigned, prevPoint.RegBoxOffset.Y);
					}
				}
			}
			#endregion
		}

		/// <summary>
		/// Builds a reference-sized gray image. Each pixel of each cell holds the reference minus
		/// the live pixel shifted by the cell's offset, plus 128, clamped to 0..255, so equal
		/// pixels give 128. Both images use full-image coordinates, and offsets are used as stored,
		/// without subsampling scaling. Example: reference 200 and live 150 give 178; reference 50
		/// and live 250 give -72, clamped to 0.
		/// </summary>
		public unsafe Image ReferenceToLiveDiff(Image referenceImage, Image liveImage)
		{
			if (referenceImage == null)
			{
				throw new ArgumentNullException(nameof(referenceImage));
			}
			if (liveImage == null)
			{
				throw new ArgumentNullException(nameof(liveImage));
			}

			var referenceWidth = referenceImage.Width;
			var referenceHeight = referenceImage.Height;

			Image dstImage = new Image(referenceWidth, referenceHeight, true, "Difference", true, false);
			var dstImageBitmapData = dstImage.Lock();
			var referenceImageBitmapData = referenceImage.Lock();
			var liveImageBitmapData = liveImage.Lock();

			var reference = referenceImageBitmapData.Scan0;
			var live = liveImageBitmapData.Scan0;
			var dst = dstImageBitmapData.Scan0;

			for (int j = TextureZone.Y, a = 0; j < TextureZone.Bottom; j += ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Height, a++)
			{
				for (int b = TextureZone.X, c = 0; b < TextureZone.Right; b += ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Width, c++)
				{
					var offset = m_gridInfo[a][c].RegBoxOffset;
					// xOffset and yOffset are the lowest reference coordinates whose shifted live
					// pixel is not left of or above the live image; an offset of -5 means pixels
					// start at 5.
					var xOffset = (offset.X < 0) ? -offset.X : 0;
					var yOffset = (offset.Y < 0) ? -offset.Y : 0;

					// most and least are the exclusive right and bottom reference limits whose
					// shifted live pixel stays inside the live image. Example: both widths 1000
					// and offset.X 5 give most 995; offset.X -5 gives min(995, 1000) = 995.
					var most = 0;
					var least = 0;
					if (offset.X >= 0)
					{
						if (referenceWidth + offset.X > liveImage.Width)
						{
							most = referenceWidth - (referenceWidth + offset.X - liveImage.Width);
						}
						else
						{
							most = referenceWidth;
						}
					}
					else
					{
						most = Math.Min(referenceWidth + offset.X, liveImage.Width);
					}
					if (offset.Y >= 0)
					{
						if (referenceHeight + offset.Y > liveImage.Height)
						{
							least = referenceHeight - (referenceHeight + offset.Y - liveImage.Height);
						}
						else
						{
							least = referenceHeight;
						}
					}
					else
					{
						least = Math.Min(referenceHeight + offset.Y, liveImage.Height);
					}
					var left = Math.Max(xOffset, b);
					var top = Math.Max(yOffset, j);
					// The processed rectangle is the cell clipped to the zone and to those limits.
					// A cell lying wholly past a limit gets a zero or negative size, and its loops
					// do nothing.
					var size = new Size(Math.Min(Math.Min(((IZoneInspectionSettingsGeneration0)Settings).GridSize.Width, TextureZone.Right - b), most - b), Math.Min(Math.Min(((IZoneInspectionSettingsGeneration0)Settings).GridSize.Height, TextureZone.Bottom - j), least - j));
					var roiRect = new Rectangle(left, top, size.Width, size.Height);

					if (referenceImage.IsGray)
					{
						var passedFirstRow = (byte*)reference.ToPointer() + roiRect.Top * referenceImageBitmapData.Stride + roiRect.Left * 1;
						var firstRow = (byte*)live.ToPointer() + (roiRect.Top + offset.Y) * liveImageBitmapData.Stride + (roiRect.Left + offset.X) * 1;
						var passedFirstColumn = (byte*)dst.ToPointer() + roiRect.Top * dstImageBitmapData.Stride + roiRect.Left * 1;
						for (var row = roiRect.Top; row < roiRect.Bottom; row++, passedFirstRow += referenceImageBitmapData.Stride, firstRow += liveImageBitmapData.Stride, passedFirstColumn += dstImageBitmapData.Stride)
						{
							byte* passedPixel = passedFirstRow, pixel = firstRow, passedDstPixel = passedFirstColumn;
							for (var column = roiRect.Left; column < roiRect.Right; column++, passedPixel += 1, pixel += 1, passedDstPixel += 1)
							{
								var referenceValue = *passedPixel;
								var originalValue = *pixel;
								double delta = referenceValue - originalValue + 128;

								var byteValue = (int)delta;

								if (byteValue > 255)
								{
									byteValue = 255;
								}
								else if (byteValue < 0)
								{
									byteValue = 0;
								}

								*passedDstPixel = (byte)byteValue;
							}
						}
					}
					else
					{
						// The 32-bit branch steps rows by Width in 4-byte units, so both images
						// must have packed rows without padding.
						var passedFirstRow = (uint*)reference.ToPointer() + roiRect.Top * referenceImageBitmapData.Width + roiRect.Left * 1;
						var firstRow = (uint*)live.ToPointer() + (roiRect.Top + offset.Y) * liveImageBitmapData.Width + (roiRect.Left + offset.X) * 1;
						var passedFirstColumn = (byte*)dst.ToPointer() + roiRect.Top * dstImageBitmapData.Stride + roiRect.Left * 1;
						for (var row = roiRect.Top; row < roiRect.Bottom; row++, passedFirstRow += referenceImageBitmapData.Width, firstRow += liveImageBitmapData.Width, passedFirstColumn += dstImageBitmapData.Stride)
						{
							uint* passedPixel = passedFirstRow, pixel = firstRow;
							byte* passedDstPixel = passedFirstColumn;
							for (var column = roiRect.Left;
								column < roiRect.Right;
								column++, passedPixel += 1, pixel += 1, passedDstPixel += 1)
							{
								var referenceValuePointer = passedPixel;
								var originalValuePointer = pixel;
								int bgr1 = 255, bgr2 = (int)*referenceValuePointer, bgr3 = (int)*originalValuePointer;
								// Sums the low three bytes of each pixel, divides the difference
								// by 3, adds 0.5 before truncation toward zero, then adds 128.
								// Example: reference channels 90, 90, 90 against live 60, 60, 61
								// give 89 / 3 = 29.67. Adding 0.5 truncates to 30, and 158 is
								// written.
								var byteValue = (int)((((bgr2 & bgr1) + ((bgr2 >> 8) & bgr1) + ((bgr2 >> 16) & bgr1)) - ((bgr3 & bgr1) + ((bgr3 >> 8) & bgr1) + ((bgr3 >> 16) & bgr1))) / 3.0 + 0.5) + 128;

								if (byteValue > 255)
								{
									byteValue = 255;
								}
								else if (byteValue < 0)
								{
									byteValue = 0;
								}

								*passedDstPixel = (byte)byteValue;
							}
						}
					}
				}
			}
			referenceImage.Unlock(referenceImageBitmapData);
			liveImage.Unlock(liveImageBitmapData);
			dstImage.Unlock(dstImageBitmapData);
			return dstImage;
		}

		/// <summary>
		/// Copies each grid cell of the source image, shifted by its registration offset, into the destination image.
		/// </summary>
		/// <param name="srcImage"></param>
		/// <param name="dstImage"></param>
		public void ApplyRegistrationOffsetsToImage(ExclusiveNativeBuffer srcImage, ExclusiveNativeBuffer dstImage, int xOffsetCorrection = 0, int yOffsetCorrection = 0)
		{
			// dstImage is checked by the snapshot overload; the snapshot of all source rows is
			// disposed after the copy.
			if (srcImage == null)
			{
				throw new ArgumentNullException(nameof(srcImage));
			}

			using (var srcImgShot = srcImage.CreateSnapShot(0, srcImage.Height))
			{
				ApplyRegistrationOffsetsToImage(srcImgShot, dstImage, xOffsetCorrection, yOffsetCorrection);
			}
		}

		/// <summary>
		/// For each cell, copies source pixels shifted by the cell's offset into the same cell
		/// position of dstImage, so dst(x, y) = src(x + xOffset, y + yOffset). Both buffers are
		/// treated as 4 bytes per pixel with rows Width pixels long. The source is addressed
		/// through its TopLine and CircularRowsMask, so it may be a ring buffer.
		/// </summary>
		public unsafe void ApplyRegistrationOffsetsToImage(ExclusiveNativeSnapshotBuffer srcImage, ExclusiveNativeBuffer dstImage, int xOffsetCorrection = 0, int yOffsetCorrection = 0)
		{
			if (srcImage == null)
			{
				throw new ArgumentNullException(nameof(srcImage));
			}

			if (dstImage == null)
			{
				throw new ArgumentNullException(nameof(dstImage));
			}

			var isSubSampled = m_InspectionSettings.SubsamplingIsEnabled;
			var subSampleX = m_InspectionSettings.SubsamplingHorizontal;
			var subSampleY = m_InspectionSettings.SubsamplingVertical;

			var srcBytesPerPixel = srcImage.BytesPerPixel;
			var srcTopLine = srcImage.TopLine;
			var srcCircularRowsMask = srcImage.CircularRowsMask;
			var srcWidth = srcImage.Width;

			var src = srcImage.MemoryPtr;
			var dst = dstImage.MemoryPtr;

			for (int j = TextureZone.Y, a = 0; j < TextureZone.Bottom; j += ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Height, a++)
			{
				for (int b = TextureZone.X, c = 0; b < TextureZone.Right; b += ((IZoneInspectionSettingsGeneration0)Settings).GridSize.Width, c++)
				{
					int xOffset;
					int yOffset;
					if (Settings.ApplyRegistrationAfterPreprocessing == true)
					{
						// Offsets stored in downsampled units are scaled back to full pixels
						// before the corrections are added: offset 3 with subsampling 2 and
						// correction 1 gives 7.
						xOffset = m_gridInfo[a][c].RegBoxOffset.X * m_InspectionSettings.SubsamplingHorizontal + xOffsetCorrection;
						yOffset = m_gridInfo[a][c].RegBoxOffset.Y * m_InspectionSettings.SubsamplingVertical + yOffsetCorrection;
					}
					else
					{
						xOffset = m_gridInfo[a][c].RegBoxOffset.X + xOffsetCorrection;
						yOffset = m_gridInfo[a][c].RegBoxOffset.Y + yOffsetCorrection;
					}

					// Rectangle representing the area occupied by the grid cell
					var left = (b + xOffset >= 0) ? b : -xOffset;
					var gridRight = b + Math.Min(((IZoneInspectionSettingsGeneration0)Settings).GridSize.Width, TextureZone.Right - b);
					// left and top move inward when the shift would read before column or row 0,
					// so a cell at 0 with xOffset -4 starts at 4. right and bottom are pulled back
					// by the offset when the shifted cell end passes the dstImage size; cell end
					// 1000 with xOffset 4 and width 1000 gives 996.
					var right = (gridRight + xOffset <= dstImage.Width) ? gridRight : gridRight - xOffset;
					var top = (j + yOffset >= 0) ? j : -yOffset;
					var gridBottom = j + Math.Min(((IZoneInspectionSettingsGeneration0)Settings).GridSize.Height, TextureZone.Bottom - j);
					var bottom = (gridBottom + yOffset <= dstImage.Height) ? gridBottom : gridBottom - yOffset;

					// With subsampling enabled, the full-resolution bounds and offsets are divided
					// back into buffer units. Integer division truncates toward zero, so an offset
					// of 7 with factor 2 becomes 3 and -7 becomes -3.
					if (isSubSampled == true)
					{
						left = left / subSampleX;
						right = right / subSampleX;
						top = top / subSampleY;
						bottom = bottom / subSampleY;

						xOffset = xOffset / subSampleX;
						yOffset = yOffset / subSampleY;
					}

					// Gives the byte count per row, (right - left) pixels at srcBytesPerPixel
					// bytes each; an empty or inverted range gives zero or less, and the row loop
					// may still run.
					var width = (right - left) * srcBytesPerPixel;

					// Destination rows start at (top, left) in dstImage, the cell position without
					// the offset, and are stepped by Width ints.
					var passedStartDst = (uint*)((int*)dst.ToPointer() + top * dstImage.Width + left);

					for (var y = top; y < bottom; y++, passedStartDst += dstImage.Width)
					{
						// The source row index wraps through the mask, which suits a power-of-two
						// ring: TopLine 1000, y + yOffset 30 and mask 1023 give row 1030 & 1023 =
						// 6.
						var passedStartSrc = (uint*)((int*)((byte*)src.ToPointer()
						+ (((srcTopLine + y + yOffset) & srcCircularRowsMask) * srcWidth * 4)) // RGBA 4 bytes per pixel
						+ left + xOffset);

						ImagingCore.Memory.memcpy(passedStartDst, passedStartSrc, (ulong)width);
					}
				}
			}
		}

		/// <summary>
		/// Writes the preprocessed reference zone as BGRA into dstImage at TextureZoneDownsampled,
		/// choosing the downsampled Mat when SubsamplingIsEnabled. dstImage must have 4 bytes per
		/// pixel, and the chosen Mat must be one-channel and exactly that rectangle's size. OpenCV
		/// reallocates a destination of a different size, and the result would then not land in
		/// dstImage.
		/// </summary>
		public void CopyToReferencePreprocessedSubsampled(ExclusiveNativeBuffer dstImage)
		{
			if (dstImage == null)
			{
				throw new ArgumentNullException(nameof(dstImage));
			}

			using (var dstImageMatContainer = new Mat(dstImage.Height, dstImage.Width, DepthType.Cv8U, dstImage.BytesPerPixel, dstImage.MemoryPtr, dstImage.Stride))
			{
				using (var roiMatContainer = new Mat(dstImageMatContainer, TextureZoneDownsampled))
				{
					CvInvoke.CvtColor(m_InspectionSettings.SubsamplingIsEnabled ? TextureZoneImagePreprocessedDownsampled_mat : TextureZoneImagePreprocessed_mat, roiMatContainer, ColorConversion.Gray2Bgra);
				}
			}
		}

		/// <summary>
		/// Copies the one-channel preprocessed zone without conversion, so dstImage must have one
		/// byte per pixel and the rectangle must match the Mat's size.
		/// </summary>
		public void CopyToReferencePreprocessedSubsampledGray(ExclusiveNativeBuffer dstImage)
		{
			if (dstImage == null)
			{
				throw new ArgumentNullException(nameof(dstImage));
			}

			using (var dstImageMatContainer = new Mat(dstImage.Height, dstImage.Width, DepthType.Cv8U, dstImage.BytesPerPixel, dstImage.MemoryPtr, dstImage.Stride))
			{
				using (var roiMatContainer = new Mat(dstImageMatContainer, TextureZoneDownsampled))
				{
					(m_InspectionSettings.SubsamplingIsEnabled ? TextureZoneImagePreprocessedDownsampled_mat : TextureZoneImagePreprocessed_mat).CopyTo(roiMatContainer);
				}
			}
		}

		/// <summary>
		/// Replaces DefectImage with a live-sized gray image. Inside the zone (downsampled when
		/// subsampling is on), it holds the absolute difference between the live pixels converted
		/// from BGRA to gray and the preprocessed reference zone. Example: live gray 90 against
		/// reference 120 gives 30. liveImage must have 4 bytes per pixel and share the zone
		/// rectangle's coordinates.
		/// </summary>
		public void GenerateDefectImage(ExclusiveNativeBuffer liveImage)
		{
			if (liveImage == null)
			{
				throw new ArgumentNullException(nameof(liveImage));
			}

			// The previous Mat and DefectImage are disposed together before being replaced.
			DefectImage_mat?.Dispose();
			DefectImage?.Dispose();

			// A new DefectImage is created on every call, so an instance obtained from an earlier
			// call has already been disposed.
			DefectImage = new Image(liveImage.Width, liveImage.Height, true, "DefectImage", false, true);
			var imageBitmapData = DefectImage.Lock();
			// DefectImage_mat shares DefectImage's pixel memory, so writing into its zone sub-Mat
			// fills DefectImage directly.
			DefectImage_mat = new Mat(DefectImage.Height, DefectImage.Width, DepthType.Cv8U, 1, imageBitmapData.Scan0, imageBitmapData.Stride);
			DefectImage.Unlock(imageBitmapData);
			// Combine the return mat with the original
			using (var dstImageMatContainer = new Mat(DefectImage_mat, m_InspectionSettings.SubsamplingIsEnabled ? TextureZoneDownsampled : TextureZone))
			{
				using (var liveImageMatContainerRaw = new Mat(liveImage.Height, liveImage.Width, DepthType.Cv8U, liveImage.BytesPerPixel, liveImage.MemoryPtr, liveImage.Stride))
				{
					using (var liveImageMatContainer = new Mat(liveImageMatContainerRaw, m_InspectionSettings.SubsamplingIsEnabled ? TextureZoneDownsampled : TextureZone))
					{
						using (var convertedLiveImageMatContainer = new Mat(liveImageMatContainer.Height, liveImageMatContainer.Width, DepthType.Cv8U, 1))
						{
							CvInvoke.CvtColor(liveImageMatContainer, convertedLiveImageMatContainer, ColorConversion.Bgra2Gray);

							// The preprocessed Mat must be one-channel 8-bit and match the zone
							// size, so AbsDiff writes straight into the sub-Mat of
							// DefectImage_mat.
							CvInvoke.AbsDiff(convertedLiveImageMatContainer, m_InspectionSettings.SubsamplingIsEnabled ? TextureZoneImagePreprocessedDownsampled_mat : TextureZoneImagePreprocessed_mat, dstImageMatContainer);
						}
					}
				}
			}
		}

		#endregion Registration block

		#endregion REFERENCE
		#endregion Preprocessing

		#region IDisposable

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
		protected virtual void Dispose(bool disposing)
		{
			// All work happens only when disposing is true; on the finalizer path this class
			// releases nothing. The reference image is disposed only when this instance created
			// it.
			if (disposing)
			{
				TextureZoneImagePreprocessed?.Dispose();
				TextureZoneImagePreprocessed = null;

				TextureZoneImagePreprocessedDownsampled?.Dispose();
				TextureZoneImagePreprocessedDownsampled = null;

				TextureZoneImageLivePreprocessed?.Dispose();
				TextureZoneImageLivePreprocessed = null;

				TextureZoneImageLivePreprocessed?.Dispose();
				TextureZoneImageLivePreprocessed = null;

				DefectImage?.Dispose();
				DefectImage = null;

				TextureZoneImagePreprocessed_mat?.Dispose();
				TextureZoneImagePreprocessed_mat = null;

				TextureZoneImagePreprocessedDownsampled_mat?.Dispose();
				TextureZoneImagePreprocessedDownsampled_mat = null;

				TextureZoneImageLivePreprocessed_mat?.Dispose();
				TextureZoneImageLivePreprocessed_mat = null;

				DefectImage_mat?.Dispose();
				DefectImage_mat = null;

				GrayTextureZone?.Dispose();
				GrayTextureZone = null;

				if (m_ownsReferenceImage)
				{
					ReferenceImage?.Dispose();
				}
				ReferenceImage = null;

				TextureZoneImage?.Dispose();
				TextureZoneImage = null;
			}
		}

		/// <summary>
		/// Releases unmanaged resources and performs other cleanup operations before the
		/// <see cref="Segmentation"/> is reclaimed by garbage collection.
		/// </summary>
		~Segmentation()
		{
			// Passes false, so the finalizer does not touch the managed images, which may already
			// have been finalized.
			Dispose(false);
		}
		/// <summary>
		/// Releases all resources used by the <see cref="Segmentation"/> class.
		/// </summary>
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
			// Finalization is skipped after an explicit Dispose, since every held image has
			// already been released.
			GC.SuppressFinalize(this);
		}
		#endregion IDisposable
	}
}
