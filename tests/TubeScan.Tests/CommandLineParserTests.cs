/*
 * Checks how Arguments splits slash-prefixed tokens into names and values: for names registered
 * with a value count, for regular-expression names, and for names never registered.
 */
using AuxiliaryFunctions.CommandLineParser;
using Xunit;

namespace TubeScan.Tests
{
    public class CommandLineParserTests
    {
        [Fact]
        public void RegisteredNameTakesItsCountOfValuesEvenWhenTheyStartWithASlash()
        {
            // The token /keyfile matches KeyFile despite the different case, and it takes its one
            // value /tmp/keys.xml even though that value begins with a slash.
            var arguments = new Arguments().AddArgument("KeyFile", 1).AddArgument("CreateKeys");
            arguments.EvaluateArguments(new[] { "/CreateKeys", "/keyfile", "/tmp/keys.xml", "/Other" });

            Assert.True(arguments["CreateKeys"].IsSet);
            Assert.Equal(new[] { "/tmp/keys.xml" }, arguments["KeyFile"].Values);
            // Looking up a name that never appeared in the arguments gives an argument that is not
            // set.
            Assert.False(arguments["ListLicenses"].IsSet);
        }

        [Fact]
        public void RegisteredNameWithoutItsValuesIsNotSet()
        {
            var arguments = new Arguments().AddArgument("KeyFile", 1);
            arguments.EvaluateArguments(new[] { "/KeyFile" });

            Assert.False(arguments["KeyFile"].IsSet);
        }

        [Fact]
        public void RegexNameSpansTokensAndGivesItsGroups()
        {
            // The pattern must match across the tokens from /AddLimitedLicense up to the date, and
            // its four groups become the values.
            const string limited = @"AddLimitedLicense\s+(\S+)\s+(\d\d)\.(\d\d)\.(\d\d\d\d)";
            var arguments = new Arguments().AddArgument(limited);
            arguments.EvaluateArguments(new[] { "/CreateLicense", "/AddLimitedLicense", "HDRZP", "31.12.2030", "/NoMIL:/data/ocr.csv" });

            Assert.Equal(new[] { "HDRZP", "31", "12", "2030" }, arguments[limited].Values);
            // This pattern was never registered, yet looking it up still yields its group from the
            // token that was already parsed.
            Assert.Equal("/data/ocr.csv", arguments["NoMIL:(.+)"].Values[0]);
        }

        [Fact]
        public void UnregisteredNameTakesTheFollowingValues()
        {
            var arguments = new Arguments();
            arguments.EvaluateArguments(new[] { "/usesim", "SC00000001", "/simser", "SN42", "/NoSplash" });

            Assert.Equal(new[] { "SN42" }, arguments["simser"].Values);
            Assert.True(arguments["nosplash"].IsSet);
            Assert.Equal("SC00000001", arguments[@"usesim *(\S+) *(\d*) *(\d*)"].Values[0]);
        }
    }
}
