/*
 * Tests private logic of the main window without running its constructor. Objects are made with
 * FormatterServices.GetUninitializedObject, the private fields that a test needs are set by
 * reflection, and private methods are invoked by reflection. Settings and the roll counter are Moq
 * mocks. The first test walks a sequence of repeat numbers through VerifyMachineStop and carries
 * the stopped flag from call to call. The second calls AddMissedRepeats with a fractional lost
 * length, before and after inspection lanes exist.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using JalbeNix.ServiceRegistry;
using Moq;
using TubeContracts.Configuration;
using TubeContracts.Hardware;
using TubeRecorder;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// The main window's rules for repeats around machine stops and lost web length.
    /// </summary>
    public class MachineStopTests
    {
        private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        [WpfFact]
        public void StopBlocksRepeatsUntilTheResumeCountAndAnyOtherStripeEventBlocksItsOwnRepeat()
        {
            // No constructor runs, so every field not set below keeps its default value.
            var main = (TubeScanMain)FormatterServices.GetUninitializedObject(typeof(TubeScanMain));
            // Records a machine stop at repeat 100.
            typeof(TubeScanMain).GetField("machineStopRepeat", Private).SetValue(main, 100);
            var placement = new Mock<IPlacementSettings>();
            placement.Setup(p => p.ResumeAfterStart_repeats).Returns(3);
            var repeatSettings = new Mock<IRepeatSettings>();
            // The repeat settings, indexed by PlacementSettings, return the placement mock as
            // ISettings, so the method can read ResumeAfterStart_repeats = 3.
            repeatSettings.Setup(r => r[SettingsType.PlacementSettings]).Returns(placement.As<ISettings>().Object);
            var verify = typeof(TubeScanMain).GetMethod("VerifyMachineStop", Private);
            (bool Processible, bool Stopped) Verify(int repeat, bool stopped, params StripeInfo[] stripes)
            {
                // The fifth argument is read back after the call: reflection writes a by-reference
                // parameter back into the args array, and here it holds the updated stopped flag.
                var args = new object[] { repeatSettings.Object, repeat, true, stripes, stopped };
                return ((bool)verify.Invoke(main, args), (bool)args[4]);
            }

            Assert.Equal((false, true), Verify(102, true));   // a stop at 100 with 3 to resume blocks 100 to 102
            Assert.Equal((true, false), Verify(103, true));   // and releases 103, clearing the stop
            // Without a stop, a stripe event at repeat 104 still blocks that repeat.
            Assert.Equal((false, false), Verify(104, false, new StripeInfo()));
            // The next repeat without a stripe event is processible again.
            Assert.Equal((true, false), Verify(105, false));
        }

        [WpfFact]
        public void LostLengthBooksTheRepeatsBeyondTheCurrentOneOnlyWithInspectionLanes()
        {
            var main = (TubeScanMain)FormatterServices.GetUninitializedObject(typeof(TubeScanMain));
            var reference = (RepeatReferenceHandling)FormatterServices.GetUninitializedObject(typeof(RepeatReferenceHandling));
            var rollCounter = new Mock<TubeContracts.Inspection.RollCounter.IRollCounterWriteService>();
            var defectFile = new DefectFileService();
            // The static production-data instance is set to an object that skipped its
            // constructor, so an instance exists during the call.
            Brilato.Core.tsProductionData.Instance = (Brilato.Core.tsProductionData)FormatterServices.GetUninitializedObject(typeof(Brilato.Core.tsProductionData));
            typeof(TubeScanMain).GetField("m_RepeatReferenceHandling", Private).SetValue(main, reference);
            typeof(TubeScanMain).GetField("m_RollCounter", Private).SetValue(main, rollCounter.Object);
            typeof(TubeScanMain).GetField("m_DefectFileService", Private).SetValue(main, defectFile);
            var addMissed = typeof(TubeScanMain).GetMethod("AddMissedRepeats", Private);

            addMissed.Invoke(main, new object[] { 2.3 });   // no inspection lanes yet: nothing booked
            rollCounter.Verify(r => r.AddNotInspectedRepeat(It.IsAny<ILane[]>()), Times.Never);

            var lanes = new[] { new Mock<ILane>().Object };
            // Inspection lanes are added by setting the reference handling's private field
            // directly.
            typeof(RepeatReferenceHandling).GetField("m_MinMaxImageLanes", Private).SetValue(reference, lanes);
            addMissed.Invoke(main, new object[] { 2.3 });   // 2.3 lost repeats: the current one and 2 more
            rollCounter.Verify(r => r.AddNotInspectedRepeat(lanes), Times.Exactly(2));
            // After two booked repeats, the defect file's position stands at 2.0.
            Assert.Equal(2.0, defectFile.DefectsData.Position);
        }
    }
}
