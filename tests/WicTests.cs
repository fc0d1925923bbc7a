using System;
using System.IO;
using System.Text;
using Xunit;

namespace AlsaVik.Tests
{
    public class WicTests
    {
        private const uint ComponentNotFound = 0x88982F50, BadHeader = 0x88982F61, OutOfMemory = 0x8007000E;

        private static string HeifKind(byte[] head)
        {
            return Private.OnFile(".heic", head, path => (string)Private.Call(typeof(Wic), "HeifKind", path));
        }

        private static byte[] Ftyp(params string[] brands)
        {
            // size, "ftyp", major brand, minor version, then the compatible brands.
            var box = new MemoryStream();
            box.Write(new byte[] { 0, 0, 0, (byte)(16 + 4 * (brands.Length - 1)) }, 0, 4);
            box.Write(Encoding.ASCII.GetBytes("ftyp" + brands[0] + "\0\0\0\0"), 0, 12);
            for (int i = 1; i < brands.Length; i++) box.Write(Encoding.ASCII.GetBytes(brands[i]), 0, 4);
            box.Write(new byte[16], 0, 16);
            return box.ToArray();
        }

        [Fact]
        public void HeifKindReadsTheBrandsOfTheFtypBox()
        {
            Assert.Equal("av1", HeifKind(Ftyp("mif1", "mif1", "avif")));
            Assert.Equal("hevc", HeifKind(Ftyp("heic", "mif1")));
            Assert.Null(HeifKind(new byte[32]));
            Assert.Null(HeifKind(new byte[] { 0, 0, 0, 12, (byte)'f', (byte)'t', (byte)'y', (byte)'p', 1, 2, 3, 4 }));
        }

        private static string Code(string rule, Exception e, string kind)
        {
            return ((HelperError)Private.Call(typeof(Wic), rule, e, kind)).Code;
        }

        [Fact]
        public void ErrorsPutMemoryBeforeDamagedDataBeforeMissingExtensions()
        {
            // Here the codec probes answer null ("could not tell").
            Assert.Equal("out-of-memory", Code("NoDecoder", new HrException(BadHeader, new HrException(OutOfMemory, null)), "hevc"));
            Assert.Equal("damaged", Code("NoDecoder", new HrException(ComponentNotFound, new EndOfStreamException()), "hevc"));
            Assert.Equal("damaged", Code("NoDecoder", new HrException(ComponentNotFound, new HrException(BadHeader, null)), "av1"));
            Assert.Equal("missing-heif", Code("NoDecoder", new HrException(ComponentNotFound, null), "hevc"));
            Assert.Equal("out-of-memory", Code("PixelFailure", new EndOfStreamException("", new OutOfMemoryException()), "av1"));
            Assert.Equal("damaged", Code("PixelFailure", new HrException(ComponentNotFound, new EndOfStreamException()), "av1"));
            Assert.Equal("missing-av1", Code("PixelFailure", new HrException(ComponentNotFound, null), "av1"));
        }

        [Fact]
        public void WicDecodeFailsWithoutWpfAndTheHelperGoesOn()
        {
            var replies = HelperProcess.Run("", "{\"cmd\":\"wic-decode\",\"path\":\"a.heic\",\"out\":\"a.png\",\"id\":1}", "{\"cmd\":\"version\"}");
            Assert.Equal("failed", replies[0]["code"]);
            Assert.Contains("PresentationCore", (string)replies[0]["error"]);
            Assert.Equal("1.0.0", replies[1]["version"]);
        }

        [Fact]
        public void CodecProbeAnswersEachCodecAndRejectsABadClsid()
        {
            var replies = HelperProcess.Run("", "{\"cmd\":\"codec-probe\"}", "{\"cmd\":\"codec-probe\",\"clsid\":\"not-a-guid\"}");
            Assert.Equal(true, replies[0]["ok"]);
            Assert.True(replies[0].ContainsKey("heif") && replies[0].ContainsKey("hevc") && replies[0].ContainsKey("av1"));
            Assert.Equal("invalid", replies[1]["code"]);
        }
    }
}
