/*
 * Draws up to three zone regions onto a Graphics. Each region is turned into a temporary image
 * whose white pixels are remapped to transparent and whose black pixels become the matching zone
 * pen colour from DrawPenCommand. Regions sit in an array indexed by the zone-type integer, and a
 * slot is null when that zone has nothing to draw. Move shifts every stored region, and Dispose
 * releases the ImageAttributes that all the remaps share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Brilato.Core.ImageProcessing;
using ImageUI;
using TubeContracts.Pattern;
using TubeContracts.Enums;
using Image = Brilato.Core.ImageProcessing.Image;
using Region = Brilato.Core.ImageProcessing.Region;

namespace Brilato.Core.Commands
{
    public class DrawRegionCommand : IMoveableObjectCommand, IDisposable
    {
        #region Properties

        /// <summary>
        /// Fixed at three to match the three zone pens in DrawPenCommand. It sets the length of
        /// m_regions and bounds the loops in Execute and in the mask constructor.
        /// </summary>
        private static readonly int s_numberOfZoneTypes = GetNumberOfZoneTypes();

        private readonly Region[] m_regions;
        private bool m_disposed;

        /// <summary>
        /// One instance is reused for every zone, and Execute replaces its remap table before each
        /// draw.
        /// </summary>
        private readonly ImageAttributes m_imageAttributes = new ImageAttributes();

        /// <summary>
        /// Index i holds the remap for zone i. White maps to Color.FromArgb(0), whose alpha is 0
        /// and so is transparent. Black maps to that zone's pen colour from
        /// DrawPenCommand.GetPen(i).
        /// </summary>
        private readonly List<ColorMap[]> m_colorMaps = new List<ColorMap[]>
        {
            new[]
            {
                new ColorMap
                {
                    OldColor = Color.White,
                    NewColor = Color.FromArgb(0)
                },
                new ColorMap
                {
                    OldColor = Color.Black,
                    NewColor = DrawPenCommand.GetPen(0).Color
                }

            },
            new[]
            {
                new ColorMap
                {
                    OldColor = Color.White,
                    NewColor = Color.FromArgb(0)
                },
                new ColorMap
                {
                    OldColor = Color.Black,
                    NewColor = DrawPenCommand.GetPen(1).Color
                }

            },
            new[]
            {
                new ColorMap
                {
                    OldColor = Color.White,
                    NewColor = Color.FromArgb(0)
                },
                new ColorMap
                {
                    OldColor = Color.Black,
                    NewColor = DrawPenCommand.GetPen(2).Color
                }
            }
        };

        #endregion
        #region Constructor

        /// <summary>
        /// Stores only the given zone's region; the other slots stay null, and Execute skips them.
        /// A zone value outside 0 to 2 throws IndexOutOfRangeException.
        /// </summary>
        public DrawRegionCommand(Region region, ZoneType zoneType)
        {
            m_regions = new Region[s_numberOfZoneTypes];
            m_regions[(int)zoneType] = region;
            
        }

        /// <summary>
        /// Splits a mask into per-zone regions by looking up each zone's colour in the mapping. The
        /// mapping needs an entry for every zone index from 0 to 2, or the lookup throws
        /// KeyNotFoundException. Empty regions are left as null so they are never drawn.
        /// </summary>
        public DrawRegionCommand(Image mask, Dictionary<ZoneType, Color> zoneToColorMapping)
        {
            if (mask == null)
                throw new ArgumentNullException(nameof(mask));

            if (zoneToColorMapping == null)
                throw new ArgumentNullException(nameof(zoneToColorMapping));

            m_regions = new Region[s_numberOfZoneTypes];
            for(int i = 0; i < s_numberOfZoneTypes; i++)
            {
                var region = mask.ToRegion(zoneToColorMapping[(ZoneType)i]);
                if(!region.IsEmpty)
                {
                    m_regions[i] = region;
                }
                
            }
        }

        #endregion

        #region Implement IDrawingCommand
        
        public void Execute(object o)
        {
            // ReSharper disable once AssignNullToNotNullAttribute
            if (o is Graphics g)
            {
                // The remap table is set before each draw because DrawImage applies whatever table
                // m_imageAttributes holds at the moment of the call.
                for (int i = 0; i < s_numberOfZoneTypes; i++)
                {
                    Region region = m_regions[i];

                    if (region == null) continue;

                    m_imageAttributes.SetRemapTable(m_colorMaps[i]);
                    var image = new Image(region, false, null, "fromRegion");

                    var boundingBox = region.BoundingBox;

                    // The source rectangle starts at 0,0 with the bounding box's size, and the
                    // destination is the bounding box itself. This places the image at the
                    // region's position, with colours remapped through m_imageAttributes.
                    g.DrawImage(image.Bitmap, boundingBox, 0, 0, boundingBox.Width, boundingBox.Height, GraphicsUnit.Pixel, m_imageAttributes);

                    // Each temporary image lives for only one draw call.
                    image.Dispose();
                }
            }
        }

        public void PreliminaryExecute(object parameter)
        {
            // Do nothing, because region drawing is not included in the label extraction process.
        }

        #endregion

        #region Implement IMoveableObjectCommand

        public void Move(Point p)
        {
            foreach (var region in m_regions)
            {
                // The null-conditional call skips zones that have no region.
                region?.Move(p);
            }
        }

        #endregion

        #region Implement IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The m_disposed flag makes repeated calls do nothing. ImageAttributes is released only on
        /// the explicit Dispose path, since this class declares no finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed) return;

            if (disposing)
            {
                m_imageAttributes.Dispose();
            }

            m_disposed = true;
        }

        #endregion

        private static int GetNumberOfZoneTypes()
        {
            return 3;
        }
    }
}
