using JalbeNix.QLink;
using Xunit;

namespace TubeScan.Tests
{
    public class QLinkTests
    {
        [Fact]
        public void RollInfoParserSplitsOrderArticleAndRoll()
        {
            // The default QLink input expression: the roll ID holds order and article.
            const string expression = @"(?<RollID>(?<OrderID>[\w]+)\.(?<ArticleID>[\w]+)-[\w]+)";
            var results = QLinkInputParser.Parse("4711.Cream50-03", expression, new[] { "OrderID", "ArticleID", "RollID" });
            Assert.Equal("4711", results["OrderID"]);
            Assert.Equal("Cream50", results["ArticleID"]);
            Assert.Equal("4711.Cream50-03", results["RollID"]);
            Assert.Empty(QLinkInputParser.Parse("no roll", expression, new[] { "OrderID", "ArticleID", "RollID" }));
        }
    }
}
