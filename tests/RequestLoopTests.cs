using Xunit;

namespace AlsaVik.Tests
{
    public class RequestLoopTests
    {
        [Fact]
        public void VersionFlagRepliesOnceWithoutReadingStdin()
        {
            var replies = HelperProcess.Run("--version", "{\"cmd\":\"version\",\"id\":1}");
            Assert.Single(replies);
            Assert.Equal(true, replies[0]["ok"]);
            Assert.Equal("1.0.0", replies[0]["version"]);
            Assert.False(replies[0].ContainsKey("id"));
        }

        [Fact]
        public void EachNonBlankLineGetsOneReplyInOrder()
        {
            var replies = HelperProcess.Run("",
                "{\"cmd\":\"version\",\"id\":7}",
                "   ",
                "not json",
                "{\"cmd\":\"version\",\"pad\":\"" + new string('x', 1048576) + "\",\"id\":8}",
                "{\"cmd\":\"no-such\",\"id\":\"a\"}");
            Assert.Equal(4, replies.Count);

            Assert.Equal(true, replies[0]["ok"]);
            Assert.Equal("1.0.0", replies[0]["version"]);
            Assert.Equal(7, replies[0]["id"]);

            Assert.Equal("invalid", replies[1]["code"]);
            Assert.False(replies[1].ContainsKey("id"));

            Assert.Equal("Request too large", replies[2]["error"]);
            Assert.Equal("invalid", replies[2]["code"]);

            Assert.Equal("invalid", replies[3]["code"]);
            Assert.Equal("a", replies[3]["id"]);
        }
    }
}
