using System;
using System.Linq;
using System.Windows.Media;
using Automation.BDaq;
using TubeContracts.Configuration;
using TubeSystem.Objects.Bookmarks;

namespace JalbeNix.DigitalInput
{
    public static partial class DigitalInput
    {
        /// <summary>
        /// An edge on a card channel: runs the function of the pin on that channel, if the pin is
        /// enabled and the edge is its trigger. The first port byte is the new level of the pin.
        /// </summary>
        internal static void OnInterrupt(object sender, DiSnapEventArgs e)
        {
            IPinConfig pin = Settings.PinConfigs.FirstOrDefault(p => p != null && p.Channel == e.SrcNum);
            bool high = e.PortData != null && e.PortData.Length > 0 && e.PortData[0] != 0;
            if (pin == null || !pin.Enabled || (pin.Trigger == Triggers.RisingEdge && !high) || (pin.Trigger == Triggers.FallingEdge && high))
            {
                return;
            }

            IFunctionConfig function = pin.FunctionConfig;
            log.Info("Digital input {0} went {1}: {2}", e.SrcNum, high ? "high" : "low", function.ToText());
            // The services belong to the thread that started the digital input.
            if (s_Dispatcher.CheckAccess())
            {
                RunFunction(function);
            }
            else
            {
                s_Dispatcher.BeginInvoke(new Action(() => RunFunction(function)));
            }
        }

        /// <summary>
        /// Defect classification lets the defect on its way to the target pass unplaced. The other
        /// functions put a flag into the roll map where the web was the pin's distance before the
        /// camera's current position: the input sits that far behind the camera.
        /// </summary>
        private static void RunFunction(IFunctionConfig function)
        {
            if (function.Function == Functions.DefectClassification)
            {
                s_DefectQueueService.SkipNextDefectToBePlaced();
                return;
            }

            AddFlag((IDistanceConfig)function);
        }

        private static void AddFlag(IDistanceConfig function)
        {
            double position = s_SignalQueueSettings.SignalLineToRepeat(s_CameraInfoService.LastCameraStripe?.SignalLine ?? 0);
            position -= s_SignalQueueSettings.MillimetersToRepeats(function.DistanceMM);
            var flag = new BookmarkColoredFlag((int)position)
            {
                Color = function is IColoredDistanceConfig colored ? colored.Color : Colors.Red,
                Pos = position
            };
            s_DefectFileService.AddBookmark(flag);
        }
    }
}
