/*
 * Loads the defect-view enhancement settings once, at construction, and uses them to draw defect
 * bounding rectangles into image buffers.
 */
using System;
using System.Drawing;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using Native;

namespace Brilato.Core
{
    public class nqVisualDefectEnhancement
    {
        private Rectangle[] blobBoundsToEnhance;

        private DefectViewEnhancementSettings m_viewConfig;

        public nqVisualDefectEnhancement()
        {
            ISettingsService settingsService = ServiceExtensions.Services[ServiceType.Settings] as ISettingsService;

            // Falls back to default settings when no settings service is registered or the service
            // has no entry for this type, so construction does not need the settings to be
            // configured.
            if ((settingsService == null) || (settingsService.HasSetting(SettingsType.DefectViewEnhancement) == false))
            {
                m_viewConfig = new DefectViewEnhancementSettings();
            }
            else
            {
                m_viewConfig = settingsService[SettingsType.DefectViewEnhancement] as DefectViewEnhancementSettings;
            }

            // The array length is fixed here, and later changes to the settings do not resize it.
            blobBoundsToEnhance = new Rectangle[m_viewConfig.NumberOfBlobsToEnhancePerBlobFilter];
        }

        public void RectangleToBuffer(Rectangle defectBlobBoundingRect, ExclusiveNativeBuffer buffer, byte grayValue)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            // The rectangle is drawn with the line thickness from the settings loaded in the
            // constructor and with the given gray value.
            buffer.DrawRectangleCompact(defectBlobBoundingRect, 0, m_viewConfig.EnhancedRectangleThicknessInPixel, grayValue);
        }
    }
}
