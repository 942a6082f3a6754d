using System.IO;
using System.Linq;
using TubeContracts.IO;
using Xunit;

namespace TubeScan.Tests
{
    public class TubeScanTests
    {
        [Fact]
        public void SettingsLogWritesItsHeaderOnceAndOneQuotedLinePerChange()
        {
            string file = Path.GetTempFileName();
            File.Delete(file);
            try
            {
                using (var log = new CSVFile(file))
                {
                    log.Write(new Record { FileName = "HardwareSettings", PropertyName = "Speed", SelectedSettingsKey = "A:", StoreType = StoreIn.System, OldValue = "1", NewValue = "2", RepeatCount = 7 });
                }
                using (var log = new CSVFile(file))
                {
                    log.Write(new Record { FileName = "HardwareSettings", PropertyName = "Speed", StoreType = StoreIn.User, OldValue = "2", NewValue = "3" });
                }
                var lines = File.ReadAllLines(file);
                Assert.Single(lines, l => l.StartsWith("\"FileName\";\"PropertyName\";\"StoreType\""));
                Assert.StartsWith("\"HardwareSettings\";\"A:Speed\";", lines.Single(l => l.Contains("\"1\";\"2\";\"7\"")));
                Assert.StartsWith("\"HardwareSettings\";\"Speed\";", lines.Single(l => l.Contains("\"2\";\"3\";\"0\"")));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
