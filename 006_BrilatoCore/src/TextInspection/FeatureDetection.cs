/*
 * Registers a text zone of a reference image against live images cell by cell. The constructor
 * clips the zone to the image, converts it to gray and detects corners. It places one registration
 * box per grid cell on the corner nearest the cell's centre, then primes one block matcher per
 * cell with the reference pixels and drops the reference image. Later,
 * FindGridsRegistrationOffsets matches every box in a live frame and stores a shift per cell in
 * the shared m_gridInfo table. It can suppress outliers by neighbour voting or at search-range
 * corners, then fills gaps by interpolating along rows and columns.
 * ApplyRegistrationOffsetsToImage, ReferenceToLiveDiff and ApplyDefectSuppressionOnGridLines all
 * read that table, so they give meaningful results only after offsets have been found for the
 * current frame.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;

using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Features2D;
using Emgu.CV.Structure;
using Emgu.CV.Util;

using TubeContracts.Configuration;
using TubeContracts.Configuration.Inspection;
using TubeContracts.Inspection.Buffers;

using Brilato.Core.ImageProcessing;
using Native;
using Brilato.Core.Inspection;

using JalbeNix.ServiceRegistry;

using Image = Brilato.Core.ImageProcessing.Image;

#pragma warning disable CS0618 // Type or member is obsolete

namespace Brilato.Core.TextInspection
{
  /// <summary>
  /// Holds the grid of per-cell registration state for one text zone; an instance is built once per
  /// reference and reused for every live frame.
  /// </summary>
  public class FeatureDetection
  {
    /// <summary>
    /// Assign-status codes stored per axis in GridInfo.m_RegBoxAssignStatus. They are ordered so
    /// that "greater than RegOffsetNotAssigned" means the axis holds a usable offset: -1 is
    /// measured directly, -2 and -3 are filled by the first and second interpolation pass of that
    /// axis, and -4 means nothing is known.
    /// </summary>
    private const int RegOffsetFirstTryAssigned= -1;
    private const int RegOffsetSecondTryAssigned = -2;
    private const int RegOffsetThirdTryAssigned = -3;
    /// <summary>
    /// Also used as the sentinel in regBoxRect when a cell got no registration box. The
    /// `regBoxRect.X &gt; -1` checks depend on every placed box having a non-negative position.
    /// </summary>
    private const int RegOffsetNotAssigned = -4;

    /// <summary>
    /// Text zone in full-image pixel coordinates after clipping to the reference image; grid cells
    /// are laid out from its top-left corner.
    /// </summary>
    private Rectangle m_textZone;
    /// <summary>
    /// The clipped text zone divided by the inspection subsampling factors, using integer division
    /// on each field.
    /// </summary>
    private Rectangle m_textZoneDownsampled;
    /// <summary>
    /// Number of grid cells per axis (X columns, Y rows); it sizes m_gridInfo and bounds every grid
    /// loop.
    /// </summary>
    private Point m_numberOfGrids;

    /// <summary>
    /// Jagged array indexed [row][column]; because GridInfo is a struct, fields are changed in
    /// place through the array element, never through a copy.
    /// </summary>
    private readonly GridInfo[][] m_gridInfo;

    /// <summary>
    /// Only valid during construction: DetecFeature, DrawOverlay and the crop read it, and the
    /// constructor sets it to null once registration has been initialised.
    /// </summary>
    private Image m_referenceImage;
    /// <summary>
    /// Cached before the reference image is released, because FindGridsRegistrationOffsets still
    /// needs the pixel format of later images.
    /// </summary>
    private readonly bool m_referenceImageIsGray;
    /// <summary>
    /// Both settings objects are read from static holders when the instance is created, so each
    /// instance keeps the settings that were current then.
    /// </summary>
    private readonly ITextInspectionSettings m_settings = TextInspectionControl.Instance.Settings;
    private readonly IInspectionSettings m_InspectionSettings = ZoneProcessingControl<ITextInspectionSettings, TextInspectionZone>.InspectionSettings;

    /// <summary>
    /// Builds the reference from a native buffer; the constructor owns and disposes that temporary
    /// Image.
    /// </summary>
    public FeatureDetection( IExclusiveNativeBuffer srcBuffer, Rectangle textRoi, WpfImage drawImage = null ) : this( srcBuffer, null, textRoi, drawImage )
    {
    }

    public FeatureDetection(Image srcImg, Rectangle textRoi, WpfImage drawImage = null) : this(null, srcImg, textRoi, drawImage)
    {
    }

    /// <summary>
    /// Exactly one of srcBuffer and srcImg is expected; srcImg wins when both are given.
    /// </summary>
    public FeatureDetection( IExclusiveNativeBuffer srcBuffer, Image srcImg, Rectangle textRoi, WpfImage drawImage = null )
    {
      // An Image built here from the buffer is disposed at the end of the constructor, while a
      // caller-supplied srcImg is left to the caller.
      m_referenceImage = srcImg ?? new Image( srcBuffer, false );
      m_referenceImageIsGray = m_referenceImage.IsGray;

      m_textZone = textRoi;

      // When taken, this mirrors the zone through the image centre: with image width 1000 and roi
      // X=100, Width=200 the zone starts at X=1000-300=700.
      if( DoRotate )
      {
        m_textZone.X = (m_referenceImage.Width - (textRoi.X + textRoi.Width) );
        m_textZone.Y = (m_referenceImage.Height - (textRoi.Y + textRoi.Height) );
        m_textZone.Width = textRoi.Width;
        m_textZone.Height = textRoi.Height;
      }

      // Clipping keeps the zone inside the image: negative origins move to 0, and a zone running
      // past the right or bottom edge is shortened so that Right and Bottom stay within the image.
      m_textZone.X = Math.Max( 0, m_textZone.X );
      m_textZone.Y = Math.Max( 0, m_textZone.Y );

      // Example: image width 1000, zone X=900, Width=200 gives Right=1100, so Width becomes
      // min(1000-900, 200)=100.
      if( m_textZone.Right > m_referenceImage.Width )
      {
        m_textZone.Width = Math.Min( m_referenceImage.Width - m_textZone.X, m_textZone.Width );
      }
      if( m_textZone.Bottom > m_referenceImage.Height )
      {
        m_textZone.Height = Math.Min( m_referenceImage.Height - m_textZone.Y, m_textZone.Height );
      }

      // Integer division truncates: zone X=101, Width=50 with horizontal subsampling 2 gives X=50,
      // Width=25.
      m_textZoneDownsampled.X = m_textZone.X / m_InspectionSettings.SubsamplingHorizontal;
      m_textZoneDownsampled.Width = m_textZone.Width / m_InspectionSettings.SubsamplingHorizontal;
      m_textZoneDownsampled.Y = m_textZone.Y / m_InspectionSettings.SubsamplingVertical;
      m_textZoneDownsampled.Height = m_textZone.Height / m_InspectionSettings.SubsamplingVertical;

      // The crop is in zone-relative coordinates, so regBoxRect values found below are relative to
      // TextZone's top-left corner, not to the full image.
      using( Image textZoneImage = m_referenceImage.Crop( TextZone, "text area" ) )
      {
        // One cell more than the integer quotient covers a partial last cell: width 100 with grid
        // 32 gives 4 columns. Width 96 also gives 4, and the last column is then never visited by
        // the image-coordinate loops.
        m_numberOfGrids.X = TextZone.Width  / m_settings.GridSize.Width + 1;
        m_numberOfGrids.Y = TextZone.Height / m_settings.GridSize.Height + 1;

        // Rows are the outer index; every later access is m_gridInfo[row][column].
        m_gridInfo = new GridInfo[ m_numberOfGrids.Y ][];

        for( int gridYIdx = 0; gridYIdx < m_numberOfGrids.Y; gridYIdx++ )
        {
          m_gridInfo[gridYIdx] = new GridInfo[ m_numberOfGrids.X ];

          for( int gridXIdx = 0; gridXIdx < m_numberOfGrids.X; gridXIdx++ )
          {
            // Both axes of status and box position start at RegOffsetNotAssigned, so a cell with
            // no corner stays unregistered.
            m_gridInfo[gridYIdx][gridXIdx].m_RegBoxAssignStatus.X = m_gridInfo[gridYIdx][gridXIdx].m_RegBoxAssignStatus.Y = RegOffsetNotAssigned;
            m_gridInfo[gridYIdx][gridXIdx].regBoxRect.X = m_gridInfo[gridYIdx][gridXIdx].regBoxRect.Y = RegOffsetNotAssigned;
            m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.X = m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.Y = 0;

            // Each cell gets its own matcher instance, which lets the parallel row loop in
            // FindGridsRegistrationOffsets run cells without sharing matcher state. UseSSD picks
            // squared-difference matching, otherwise absolute-difference matching is used.
            if( m_settings.UseSSD )
            {
              m_gridInfo[gridYIdx][gridXIdx].nqRegistration = new ImagingCore.SumOfSquaredDifferencesAvx2();
            }
            else
            {
              m_gridInfo[gridYIdx][gridXIdx].nqRegistration = new ImagingCore.SumOfAbsoluteDifferencesAvx2();
            }

            m_gridInfo[gridYIdx][gridXIdx].isSuppressed = false;
            m_gridInfo[gridYIdx][gridXIdx].voteCount = 0;
          }
        }

        // Must be set before DetecFeature, which draws the overlay only when this is not null.
        this.Overlay = drawImage;

        // The order matters: DetecFeature places the boxes, InitGridsRegistration needs those
        // positions, and both need m_referenceImage, which is released right after.
        using( Mat grayTextZone = this.GetGrayTextZone( textZoneImage ) )
        {
          this.DetecFeature( grayTextZone );

          this.InitGridsRegistration( textZoneImage );

          // Disposes the reference only when it was created from a buffer in this constructor; the
          // field is cleared in both cases.
          if( srcImg == null )
          {
            m_referenceImage?.Dispose();
          }
          m_referenceImage = null;
        }
      }
    }

    /// <summary>
    /// Generates the gray version of the reference image.
    /// </summary>
    /// <param name="textZoneImage">The actual textZone cropped out of the global reference image.</param>
    private Mat GetGrayTextZone( Image textZoneImage )
    {
      // Gray references are wrapped directly over the locked pixels. Other references are read as
      // 4-channel 8-bit data and converted to a newly allocated single-channel Mat.
      Mat grayTextZone;
      BitmapData referenceData = textZoneImage.Lock();

      if( m_referenceImageIsGray )
      {
        grayTextZone = new Mat( TextZone.Height, TextZone.Width, DepthType.Cv8U, 1, referenceData.Scan0, referenceData.Stride );
      }
      else
      {
        using( Mat colorTextZone = new Mat( TextZone.Height, TextZone.Width, DepthType.Cv8U, 4, referenceData.Scan0, referenceData.Stride ) )
        {
          grayTextZone = new Mat( TextZone.Height, TextZone.Width, DepthType.Cv8U, 1 );
          CvInvoke.CvtColor( colorTextZone, grayTextZone, ColorConversion.Bgra2Gray );
        }
      }

      // Unlocked before returning, so in the gray case the returned Mat still points at the
      // image's pixel memory and is used only while textZoneImage lives.
      textZoneImage.Unlock( referenceData );

      return grayTextZone;
    }

    private static IWebViewingSettings WebViewingSettings => ServiceExtensions.Settings[SettingsType.TubeSystem] as IWebViewingSettings;

    /// <summary>
    /// Fixed to false, so the mirroring branch in the constructor does not change the zone.
    /// </summary>
    private static bool DoRotate => false;

    public Rectangle TextZone => m_textZone;
    public Rectangle TextZoneDownsampled => m_textZoneDownsampled;
    public WpfImage Overlay { get; private set; }

    /// <summary>
    /// Converted from the settings types on every access; both sizes are in pixels of the text-zone
    /// crop.
    /// </summary>
    private System.Drawing.Size RegistrationBoxSize => m_settings.RegistrationBoxSize.ToGdiSize();
    private System.Drawing.Size RegistrationSearchRadius => m_settings.RegistrationSearchRadius.ToGdiSize();

    /// <summary>
    /// Static, so one value is shared by all instances and applies to every overlay line and
    /// rectangle drawn.
    /// </summary>
    public static int GridLineThickness { get; set; } = 1;

    /// <summary>
    /// Finds good-to-track corners in the gray zone and gives each grid cell a registration box
    /// centred on the corner closest to the cell's centre. Cells whose window holds no corner keep
    /// regBoxRect at RegOffsetNotAssigned.
    /// </summary>
    private unsafe void DetecFeature( Mat grayTextZone )
    {
      using( GFTTDetector detector = new GFTTDetector( m_settings.CornersMaxNumber, m_settings.CornersQualityLevel, m_settings.CornersMinDistance,
        m_settings.CornersAverageBlockSize, m_settings.CornersUseHarrisDetector, m_settings.CornersFreeParameterHarrisDetector ) )
      {
        // Detection parameters (maximum count, quality, minimum distance, block size, Harris use
        // and its free parameter) all come from the text inspection settings.
        var corners = detector.Detect( grayTextZone, null );

        // A zeroed single-channel mask marks each corner pixel with 255, so FindNonZero on a cell
        // window returns the corners inside that cell.
        using( Mat mask = new Mat( TextZone.Height, TextZone.Width, DepthType.Cv8U, 1 ) )
        {
          mask.SetTo( new MCvScalar( 0 ), null );

          byte* pData = (byte*)mask.DataPointer;
          for( int idx = 0; idx < corners.Length; idx++ )
          {
            // Corner coordinates are truncated to whole pixels and indexed with the zone width as
            // the row step.
            pData[(int)corners[idx].Point.Y * TextZone.Width + (int)corners[idx].Point.X] = 255;
          }

          // Grid cells are walked in zone-relative pixels while gridXIdx and gridYIdx track the
          // matching m_gridInfo indices.
          int gridYPosition = 0;
          int gridYIdx = 0;
          // A cell is visited only if it starts before the last position where a full box fits:
          // with height 100, box 16 and grid 32 the rows start at 0, 32 and 64, and row 3 at 96
          // gets no box.
          while( gridYPosition < ( TextZone.Height - m_settings.RegistrationBoxSize.Height ) )
          {
            int gridXPosition = 0;
            int gridXIdx = 0;
            while( gridXPosition < ( TextZone.Width - m_settings.RegistrationBoxSize.Width ) )
            {
              using( var nonZeros = new VectorOfPoint() )
              {
                // The window is the cell clipped to the zone, so edge cells can be narrower than
                // GridSize.
                Rectangle roiGridWindow = new Rectangle( gridXPosition, gridYPosition,
                  Math.Min( m_settings.GridSize.Width, TextZone.Width - gridXPosition ),
                  Math.Min( m_settings.GridSize.Height, TextZone.Height - gridYPosition ) );
                using( Mat maskROI = new Mat( mask, roiGridWindow ) )
                {
                  CvInvoke.FindNonZero( maskROI, nonZeros );

                  if( nonZeros.Size > 0 )
                  {
                    // Keeps the first corner with the smallest Manhattan distance to the window
                    // centre; ties keep the earlier point that FindNonZero returned.
                    int minDist = int.MaxValue;
                    int minIndex = 0;
                    for( int idx = 0; idx < nonZeros.Size; idx++ )
                    {
                      // Example: a 32x32 window with a corner at local (10,20) gives
                      // |16-10|+|16-20| = 10.
                      int dist = Math.Abs( ( roiGridWindow.Width / 2 ) - nonZeros[idx].X ) + Math.Abs( ( roiGridWindow.Height / 2 ) - nonZeros[idx].Y );
                      if( dist < minDist )
                      {
                        minDist = dist;
                        minIndex = idx;
                      }
                    }

                    // Centres the box on the chosen corner and clamps it inside the zone. With box
                    // 16x16, window at (64,0) and corner (10,20), the box lands at (10+64-8,
                    // 20+0-8) = (66,12), limited to at most Width-16 and Height-16.
                    Point finalPoint = new Point(
                      Math.Min( Math.Max( 0, nonZeros[minIndex].X + gridXPosition - m_settings.RegistrationBoxSize.Width / 2 ), TextZone.Width - m_settings.RegistrationBoxSize.Width ),
                      Math.Min( Math.Max( 0, nonZeros[minIndex].Y + gridYPosition - m_settings.RegistrationBoxSize.Height / 2 ), TextZone.Height - m_settings.RegistrationBoxSize.Height ) );

                    m_gridInfo[gridYIdx][gridXIdx].regBoxRect = finalPoint;
                  }
                }
              }

              gridXPosition += m_settings.GridSize.Width;
              gridXIdx++;
            }
            gridYPosition += m_settings.GridSize.Height;
            gridYIdx++;
          }

          // Only with an overlay: DrawOverlay reaches into the WPF bitmap, which Mono cannot load.
          if( this.Overlay != null )
            this.DrawOverlay( corners );
        }
      }
    }

    /// <summary>
    /// Draws the corners, the grid lines and each cell's box, or the cell outline when there is no
    /// box, onto the WPF overlay bitmap inside the text zone.
    /// </summary>
    private void DrawOverlay( MKeyPoint[] corners )
    {
      if( this.Overlay != null )
      {
        this.Overlay.Lock();

        // The overlay is treated as a 4-channel bitmap the size of the reference image, and the
        // ROI Mat shifts drawing into the text zone so that zone-relative coordinates land
        // correctly. It relies on m_referenceImage, so it works only while the constructor still
        // holds the reference.
        using( Mat overlayMat = new Mat( m_referenceImage.Height, m_referenceImage.Width, DepthType.Cv8U, 4, this.Overlay.Writeable.BackBuffer, this.Overlay.Stride ) )
        using( Mat overlayRoiMat = new Mat( overlayMat, TextZone ) )
        {
          MCvScalar cyan, green, greenDark, red;

          // Scalars get an alpha component only for 4-channel targets.
          if( overlayRoiMat.NumberOfChannels == 4 )
          {
            cyan = new MCvScalar( 0, 0, 255, 255 );    // BGRA
            green = new MCvScalar( 0, 255, 0, 255 );   // BGRA
            greenDark = new MCvScalar( 0, 128, 0, 255 );   // BGRA
            red = new MCvScalar( 255, 0, 0, 255 ); // BGRA
          }
          else
          {
            cyan = new MCvScalar( 0, 0, 255 );    // BGR
            green = new MCvScalar( 0, 255, 0 );   // BGR
            greenDark = new MCvScalar( 0, 128, 0 );   // BGR
            red = new MCvScalar( 255, 0, 0 ); // BGR
          }

          // Each corner is drawn as a radius-5 circle at its truncated position.
          if( m_settings.ShowCorners )
          {
            for( int idx = 0; idx < corners.Length; idx++ )
            {
              CvInvoke.Circle( overlayRoiMat, new Point( (int)corners[idx].Point.X, (int)corners[idx].Point.Y ), 5, cyan, 1, LineType.EightConnected, 0 );
            }
          }

          // Inner grid lines only: both loops start one grid step in, so no line is drawn on the
          // zone's top or left edge.
          for( int gridYPosition = m_settings.GridSize.Height; gridYPosition < TextZone.Height; gridYPosition += m_settings.GridSize.Height )
          {
            CvInvoke.Line( overlayRoiMat, new Point( 0, gridYPosition ), new Point( TextZone.Width, gridYPosition ), green, GridLineThickness, LineType.EightConnected, 0 );
          }
          for( int gridXPosition = m_settings.GridSize.Width; gridXPosition < TextZone.Width; gridXPosition += m_settings.GridSize.Width )
          {
            CvInvoke.Line( overlayRoiMat, new Point( gridXPosition, 0 ), new Point( gridXPosition, TextZone.Height ), green, GridLineThickness, LineType.EightConnected, 0 );
          }
          // Placed boxes are drawn with the configured box size at their zone-relative position;
          // cells without one get their full grid-cell outline instead.
          for( int gridIdxY = 0; gridIdxY < m_numberOfGrids.Y; gridIdxY++ )
          {
            for( int gridIdxX = 0; gridIdxX < m_numberOfGrids.X; gridIdxX++ )
            {
              if( m_gridInfo[gridIdxY][gridIdxX].regBoxRect.X > -1 )
              {
                CvInvoke.Rectangle( overlayRoiMat, new Rectangle( m_gridInfo[gridIdxY][gridIdxX].regBoxRect, m_settings.RegistrationBoxSize.ToGdiSize() ), red, GridLineThickness, LineType.EightConnected, 0 );
              }
              else
              {
                CvInvoke.Rectangle( overlayRoiMat, new Rectangle( gridIdxX * m_settings.GridSize.Width, gridIdxY * m_settings.GridSize.Height, m_settings.GridSize.Width, m_settings.GridSize.Height ), greenDark, GridLineThickness, LineType.EightConnected, 0 );
              }
            }
          }

          this.Overlay.Unlock( null );
        }
      }
    }

    /// <summary>
    /// Writes pixelValue along the top and left edge of grid cells, in full-image coordinates,
    /// wherever neighbouring cells were shifted differently, so seams between differently
    /// registered cells can be masked. bytesPerPixel selects byte or 32-bit writes.
    /// </summary>
    public unsafe void ApplyDefectSuppressionOnGridLines( ExclusiveNativeBuffer srcImage, int pixelValue = 0, int bytesPerPixel = 1 )
    {
      if( srcImage == null )
      {
        throw new ArgumentNullException( nameof( srcImage ) );
      }

      // Stride is the byte pitch used by the byte path, and ColumnsInUse is the row pitch counted
      // in 32-bit elements for the multi-byte path.
      Int64 imageScanlinePitch = srcImage.Stride;
      Int64 imageScanlinePitch4 = srcImage.ColumnsInUse;
      IntPtr pImageData = srcImage.MemoryPtr;

      // Walks the zone in image coordinates; the index pair tracks the same cells as m_gridInfo
      // because both use GridSize from the zone origin.
      for( int gridIdxY = 0, gridPosY = TextZone.Y; gridPosY < TextZone.Bottom; gridIdxY++, gridPosY += m_settings.GridSize.Height )
      {
        for( int gridIdxX = 0, gridPosX = TextZone.X; gridPosX < TextZone.Right; gridIdxX++, gridPosX += m_settings.GridSize.Width )
        {
          // Simplifies to the cell width clipped to the zone, in bytes: zone Right 1000, cell X
          // 992 and grid 32 give 8 pixels times bytesPerPixel.
          int gridWidth = ( gridPosX + Math.Min( m_settings.GridSize.Width, TextZone.Right - gridPosX ) - gridPosX ) * bytesPerPixel;
          // This is the exclusive end row of the cell, not its height: a cell at Y=64 with grid 32
          // gives 96, or the zone bottom if that is smaller.
          int gridHeight = gridPosY + Math.Min( m_settings.GridSize.Height, TextZone.Bottom - gridPosY );

          // Blanks the top edge of a cell only where its offset differs from the cell above it,
          // or on the first row. Cells with the same shift show no seam there.
          if( gridIdxY == 0 || m_gridInfo[gridIdxY - 1][gridIdxX].regBoxOffset != m_gridInfo[gridIdxY][gridIdxX].regBoxOffset )
          {
            ImagingCore.Memory.memset( (byte*)pImageData.ToPointer() + gridPosY * imageScanlinePitch + gridPosX * bytesPerPixel, pixelValue, gridWidth );
          }

          // Same rule as for the top edge: a left edge is drawn on the first column or where the
          // offset differs from the cell to the left.
          if( gridIdxX == 0 || m_gridInfo[gridIdxY][gridIdxX - 1].regBoxOffset != m_gridInfo[gridIdxY][gridIdxX].regBoxOffset )
          {
            // The vertical line is one pixel wide and runs from the cell's top row down to its end
            // row.
            if( bytesPerPixel == 1 )
            {
              byte* pPixel = (byte*)pImageData.ToPointer() + gridPosY * imageScanlinePitch + gridPosX;
              for( int yPos = gridPosY; yPos < gridHeight; yPos++ )
              {
                *pPixel = (byte)pixelValue;
                pPixel += imageScanlinePitch;
              }
            }
            else
            {
              // Here pixels are addressed as ints, so the row start is pixel index
              // gridPosY*ColumnsInUse+gridPosX and each write stores pixelValue as a whole 32-bit
              // value.
              int* pPixel = (int*)pImageData.ToPointer() + gridPosY * imageScanlinePitch4 + gridPosX;
              for( int yPos = gridPosY; yPos < gridHeight; yPos++ )
              {
                *pPixel = pixelValue;
                pPixel += imageScanlinePitch4;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Gives every cell that has a box its reference block. The image must be the text-zone crop,
    /// because regBoxRect is zone-relative. The search radius and the down-sampling setting are
    /// passed to the matcher.
    /// </summary>
    public void InitGridsRegistration( Image referenceImage )
    {
      if( referenceImage == null )
      {
        throw new ArgumentNullException( nameof( referenceImage ) );
      }

      for( int gridYIdx = 0; gridYIdx < m_numberOfGrids.Y; gridYIdx++ )
      {
        for( int gridXIdx = 0; gridXIdx < m_numberOfGrids.X; gridXIdx++ )
        {
          // Cells without a box keep a matcher that was never initialised; every later loop skips
          // them with the same test.
          if( m_gridInfo[gridYIdx][gridXIdx].regBoxRect.X > -1 )
          {
            // Locks and unlocks once per registered cell, so the bitmap is locked only while one
            // matcher copies its block.
            BitmapData referenceData = referenceImage.Lock();
            m_gridInfo[gridYIdx][gridXIdx].nqRegistration.InitDownSampling( referenceData.Scan0, referenceData.Stride, new System.Drawing.Size( referenceData.Width, referenceData.Height ),
              new Rectangle( m_gridInfo[gridYIdx][gridXIdx].regBoxRect, this.RegistrationBoxSize ),
              this.RegistrationSearchRadius, referenceImage.IsGray, m_settings.EnableDownSamplingRegistration );
            referenceImage.Unlock( referenceData );
          }
        }
      }
    }

    /// <summary>
    /// Variant for a managed Image: the box is placed at its zone-relative position plus
    /// initialOffset, with no text-zone origin added. Only the raw matcher shift is stored. Status,
    /// votes, suppression and interpolation are left untouched, so cells without a box keep earlier
    /// offsets.
    /// </summary>
    public void FindGridsRegistrationOffsets( Image liveImage, Point initialOffset )
    {
      if( liveImage == null )
      {
        throw new ArgumentNullException( nameof( liveImage ) );
      }

      BitmapData liveData = liveImage.Lock();

      for( int gridYIdx = 0; gridYIdx < m_numberOfGrids.Y; gridYIdx++ )
      {
        for( int gridXIdx = 0; gridXIdx < m_numberOfGrids.X; gridXIdx++ )
        {
          if( m_gridInfo[gridYIdx][gridXIdx].regBoxRect.X > -1 )
          {
            // The whole image is searched within RegistrationSearchRadius around the shifted box;
            // the match score in output is not used.
            m_gridInfo[gridYIdx][gridXIdx].nqRegistration.Process( liveData.Scan0, liveData.Stride, new System.Drawing.Size( liveData.Width, liveData.Height ),
              new Rectangle( new Point( m_gridInfo[gridYIdx][gridXIdx].regBoxRect.X + initialOffset.X, m_gridInfo[gridYIdx][gridXIdx].regBoxRect.Y + initialOffset.Y ), this.RegistrationBoxSize ),
              this.RegistrationSearchRadius, 0, 0xFFFFFFFF, m_referenceImageIsGray, out var outputShift, out double output );
            m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.X = outputShift.X;
            m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.Y = outputShift.Y;
          }
        }
      }

      liveImage.Unlock( liveData );
    }

    /// <summary>
    /// Takes a snapshot of all rows and runs the snapshot overload on it; the snapshot is disposed
    /// once the offsets are stored.
    /// </summary>
    public void FindGridsRegistrationOffsets( ExclusiveNativeBuffer liveImage, Point initialOffset )
    {
      if( liveImage == null )
      {
        throw new ArgumentNullException( nameof( liveImage ) );
      }

      // The snapshot covers rows 0 to Height, so every box position can be addressed through its
      // circular row mapping.
      using( ExclusiveNativeSnapshotBuffer liveSnapShot = liveImage.CreateSnapShot( 0, liveImage.Height ) )
      {
        this.FindGridsRegistrationOffsets( liveSnapShot, initialOffset );
      }
    }

    /// <summary>
    /// Main offset search. Each boxed cell is matched in the live frame, then outliers can be
    /// suppressed by voting and by search-range extremes, and finally four interpolation passes
    /// give every cell X and Y offsets, provided its row or column holds a usable value.
    /// </summary>
    public void FindGridsRegistrationOffsets( ExclusiveNativeSnapshotBuffer liveImage, Point initialOffset )
    {
      if( liveImage == null )
      {
        throw new ArgumentNullException( nameof( liveImage ) );
      }

      // Rows of the live snapshot are read through TopLine and CircularRowsMask, which the matcher
      // receives together with the base pointer.
      IntPtr pImageLive = liveImage.MemoryPtr;

      // Rows run in parallel. Each iteration writes only row gridYIdx, and every cell has its own
      // matcher, so no two iterations touch the same state.
      Parallel.For( 0, m_numberOfGrids.Y, ( gridYIdx ) => 
      {
        for( int gridXIdx = 0; gridXIdx < m_numberOfGrids.X; gridXIdx++ )
        {
          if( m_gridInfo[gridYIdx][gridXIdx].regBoxRect.X > -1 )
          {
            // The box is placed in live-image coordinates: zone origin (200,50), box (66,12) and
            // initial offset (3,-2) give a search block at (269,60).
            m_gridInfo[gridYIdx][gridXIdx].nqRegistration.Process( pImageLive, liveImage.Stride, new System.Drawing.Size( liveImage.Width, liveImage.Height ),
              new Rectangle( new Point( this.TextZone.X + m_gridInfo[gridYIdx][gridXIdx].regBoxRect.X + initialOffset.X, this.TextZone.Y + m_gridInfo[gridYIdx][gridXIdx].regBoxRect.Y + initialOffset.Y ), this.RegistrationBoxSize ),
              this.RegistrationSearchRadius, liveImage.TopLine, liveImage.CircularRowsMask, m_referenceImageIsGray, out var shift, out double output );
            // Both axes become "measured directly", so the voting and interpolation below can test
            // the X status alone for measured cells.
            m_gridInfo[gridYIdx][gridXIdx].m_RegBoxAssignStatus.X = m_gridInfo[gridYIdx][gridXIdx].m_RegBoxAssignStatus.Y = RegOffsetFirstTryAssigned;
            // The stored offset is the full displacement from reference to live, initialOffset
            // included; the extreme check below relies on this.
            m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.X = shift.X + initialOffset.X;
            m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.Y = shift.Y + initialOffset.Y;
          }
          else
          {
            // Until we come up with a better process,
            // main loop will now ignore grids features with offset = RegOffsetNotAssigned

            m_gridInfo[gridYIdx][gridXIdx].m_RegBoxAssignStatus.X = m_gridInfo[gridYIdx][gridXIdx].m_RegBoxAssignStatus.Y = RegOffsetNotAssigned;
            // An unboxed cell gets a zero offset and the not-assigned status, so the interpolation
            // passes treat it as a gap to fill.
            m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.X = m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.Y = 0;
          }

          // Votes and suppression are reset on every call so that earlier frames do not carry
          // over.
          m_gridInfo[gridYIdx][gridXIdx].isSuppressed = false;
          m_gridInfo[gridYIdx][gridXIdx].voteCount = 0;
        }
      } );

      // Voting keeps a measured cell only if enough measured neighbours agree with it within
      // maxDiffOffset on both axes.
      if( m_settings.EnableBadRegistrationSuppressionVoting )
      {
        int xWindowRadius = m_settings.VotingWindowRadiusSize.Width;
        int yWindowRadius = m_settings.VotingWindowRadiusSize.Height;
        int maxDiffOffset = m_settings.MaximumAcceptableRegOffsetDifferenceForGrids;
        for( int gridYIdx = 0; gridYIdx < m_numberOfGrids.Y; gridYIdx++ )
        {
          for( int gridXIdx = 0; gridXIdx < m_numberOfGrids.X; gridXIdx++ )
          {
            // Only directly measured cells are voted on, and only measured cells can vote.
            if( m_gridInfo[gridYIdx][gridXIdx].m_RegBoxAssignStatus.X == RegOffsetFirstTryAssigned )
            {
              // The neighbourhood is clipped to the grid: a radius of 1 gives a 3x3 window in the
              // middle and 2x2 at a corner.
              int gridIdxYMin = Math.Max( 0, gridYIdx - yWindowRadius );
              int gridIdxYMax = Math.Min( m_numberOfGrids.Y, gridYIdx + yWindowRadius + 1 );

              for( int idxY = gridIdxYMin; idxY < gridIdxYMax; idxY++ )
              {
                int gridIdxXMin = Math.Max( 0, gridXIdx - xWindowRadius );
                int gridIdxXMax = Math.Min( m_numberOfGrids.X, gridXIdx + xWindowRadius + 1 );

                for( int idxX = gridIdxXMin; idxX < gridIdxXMax; idxX++ )
                {
                  // The cell itself always satisfies this test because its difference is zero, so
                  // it adds one vote to its own count.
                  if(
                      ( m_gridInfo[idxY][idxX].RegBoxAssignStatus.X == RegOffsetFirstTryAssigned ) &&
                      ( Math.Abs( m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.X - m_gridInfo[idxY][idxX].regBoxOffset.X ) <= maxDiffOffset ) &&
                      ( Math.Abs( m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.Y - m_gridInfo[idxY][idxX].regBoxOffset.Y ) <= maxDiffOffset )
                  )
                  {
                    m_gridInfo[gridYIdx][gridXIdx].voteCount++;
                  }

                }
              }
              // Removes the self vote: in a 3x3 window where 6 cells agree, the cell itself
              // included, voteCount ends at 5.
              m_gridInfo[gridYIdx][gridXIdx].voteCount--;
            }
          }
        }

        for( int gridYIdx = 0; gridYIdx < m_numberOfGrids.Y; gridYIdx++ )
        {
          for( int gridXIdx = 0; gridXIdx < m_numberOfGrids.X; gridXIdx++ )
          {
            // With threshold 3, a cell with 2 agreeing neighbours is suppressed. Suppressed cells
            // keep their measured offset but stop acting as anchors for interpolation.
            if(
                ( m_gridInfo[gridYIdx][gridXIdx].RegBoxAssignStatus.X == RegOffsetFirstTryAssigned )
                && ( m_gridInfo[gridYIdx][gridXIdx].voteCount < m_settings.MinimumVotesAcceptanceThreshold )
            )
            {
              m_gridInfo[gridYIdx][gridXIdx].isSuppressed = true;
            }
          }
        }
      }

      // Suppresses cells whose offset hit a corner of the search range on both axes at once, where
      // the match only stopped at the search limit.
      if( m_settings.EnableBadRegistrationSuppressionExtreme )
      {
        int sizeX = this.RegistrationSearchRadius.Width;
        int sizeY = this.RegistrationSearchRadius.Height;
        // The bounds follow from offsets including initialOffset: initialOffset (2,0) with radius
        // (5,5) gives X in [-3,7] and Y in [-5,5]. Offset (7,-5) is suppressed, while (7,0) is
        // kept.
        int minX = initialOffset.X - sizeX;
        int maxX = initialOffset.X + sizeX;
        int minY = initialOffset.Y - sizeY;
        int maxY = initialOffset.Y + sizeY;

        for( int gridYIdx = 0; gridYIdx < m_numberOfGrids.Y; gridYIdx++ )
        {
          for( int gridXIdx = 0; gridXIdx < m_numberOfGrids.X; gridXIdx++ )
          {
            if( m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.X == minX || m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.X == maxX )
            {
              if( m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.Y == minY || m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.Y == maxY )
              {
                m_gridInfo[gridYIdx][gridXIdx].isSuppressed = true;
              }
            }
          }
        }
      }

      //linear interpolate gridBox horizontal
      for( int gridXIdx = 0; gridXIdx < m_numberOfGrids.X; gridXIdx++ )
      {
        // First X pass, down each column: the first non-suppressed cell with a usable X status
        // becomes the anchor. If a column has none, it is left unchanged here.
        int gridYIdx = 0;
        while( ( gridYIdx < m_numberOfGrids.Y ) && ( ( m_gridInfo[gridYIdx][gridXIdx].RegBoxAssignStatus.X == RegOffsetNotAssigned ) || ( m_gridInfo[gridYIdx][gridXIdx].isSuppressed == true ) ) )
        {
          gridYIdx++;
        }

        if( gridYIdx < m_numberOfGrids.Y )
        {
          // Cells above the first anchor copy its offset.
          int lastValidYIdx = gridYIdx;
          for( int yIdx = 0; yIdx < lastValidYIdx; yIdx++ )
          {
            m_gridInfo[yIdx][gridXIdx].regBoxOffset.X = m_gridInfo[lastValidYIdx][gridXIdx].regBoxOffset.X;
            m_gridInfo[yIdx][gridXIdx].m_RegBoxAssignStatus.X = RegOffsetSecondTryAssigned;
          }

          gridYIdx++;
          // Every later usable cell becomes the next anchor. Cells between two anchors, suppressed
          // ones included, are overwritten with interpolated values.
          while( gridYIdx < m_numberOfGrids.Y )
          {
            if( ( m_gridInfo[gridYIdx][gridXIdx].RegBoxAssignStatus.X > RegOffsetNotAssigned ) && ( m_gridInfo[gridYIdx][gridXIdx].isSuppressed == false ) )
            {
              if( ( gridYIdx - lastValidYIdx ) > 1 )
              {
                // Linear step between anchors: offsets 2 at row 1 and 7 at row 4 give a step of
                // 5/3, and rows 2 and 3 get 3.67 and 5.33.
                double step = ( double ) ( m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.X - m_gridInfo[lastValidYIdx][gridXIdx].regBoxOffset.X );
                step = step == 0.0 ? 0.0 : step / ( gridYIdx - lastValidYIdx );
                for( int yIdx = lastValidYIdx + 1; yIdx < gridYIdx; yIdx++ )
                {
                  double x = ( double ) ( m_gridInfo[lastValidYIdx][gridXIdx].regBoxOffset.X + ( yIdx - lastValidYIdx ) * step );
                  // Rounds half away from zero, so 3.67 becomes 4, 5.33 becomes 5 and -2.5 becomes
                  // -3.
                  m_gridInfo[yIdx][gridXIdx].regBoxOffset.X = ( int ) ( x + ( x >= 0.0 ? 0.5 : -0.5 ) );
                  m_gridInfo[yIdx][gridXIdx].m_RegBoxAssignStatus.X = RegOffsetSecondTryAssigned;
                }
              }
              lastValidYIdx = gridYIdx;
            }
            gridYIdx++;
          }

          // Cells below the last anchor copy its offset.
          for( int yIdx = lastValidYIdx + 1; yIdx < m_numberOfGrids.Y; yIdx++ )
          {
            m_gridInfo[yIdx][gridXIdx].regBoxOffset.X = m_gridInfo[lastValidYIdx][gridXIdx].regBoxOffset.X;
            m_gridInfo[yIdx][gridXIdx].m_RegBoxAssignStatus.X = RegOffsetSecondTryAssigned;
          }

        }
      }
      //linear interpolate gridBox vertical
      for( int gridYIdx = 0; gridYIdx < m_numberOfGrids.Y; gridYIdx++ )
      {
        // Second X pass, along each row: cells filled by the first pass now count as anchors
        // unless suppressed. Columns that had no anchor get values from their row, and every
        // non-anchor cell is rewritten with the status for the second pass.
        int gridXIdx = 0;
        while( ( gridXIdx < m_numberOfGrids.X ) && ( ( m_gridInfo[gridYIdx][gridXIdx].RegBoxAssignStatus.X == RegOffsetNotAssigned ) || ( m_gridInfo[gridYIdx][gridXIdx].isSuppressed == true ) ) )
        {
          gridXIdx++;
        }

        if( gridXIdx < m_numberOfGrids.X )
        {
          int lastValidXIdx = gridXIdx;
          for( int xIdx = 0; xIdx < lastValidXIdx; xIdx++ )
          {
            m_gridInfo[gridYIdx][xIdx].regBoxOffset.X = m_gridInfo[gridYIdx][lastValidXIdx].regBoxOffset.X;
            m_gridInfo[gridYIdx][xIdx].m_RegBoxAssignStatus.X = RegOffsetThirdTryAssigned;
          }

          gridXIdx++;
          while( gridXIdx < m_numberOfGrids.X )
          {
            if( ( m_gridInfo[gridYIdx][gridXIdx].RegBoxAssignStatus.X > RegOffsetNotAssigned ) && ( m_gridInfo[gridYIdx][gridXIdx].isSuppressed == false ) )
            {
              if( ( gridXIdx - lastValidXIdx ) > 1 )
              {
                double step = ( double ) ( m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.X - m_gridInfo[gridYIdx][lastValidXIdx].regBoxOffset.X );
                step = step == 0.0 ? 0.0 : step / ( gridXIdx - lastValidXIdx );
                for( int xIdx = lastValidXIdx + 1; xIdx < gridXIdx; xIdx++ )
                {
                  double x = ( double ) ( m_gridInfo[gridYIdx][lastValidXIdx].regBoxOffset.X + ( xIdx - lastValidXIdx ) * step );
                  m_gridInfo[gridYIdx][xIdx].regBoxOffset.X = ( int ) ( x + ( x >= 0.0 ? 0.5 : -0.5 ) );
                  m_gridInfo[gridYIdx][xIdx].m_RegBoxAssignStatus.X = RegOffsetThirdTryAssigned;
                }
              }
              lastValidXIdx = gridXIdx;
            }
            gridXIdx++;
          }

          for( int xIdx = lastValidXIdx + 1; xIdx < m_numberOfGrids.X; xIdx++ )
          {
            m_gridInfo[gridYIdx][xIdx].regBoxOffset.X = m_gridInfo[gridYIdx][lastValidXIdx].regBoxOffset.X;
            m_gridInfo[gridYIdx][xIdx].m_RegBoxAssignStatus.X = RegOffsetThirdTryAssigned;
          }
        }
      }
      //linear interpolate gridBox horizontal
      for( int gridYIdx = 0; gridYIdx < m_numberOfGrids.Y; gridYIdx++ )
      {
        // Y offsets take the same two passes in the other order, rows first and columns second, so
        // the column pass gives the final Y values and the -3 status.
        int gridXIdx = 0;
        while( ( gridXIdx < m_numberOfGrids.X ) && ( ( m_gridInfo[gridYIdx][gridXIdx].RegBoxAssignStatus.Y == RegOffsetNotAssigned ) || ( m_gridInfo[gridYIdx][gridXIdx].isSuppressed == true ) ) )
        {
          gridXIdx++;
        }

        if( gridXIdx < m_numberOfGrids.X )
        {
          int lastValidXIdx = gridXIdx;
          for( int xIdx = 0; xIdx < lastValidXIdx; xIdx++ )
          {
            m_gridInfo[gridYIdx][xIdx].regBoxOffset.Y = m_gridInfo[gridYIdx][lastValidXIdx].regBoxOffset.Y;
            m_gridInfo[gridYIdx][xIdx].m_RegBoxAssignStatus.Y = RegOffsetSecondTryAssigned;
          }

          gridXIdx++;
          while( gridXIdx < m_numberOfGrids.X )
          {
            if( ( m_gridInfo[gridYIdx][gridXIdx].RegBoxAssignStatus.Y > RegOffsetNotAssigned ) && ( m_gridInfo[gridYIdx][gridXIdx].isSuppressed == false ) )
            {
              if( ( gridXIdx - lastValidXIdx ) > 1 )
              {
                double step = ( double ) ( m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.Y - m_gridInfo[gridYIdx][lastValidXIdx].regBoxOffset.Y );
                step = step == 0.0 ? 0.0 : step / ( gridXIdx - lastValidXIdx );
                for( int xIdx = lastValidXIdx + 1; xIdx < gridXIdx; xIdx++ )
                {
                  double y = ( double ) ( m_gridInfo[gridYIdx][lastValidXIdx].regBoxOffset.Y + ( xIdx - lastValidXIdx ) * step );
                  m_gridInfo[gridYIdx][xIdx].regBoxOffset.Y = ( int ) ( y + ( y >= 0.0 ? 0.5 : -0.5 ) );
                  m_gridInfo[gridYIdx][xIdx].m_RegBoxAssignStatus.Y = RegOffsetSecondTryAssigned;
                }
              }
              lastValidXIdx = gridXIdx;
            }
            gridXIdx++;
          }

          for( int xIdx = lastValidXIdx + 1; xIdx < m_numberOfGrids.X; xIdx++ )
          {
            m_gridInfo[gridYIdx][xIdx].regBoxOffset.Y = m_gridInfo[gridYIdx][lastValidXIdx].regBoxOffset.Y;
            m_gridInfo[gridYIdx][xIdx].m_RegBoxAssignStatus.Y = RegOffsetSecondTryAssigned;
          }
        }
      }
      //linear interpolate gridBox vertical
      for( int gridXIdx = 0; gridXIdx < m_numberOfGrids.X; gridXIdx++ )
      {
        int gridYIdx = 0;
        while( ( gridYIdx < m_numberOfGrids.Y ) && ( ( m_gridInfo[gridYIdx][gridXIdx].RegBoxAssignStatus.Y == RegOffsetNotAssigned ) || ( m_gridInfo[gridYIdx][gridXIdx].isSuppressed == true ) ) )
        {
          gridYIdx++;
        }

        if( gridYIdx < m_numberOfGrids.Y )
        {
          int lastValidYIdx = gridYIdx;
          for( int yIdx = 0; yIdx < lastValidYIdx; yIdx++ )
          {
            m_gridInfo[yIdx][gridXIdx].regBoxOffset.Y = m_gridInfo[lastValidYIdx][gridXIdx].regBoxOffset.Y;
            m_gridInfo[yIdx][gridXIdx].m_RegBoxAssignStatus.Y = RegOffsetThirdTryAssigned;
          }

          gridYIdx++;
          while( gridYIdx < m_numberOfGrids.Y )
          {
            if( ( m_gridInfo[gridYIdx][gridXIdx].RegBoxAssignStatus.Y > RegOffsetNotAssigned ) && ( m_gridInfo[gridYIdx][gridXIdx].isSuppressed == false ) )
            {
              if( ( gridYIdx - lastValidYIdx ) > 1 )
              {
                double step = ( double ) ( m_gridInfo[gridYIdx][gridXIdx].regBoxOffset.Y - m_gridInfo[lastValidYIdx][gridXIdx].regBoxOffset.Y );
                step = step == 0.0 ? 0.0 : step / ( gridYIdx - lastValidYIdx );
                for( int yIdx = lastValidYIdx + 1; yIdx < gridYIdx; yIdx++ )
                {
                  double x = ( double ) ( m_gridInfo[lastValidYIdx][gridXIdx].regBoxOffset.Y + ( yIdx - lastValidYIdx ) * step );
                  m_gridInfo[yIdx][gridXIdx].regBoxOffset.Y = ( int ) ( x + ( x >= 0.0 ? 0.5 : -0.5 ) );
                  m_gridInfo[yIdx][gridXIdx].m_RegBoxAssignStatus.Y = RegOffsetThirdTryAssigned;
                }
              }
              lastValidYIdx = gridYIdx;
            }
            gridYIdx++;
          }

          for( int yIdx = lastValidYIdx + 1; yIdx < m_numberOfGrids.Y; yIdx++ )
          {
            m_gridInfo[yIdx][gridXIdx].regBoxOffset.Y = m_gridInfo[lastValidYIdx][gridXIdx].regBoxOffset.Y;
            m_gridInfo[yIdx][gridXIdx].m_RegBoxAssignStatus.Y = RegOffsetThirdTryAssigned;
          }
        }
      }
    }

    /// <summary>
    /// Builds a gray difference image the size of the reference: for each cell, reference minus the
    /// live pixel displaced by that cell's offset, plus 128 and clamped to 0..255. Pixels outside
    /// the cells' shifted windows are not written by this loop.
    /// </summary>
    public unsafe Image ReferenceToLiveDiff( Image referenceImage, Image liveImage )
    {
      if( referenceImage == null )
      {
        throw new ArgumentNullException( nameof( referenceImage ) );
      }
      if( liveImage == null )
      {
        throw new ArgumentNullException( nameof( liveImage ) );
      }

      // Bounds for the shifted windows are computed against the reference size and the live image
      // size.
      System.Drawing.Size diffSize = new System.Drawing.Size( referenceImage.Width, referenceImage.Height );
      Image outputImage = new Image( referenceImage.Width, referenceImage.Height, true, "Difference", true );
      BitmapData outputData = outputImage.Lock();
      BitmapData referenceData = referenceImage.Lock();
      BitmapData liveData = liveImage.Lock();

      IntPtr pReferenceData = referenceData.Scan0;
      IntPtr pLiveData = liveData.Scan0;
      IntPtr pOutputData = outputData.Scan0;

      for( int gridYPosition = TextZone.Y, gridIdxY = 0; gridYPosition < TextZone.Bottom; gridYPosition += m_settings.GridSize.Height, gridIdxY++ )
      {
        for( int gridXPosition = TextZone.X, gridIdxX = 0; gridXPosition < TextZone.Right; gridXPosition += m_settings.GridSize.Width, gridIdxX++ )
        {
          // Cell indices come from the image-coordinate loop, matching the layout of m_gridInfo.
          Point offset = m_gridInfo[gridIdxY][gridIdxX].regBoxOffset;
          int shiftedLeft = offset.X >= 0 ? 0 : -offset.X;
          int shiftedTop = offset.Y >= 0 ? 0 : -offset.Y;
          int shiftedRight;
          int shiftedBottom;

          // Limits the right edge so that x+offset.X stays inside the live image: widths 1000 and
          // 1000 with offset 5 give 995. Offset -5 gives min(995,1000) = 995, and shiftedLeft
          // becomes 5.
          if( ( offset.X ) >= 0 )
          {
            if( ( diffSize.Width + offset.X ) > liveImage.Width )
            {
              shiftedRight = diffSize.Width - ( ( diffSize.Width + offset.X ) - liveImage.Width );
            }
            else
            {
              shiftedRight = diffSize.Width;
            }
          }
          else
          {
            shiftedRight = Math.Min( ( diffSize.Width + offset.X ), liveImage.Width );
          }
          if( ( offset.Y ) >= 0 )
          {
            if( ( diffSize.Height + offset.Y ) > liveImage.Height )
            {
              shiftedBottom = diffSize.Height - ( ( diffSize.Height + offset.Y ) - liveImage.Height );
            }
            else
            {
              shiftedBottom = diffSize.Height;
            }
          }
          else
          {
            shiftedBottom = Math.Min( ( diffSize.Height + offset.Y ), liveImage.Height );
          }

          // The window starts at the later of the cell origin and the shifted limit. Its size is
          // the grid size, reduced where the cell runs past shiftedRight or shiftedBottom.
          Rectangle gridWindow = new Rectangle( Math.Max( shiftedLeft, gridXPosition ),
            Math.Max( shiftedTop, gridYPosition ),
            Math.Min( m_settings.GridSize.Width, shiftedRight - gridXPosition ),
            Math.Min( m_settings.GridSize.Height, shiftedBottom - gridYPosition ) );

          if( referenceImage.IsGray )
          {
            byte* pReferenceRow = ( ( byte* ) pReferenceData.ToPointer() ) + ( ( gridWindow.Top ) * referenceData.Stride ) + ( gridWindow.Left );
            // The live pointer is displaced by the cell offset, so reference pixel (x,y) is
            // compared with live pixel (x+offset.X, y+offset.Y).
            byte* pLiveRow = ( ( byte* ) pLiveData.ToPointer() ) + ( ( gridWindow.Top + offset.Y ) * liveData.Stride ) + ( gridWindow.Left + offset.X );
            byte* pOutputRow = ( ( byte* ) pOutputData.ToPointer() ) + ( ( gridWindow.Top ) * outputData.Stride ) + ( gridWindow.Left );

            for( int yPos = gridWindow.Top; yPos < gridWindow.Bottom; yPos++ )
            {
              byte* pReference = pReferenceRow;
              byte* pLive = pLiveRow;
              byte* pOutput = pOutputRow;

              for( int xPos = gridWindow.Left; xPos < gridWindow.Right; xPos++ )
              {
                // Example: reference 100 and live 140 give 100-140+128 = 88. Results below 0 or
                // above 255 are clamped.
                int sub = ( *pReference - *pLive ) + 128;
                if( sub > 255 )
                  sub = 255;
                else if( sub < 0 )
                  sub = 0;
                *pOutput = ( byte ) sub;

                pReference++;
                pLive++;
                pOutput++;
              }

              pReferenceRow += referenceData.Stride;
              pLiveRow += liveData.Stride;
              pOutputRow += outputData.Stride;
            }
          }
          else
          {
            // The colour path treats pixels as 32-bit values and moves rows by Width elements, not
            // by Stride.
            uint* pReferenceRow = ( ( uint* ) pReferenceData.ToPointer() ) + ( ( gridWindow.Top ) * referenceData.Width ) + gridWindow.Left;
            uint* pLiveRow = ( ( uint* ) pLiveData.ToPointer() ) + ( ( gridWindow.Top + offset.Y ) * liveData.Width ) + ( gridWindow.Left + offset.X );
            byte* pOutputRow = ( ( byte* ) pOutputData.ToPointer() ) + ( ( gridWindow.Top ) * outputData.Stride ) + ( gridWindow.Left );

            for( int yPos = gridWindow.Top; yPos < gridWindow.Bottom; yPos++ )
            {
              uint* pReference = pReferenceRow;
              uint* pLive = pLiveRow;
              byte* pOutput = pOutputRow;

              for( int xPos = gridWindow.Left; xPos < gridWindow.Right; xPos++ )
              {
                int mask = 0xFF;
                int icolor = ( int ) *pReference;

                // Brightness is the sum of the three low bytes of the pixel; the top byte is
                // ignored.
                int blackLevelReference = ( ( icolor & mask ) + ( ( icolor >> 8 ) & mask ) + ( ( icolor >> 16 ) & mask ) );
                icolor = ( int ) *pLive;
                int blackLevelLive = ( ( icolor & mask ) + ( ( icolor >> 8 ) & mask ) + ( ( icolor >> 16 ) & mask ) );

                // Example: sums 300 and 330 give -10+0.5 = -9.5, the int cast makes it -9, and the
                // output is 119.
                double delta = ( ( blackLevelReference - blackLevelLive ) / 3.0 ) + 0.5;
                
                int sub = (int)delta + 128;
                if( sub > 255 )
                  sub = 255;
                else if( sub < 0 )
                  sub = 0;
                *pOutput = ( byte ) sub;

                pReference++;
                pLive++;
                pOutput++;
              }

              pReferenceRow += referenceData.Width;
              pLiveRow += liveData.Width;
              pOutputRow += outputData.Stride;
            }
          }
        }
      }

      // All three bitmaps are unlocked before the difference image is returned; the caller owns
      // the returned Image.
      referenceImage.Unlock( referenceData );
      liveImage.Unlock( liveData );
      outputImage.Unlock( outputData );

      return outputImage;
    }

    /// <summary>
    /// Takes a snapshot of every source row and runs the snapshot overload on it; the snapshot is
    /// disposed after the copy.
    /// </summary>
    public void ApplyRegistrationOffsetsToImage( ExclusiveNativeBuffer srcImage, ExclusiveNativeBuffer dstImage, int xOffsetCorrection = 0, int yOffsetCorrection = 0 )
    {
      if( srcImage == null )
      {
        throw new ArgumentNullException( nameof( srcImage ) );
      }

      using( ExclusiveNativeSnapshotBuffer srcImageSnapShot = srcImage.CreateSnapShot( 0, srcImage.Height ) )
      {
        this.ApplyRegistrationOffsetsToImage( srcImageSnapShot, dstImage, xOffsetCorrection, yOffsetCorrection );
      }
    }

    /// <summary>
    /// Copies each cell of the text zone from the source, displaced by its offset plus the given
    /// correction, into the same cell position in dstImage. Both images are addressed as 32-bit
    /// pixels. Destination pixels outside the zone are not written.
    /// </summary>
    public unsafe void ApplyRegistrationOffsetsToImage( ExclusiveNativeSnapshotBuffer srcImage, ExclusiveNativeBuffer dstImage, int xOffsetCorrection = 0, int yOffsetCorrection = 0 )
    {
      if( srcImage == null )
      {
        throw new ArgumentNullException( nameof( srcImage ) );
      }
      if( dstImage == null )
      {
        throw new ArgumentNullException( nameof( dstImage ) );
      }

      // Subsampling divides positions and shifts, so the grid maps onto a destination that is
      // smaller by those factors.
      bool useSubsampling = m_InspectionSettings.SubsamplingIsEnabled;
      int subsampleH = m_InspectionSettings.SubsamplingHorizontal;
      int subsampleV = m_InspectionSettings.SubsamplingVertical;
      int bytesPerPixel = srcImage.BytesPerPixel;
      Int64 srcTopLine = srcImage.TopLine;
      Int64 srcCircularRowMask = srcImage.CircularRowsMask;
      int srcWidth = srcImage.Width;
      IntPtr pSourceData = srcImage.MemoryPtr;
      IntPtr pOutputData = dstImage.MemoryPtr;

      // Full-resolution image coordinates are walked; subsampling is applied per cell below.
      for( int gridYPosition = TextZone.Y, gridIdxY = 0; gridYPosition < TextZone.Bottom; gridYPosition += m_settings.GridSize.Height, gridIdxY++ )
      {
        for( int gridXPosition = TextZone.X, gridIdxX = 0; gridXPosition < TextZone.Right; gridXPosition += m_settings.GridSize.Width, gridIdxX++ )
        {
          // The correction is added per call and does not change the stored offsets.
          int shiftX = ( m_gridInfo[gridIdxY][gridIdxX].regBoxOffset.X + xOffsetCorrection );
          int shiftY = ( m_gridInfo[gridIdxY][gridIdxX].regBoxOffset.Y + yOffsetCorrection );

          // Left clip: when the shifted position would fall before column 0, the copy starts at
          // -shiftX. A cell at X=64 with shiftX=-70 starts at 70 and reads from source column 0.
          int minHorizontalPosition = gridXPosition + shiftX >= 0 ? gridXPosition : -shiftX;
          int maxHorizontalPosition = gridXPosition + Math.Min( m_settings.GridSize.Width, TextZone.Right - gridXPosition );
          // Right clip: with destination width 1000, a cell end of 1000 and shiftX 5 gives 1000+5
          // > 1000, so the end becomes 995.
          maxHorizontalPosition = maxHorizontalPosition + shiftX <= dstImage.Width ? maxHorizontalPosition : maxHorizontalPosition - shiftX;

          int minVerticalPosition = gridYPosition + shiftY >= 0 ? gridYPosition : -shiftY;
          int maxVerticalPosition = gridYPosition + Math.Min( m_settings.GridSize.Height, TextZone.Bottom - gridYPosition );
          maxVerticalPosition = maxVerticalPosition + shiftY <= dstImage.Height ? maxVerticalPosition : maxVerticalPosition - shiftY;

          // Integer division truncates toward zero: shift 5 becomes 2 and -5 becomes -2 with
          // factor 2, and positions 64 and 96 become 32 and 48.
          if( useSubsampling )
          {
            minHorizontalPosition /= subsampleH;
            maxHorizontalPosition /= subsampleH;
            minVerticalPosition /= subsampleV;
            maxVerticalPosition /= subsampleV;

            shiftX /= subsampleH;
            shiftY /= subsampleV;
          }

          // This is the row length in bytes, using the source's bytes per pixel.
          int numberOfBytesToCopy = ( maxHorizontalPosition - minHorizontalPosition ) * bytesPerPixel;

          // Destination rows are Width 32-bit pixels apart, starting at the clipped window's
          // top-left corner.
          uint* pOutputPixel = ( ( uint* ) pOutputData.ToPointer() ) + ( ( minVerticalPosition ) * dstImage.Width ) + minHorizontalPosition;
          for( int yPos = minVerticalPosition; yPos < maxVerticalPosition; yPos++ )
          {
            // The source row is found by adding TopLine and the vertical shift and masking with
            // CircularRowsMask, so reading wraps around the circular buffer. Rows are Width times
            // 4 bytes apart.
            uint* pSourcePixel = (uint*)((byte*)pSourceData.ToPointer() + (((srcTopLine + yPos + shiftY) & srcCircularRowMask) * srcWidth * 4)) + (minHorizontalPosition + shiftX);
            ImagingCore.Memory.memcpy( pOutputPixel, pSourcePixel, ( ulong ) numberOfBytesToCopy );
            pOutputPixel += dstImage.Width;
          }
        }
      }
    }

    /// <summary>
    /// Per-cell state for one grid cell. Box position and offset are measured in zone-relative and
    /// image pixels, with status per axis.
    /// </summary>
    private struct GridInfo
    {
      /// <summary>
      /// Zone-relative top-left of the registration box, or RegOffsetNotAssigned on both axes when
      /// the cell has no corner.
      /// </summary>
      public Point regBoxRect;
      /// <summary>
      /// Current reference-to-live shift of the cell, whether measured, interpolated or zero.
      /// </summary>
      public Point regBoxOffset;
      /// <summary>
      /// X and Y hold the assign status per axis and are changed independently by the interpolation
      /// passes.
      /// </summary>
      public Point m_RegBoxAssignStatus;
      /// <summary>
      /// The cell's own matcher. Its type is chosen in the constructor, and it is initialised only
      /// for cells with a box.
      /// </summary>
      public ImagingCore.Contracts.IRegistration nqRegistration;
      /// <summary>
      /// Agreeing neighbours from the last voting run, with the self vote removed.
      /// </summary>
      public int voteCount;
      public bool isSuppressed;

      /// <summary>
      /// Returns a copy of the status; writes must go through m_RegBoxAssignStatus on the array
      /// element.
      /// </summary>
      public Point RegBoxAssignStatus => m_RegBoxAssignStatus;
    }
  }
}
#pragma warning restore CS0618 // Type or member is obsolete
