using Xunit;

namespace AlsaVik.Tests
{
    public class OfficeTests
    {
        [Fact]
        public void OfficeAvailableAnswersEachApplication()
        {
            var reply = HelperProcess.Ask("{\"cmd\":\"office-available\"}");
            Assert.IsType<bool>(reply["word"]);
            Assert.IsType<bool>(reply["excel"]);
            Assert.IsType<bool>(reply["powerpoint"]);
        }

        [Fact]
        public void OfficeToPdfRejectsAnUnknownApplication()
        {
            var reply = HelperProcess.Ask("{\"cmd\":\"office-to-pdf\",\"app\":\"notepad\",\"path\":\"a.docx\",\"out\":\"a.pdf\"}");
            Assert.Equal("invalid", reply["code"]);
            Assert.Equal("Unknown Office application", reply["error"]);
        }

        private static bool Encrypted(string extension, byte[] head)
        {
            return Private.OnFile(extension, head, Office.IsEncryptedOoxml);
        }

        [Fact]
        public void OnlyAnOle2FileUnderAnOoxmlNameIsEncrypted()
        {
            byte[] ole2 = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0 };
            Assert.True(Encrypted(".docx", ole2));
            Assert.False(Encrypted(".docx", new byte[] { 0x50, 0x4B, 3, 4, 20, 0, 6, 0, 8 }));
            Assert.False(Encrypted(".doc", ole2));
            Assert.False(Encrypted(".docx", new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }));
        }
    }
}
