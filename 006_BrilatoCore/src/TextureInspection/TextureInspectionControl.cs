using System.Drawing;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Configuration.Inspection;
using TubeContracts.Inspection.Buffers;
using Brilato.Core.Inspection;
using Brilato.Core.ImageProcessing;

namespace Brilato.Core.TextureInspection
{
   public class TextureInspectionControl : ZoneProcessingControl<ITextureInspectionSettings, TextureInspectionZone>
   {
      #region [Statics]

      private static TextureInspectionControl instance;

      public static TextureInspectionControl Instance
      {
         // Created on first access and reused afterwards; the check-then-assign has no lock, so
         // concurrent first calls could each build a separate instance.
         get { return instance ?? (instance = new TextureInspectionControl()); }
      }

      #endregion [Statics]

      public override ITextureInspectionSettings OriginalSettings
      {
         get
         {
            // The "as" cast yields null when the store holds no texture settings or an object of
            // another type.
            return ServiceExtensions.Settings[SettingsType.TextureInspection] as ITextureInspectionSettings;
         }
      }

      /// <summary>
      /// Used by texture inspection to inform Inspection Logic that texture is using the grid lines and therefore we
      /// need to suppress defect causes falsely due to grid lines on the zone borders
      /// </summary>
      public bool NeedsDefectSuppressionOnGridLines
      {
         // False whenever the control is inactive, even if the setting is enabled.
         get { return IsActive && Settings.EnableDefectSuppressionOnGridLines; }
      }

      /// <summary>
      /// Zone factory; every zone gets its own blob check on the given rectangle.
      /// </summary>
      public override TextureInspectionZone CreateZone(IExclusiveNativeBuffer reference, Rectangle r, WpfImage overlay)
      {
         return new TextureInspectionZone(reference, r, overlay);
      }
   }
}
