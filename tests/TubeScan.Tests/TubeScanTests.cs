/*
 * Checks the test defect command and the settings change log. AddDefectCommand converts defect
 * sizes to pixels using the registered camera resolution and keeps its defects in a static list,
 * which is cleared in finally. CSVFile writes a quoted header once per file and one quoted line
 * per record.
 */
using System.IO;
using System.Linq;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using TubeContracts.IO;
using TubeScan.Commands;
using Xunit;

namespace TubeScan.Tests
{
    public class TubeScanTests
    {
        [Fact]
        public void DefectCommandAddsTestDefectsInPixelsAndClearsThem()
        {
            // The registered resolution is what the pixel sizes below are derived from.
            new HardwareSettings { StripeCameraResolutionMM = 0.3 }.Register();
            var command = new AddDefectCommand();
            try
            {
                // Example: 1.0 / 0.3 = 3.33 comes out as 4px and 0.5 / 0.3 = 1.67 as 2px, so sizes
                // are rounded up.
                Assert.StartsWith("result: Defect: Lane: 2, Image: 1, Mod: 3, Offset: 1, Width: 4px, Height: 2px", command.Execute(null, "defect", "add 2 1 1.0 0.5 3 1"));
                // Five values instead of six give the usage text, and no defect is added.
                Assert.Contains("Usage: defect add", command.Execute(null, "defect", "add 2 4 1.0 0.5 3"));
                Assert.Single(AddDefectCommand.Defects.GetDefects());
                command.Execute(null, "defect", "clear");
                Assert.True(AddDefectCommand.Defects.IsEmpty);
            }
            finally
            {
                command.Dispose();
                // The list is static, so clearing it lets other tests start empty.
                AddDefectCommand.Defects.Clear();
            }
        }

        [Fact]
        public void SettingsLogWritesItsHeaderOnceAndOneQuotedLinePerChange()
        {
            string file = Path.GetTempFileName();
            // Only the name is kept, so CSVFile creates the file itself.
            File.Delete(file);
            try
            {
                using (var log = new CSVFile(file))
                {
                    log.Write(new Record { FileName = "HardwareSettings", PropertyName = "Speed", SelectedSettingsKey = "A:", StoreType = StoreIn.System, OldValue = "1", NewValue = "2", RepeatCount = 7 });
                }
                // Reopening an existing file must not write the header a second time.
                using (var log = new CSVFile(file))
                {
                    log.Write(new Record { FileName = "HardwareSettings", PropertyName = "Speed", StoreType = StoreIn.User, OldValue = "2", NewValue = "3" });
                }
                var lines = File.ReadAllLines(file);
                Assert.Single(lines, l => l.StartsWith("\"FileName\";\"PropertyName\";\"StoreType\""));
                // The selected key prefixes the property name, and the repeat count comes last.
                Assert.StartsWith("\"HardwareSettings\";\"A:Speed\";", lines.Single(l => l.Contains("\"1\";\"2\";\"7\"")));
                // Without a key the name stays plain, and the repeat count defaults to 0.
                Assert.StartsWith("\"HardwareSettings\";\"Speed\";", lines.Single(l => l.Contains("\"2\";\"3\";\"0\"")));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SettingsLogEndsItsHeaderBeforeTheStartComment()
        {
            string file = Path.GetTempFileName();
            File.Delete(file);
            try
            {
                // Creating and disposing alone writes the header line followed by the start
                // comment.
                new CSVFile(file).Dispose();
                var lines = File.ReadAllLines(file);
                Assert.EndsWith("\"Description\"", lines[0]);
                Assert.StartsWith("#Settings log started", lines[1]);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
