/*
 * Turns a HEIC, HEIF or AVIF still into a PNG by way of WPF's imaging classes, and reports its
 * size, orientation, frame count and container name. Decode sniffs the ftyp brand, opens the file
 * with BitmapDecoder, checks the pixel budget, applies the orientation tag, converts to Bgra32 and
 * writes the PNG through a temporary ".part" file. When decoding fails, NoDecoder or PixelFailure
 * sorts the exception into memory, damaged-data or missing-codec cases, asking CodecProbe whether
 * the WIC HEIF component or a Media Foundation HEVC/AV1 decoder is registered. CodecProbe's
 * answers are three-valued: true, false, or null when the probe itself could not tell. Probe
 * exposes those answers directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlsaVik
{
    // Decodes HEIC/HEIF (iPhone photos) and AVIF through the Windows Imaging Component directly.
    //
    // Every failure leaves here already phrased as something the user can act on.
    internal static class Wic
    {
        /// <summary>
        /// IsCodecMissingHr treats all three of these codes as meaning a decoder is absent, rather
        /// than that the file is bad.
        /// </summary>
        const uint WINCODEC_ERR_COMPONENTNOTFOUND      = 0x88982F50;
        const uint WINCODEC_ERR_UNSUPPORTEDPIXELFORMAT = 0x88982F80;

        const uint MF_E_TOPO_CODEC_NOT_FOUND = 0xC00D5212;

        // Only exhaustion is put down as a machine problem. Everything else is a property of the
        // file or of the build, and guessing "your machine" for those is the exact failure.
        static bool IsMemoryProblem(Exception e)
        {
            // Walks the whole InnerException chain, so an out-of-memory error wrapped by WPF or
            // COM interop is still found.
            for (Exception x = e; x != null; x = x.InnerException)
            {
                if (x is OutOfMemoryException || x is InsufficientMemoryException) return true;
                if (x.HResult == unchecked((int)0x8007000E)) return true; // E_OUTOFMEMORY
            }
            return false;
        }

        /// <summary>
        /// Also walks the inner chain. A match on an end-of-stream exception or any listed code
        /// makes NoDecoder and PixelFailure report the file as damaged, and they check this only
        /// after the memory test.
        /// </summary>
        static bool IsDataProblem(Exception e)
        {
            for (Exception x = e; x != null; x = x.InnerException)
            {
                if (x is EndOfStreamException) return true;
                uint h = (uint)x.HResult;
                if (h == 0x88982F60
                 || h == 0x88982F61
                 || h == 0x88982F62
                 || h == 0x88982F63
                 || h == 0x88982F70
                 || h == 0x88982F72
                 || h == 0x88982F8B)
                    return true;
                if (h == 0x80070026 || h == 0x8007001E) return true; // ERROR_HANDLE_EOF / ERROR_READ_FAULT
            }
            return false;
        }

        static bool IsCodecMissingHr(Exception e)
        {
            for (Exception x = e; x != null; x = x.InnerException)
            {
                uint h = (uint)x.HResult;
                if (h == WINCODEC_ERR_COMPONENTNOTFOUND
                 || h == WINCODEC_ERR_UNSUPPORTEDPIXELFORMAT
                 || h == MF_E_TOPO_CODEC_NOT_FOUND)
                    return true;
                // Some decoding surfaces do throw this plainly instead of translating it.
                if (x is NotSupportedException && x.InnerException == null) return true;
            }
            return false;
        }

        // The brand a still image claims to be, read off the file's own ftyp box. An "avif"/"avis"
        // brand means AV1; the HEIF brands mean HEVC; anything else is not a HEIF family file.
        static string HeifKind(string path)
        {
            // Only the first 64 bytes are read. Brands past that point in a longer ftyp box are
            // never seen.
            byte[] head = new byte[64];
            int read;
            using (FileStream fs = File.OpenRead(path))
            {
                read = fs.Read(head, 0, head.Length);
            }
            // The ISO base media layout puts the box size in bytes 0-3 and the "ftyp" type in
            // bytes 4-7. Anything shorter than 16 bytes or of another type returns null, which
            // NoDecoder and PixelFailure treat as a non-HEIF file.
            if (read < 16 || head[4] != (byte)'f' || head[5] != (byte)'t' || head[6] != (byte)'y' || head[7] != (byte)'p')
                return null;

            // The big-endian box size caps how many compatible brands are scanned. end is the
            // smallest of that size, the bytes read, and 64.
            int boxSize = head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3];
            int end = Math.Min(Math.Min(boxSize, read), 64);

            List<string> brands = new List<string>();
            // Bytes 8-11 hold the major brand. Bytes 12-15 hold the minor version and are skipped,
            // and compatible brands follow from 16 in 4-byte steps.
            brands.Add(Encoding.ASCII.GetString(head, 8, 4));
            for (int i = 16; i + 4 <= end; i += 4)
                brands.Add(Encoding.ASCII.GetString(head, i, 4));

            // AV1 brands are checked across the whole list first. A file whose major brand is
            // "mif1" but which also lists "avif" is therefore classed "av1", not "hevc".
            foreach (string brand in brands)
            {
                if (brand == "avif" || brand == "avis")
                    return "av1";
            }
            foreach (string brand in brands)
            {
                if (brand == "heic" || brand == "heix" || brand == "hevc" || brand == "hevx"
                 || brand == "heim" || brand == "heis" || brand == "mif1" || brand == "msf1")
                    return "hevc";
            }
            return null;
        }

        public static Dictionary<string, object> Decode(Dictionary<string, object> req)
        {
            string path = Program.CheckPath(Program.Str(req, "path"), true);
            string outPath = Program.CheckPath(Program.Str(req, "out"), false);
            // The default budget is 250,000,000 pixels, and the request may override it.
            long maxPixels = Program.Num(req, "maxPixels", 250000000L);
            // The kind is read before decoding so that failures can be explained per codec. It may
            // be null.
            string kind = HeifKind(path);

            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BitmapDecoder decoder;
                try
                {
                    // OnLoad decodes into memory now, so frames stay usable after the input stream
                    // is disposed. IgnoreColorProfile skips the embedded ICC profile.
                    decoder = BitmapDecoder.Create(input,
                        BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                        BitmapCacheOption.OnLoad);
                }
                catch (Exception e)
                {
                    throw NoDecoder(e, kind);
                }
                if (decoder.Frames.Count == 0)
                    throw Damaged();

                int width, height;
                int orientation = 1;
                try
                {
                    BitmapFrame frame = decoder.Frames[0];
                    width = frame.PixelWidth;
                    height = frame.PixelHeight;
                    // The product is taken as long so large sizes cannot overflow int. For
                    // example, 20000 x 15000 gives 300,000,000, which is over the default and
                    // throws "too-large".
                    if ((long)width * height > maxPixels)
                        throw new HelperError("The image is too large (" + width + " x " + height + ")", "too-large");

                    orientation = OrientationOf(frame);
                    BitmapSource oriented = Orient(frame, orientation);
                    FormatConvertedBitmap converted = new FormatConvertedBitmap(oriented, PixelFormats.Bgra32, null, 0d);
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(converted));

                    // The PNG is written beside the target and then moved into place. A failed
                    // encode leaves the .part file instead of a half-written output.
                    string partPath = outPath + ".part";
                    using (FileStream output = File.Create(partPath))
                    {
                        encoder.Save(output);
                    }
                    if (File.Exists(outPath))
                        File.Delete(outPath);
                    File.Move(partPath, outPath);

                    // The size is re-read after orientation, so for tags 5-8 the reported width
                    // and height are the swapped, upright ones.
                    width = converted.PixelWidth;
                    height = converted.PixelHeight;
                }
                catch (HelperError)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw PixelFailure(e, kind);
                }

                return Program.Ok(new Dictionary<string, object>
                {
                    { "width", width },
                    { "height", height },
                    { "orientation", orientation },
                    { "frames", decoder.Frames.Count },
                    { "container", decoder.CodecInfo != null ? decoder.CodecInfo.FriendlyName : "" },
                });
            }
        }

        static HelperError Damaged()
        {
            return new HelperError("This image file is damaged or incomplete, so Windows could not decode it. Copy it to the PC again, then open the new copy.", "damaged");
        }

        static HelperError OutOfMemory()
        {
            return new HelperError("Not enough memory to decode this image. Close other programs and try again.", "out-of-memory");
        }

        static HelperError MissingHeif()
        {
            return new HelperError("Opening HEIC photos needs the free \"HEIF Image Extensions\" from the Microsoft Store.", "missing-heif");
        }

        static HelperError MissingHevc()
        {
            return new HelperError("This HEIC photo needs the \"HEVC Video Extensions\" from the Microsoft Store.", "missing-hevc");
        }

        static HelperError MissingAv1()
        {
            return new HelperError("This AVIF image needs the \"AV1 Video Extension\" from the Microsoft Store.", "missing-av1");
        }

        /// <summary>
        /// Classifies failures from BitmapDecoder.Create in this order: memory, damaged data, then
        /// codec availability by kind. A codec-missing code plus no confirmed HEIF component asks
        /// for the HEIF extension first, then the HEVC one. When the needed decoder is confirmed
        /// present, the file is blamed instead.
        /// </summary>
        static HelperError NoDecoder(Exception e, string kind)
        {
            if (IsMemoryProblem(e)) return OutOfMemory();
            if (IsDataProblem(e)) return Damaged();

            bool codecMissing = IsCodecMissingHr(e);
            if (kind == "hevc")
            {
                bool? heif = CodecProbe.HeifDecoder();
                if (codecMissing && heif != true)
                    return MissingHeif();
                if (codecMissing && CodecProbe.VideoDecoder(CodecProbe.MFVideoFormat_HEVC) != true)
                    return MissingHevc();
                // With the HEIF component present and no missing-codec code, the failure is put
                // down to the file. If the probe returned null, control falls through to the
                // generic messages below.
                if (heif == true)
                    return Damaged();
            }
            else if (kind == "av1")
            {
                bool? av1 = CodecProbe.VideoDecoder(CodecProbe.MFVideoFormat_AV1);
                if (codecMissing && av1 != true)
                    return MissingAv1();
                if (av1 == true)
                    return Damaged();
            }

            if (codecMissing)
                return new HelperError("Windows has no decoder for this image format.", "unsupported");
            return new HelperError("Windows could not read this image: " + Program.Describe(e), "failed");
        }

        /// <summary>
        /// Handles failures after the container opened, during orientation, conversion or encoding.
        /// For HEVC and AV1, a decoder reported absent, or an unknown probe result with a
        /// codec-missing code, gives the extension message. Every other case for those kinds is
        /// called damaged, even when the decoder is present.
        /// </summary>
        static HelperError PixelFailure(Exception e, string kind)
        {
            if (IsMemoryProblem(e)) return OutOfMemory();
            if (IsDataProblem(e)) return Damaged();

            if (kind == "hevc" || kind == "av1")
            {
                bool? video = CodecProbe.VideoDecoder(kind == "hevc" ? CodecProbe.MFVideoFormat_HEVC : CodecProbe.MFVideoFormat_AV1);
                if (video == false || (video == null && IsCodecMissingHr(e)))
                    return kind == "hevc" ? MissingHevc() : MissingAv1();
                return Damaged();
            }
            return new HelperError("Windows could not decode this image: " + Program.Describe(e), "failed");
        }

        /// <summary>
        /// Returns the orientation tag 1-8. A missing tag, an out-of-range value, or any metadata
        /// read error yields 1, which Orient leaves untouched.
        /// </summary>
        static int OrientationOf(BitmapFrame frame)
        {
            try
            {
                BitmapMetadata metadata = frame.Metadata as BitmapMetadata;
                if (metadata == null) return 1;
                object value = metadata.GetQuery("System.Photo.Orientation");
                if (value == null) return 1;
                int orientation = Convert.ToInt32(value);
                return orientation >= 1 && orientation <= 8 ? orientation : 1;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Tags 2 and 4 mirror, 3 turns 180 degrees, and 6 and 8 turn 90 and 270. Tags 5 and 7
        /// mirror horizontally and then rotate.
        /// </summary>
        static BitmapSource Orient(BitmapSource source, int orientation)
        {
            if (orientation <= 1) return source;

            Transform transform;
            switch (orientation)
            {
                case 2:
                    transform = new ScaleTransform(-1d, 1d);
                    break;
                case 3:
                    transform = new RotateTransform(180d);
                    break;
                case 4:
                    transform = new ScaleTransform(1d, -1d);
                    break;
                case 5:
                    transform = new TransformGroup { Children = { new ScaleTransform(-1d, 1d), new RotateTransform(270d) } };
                    break;
                case 6:
                    transform = new RotateTransform(90d);
                    break;
                case 7:
                    transform = new TransformGroup { Children = { new ScaleTransform(-1d, 1d), new RotateTransform(90d) } };
                    break;
                case 8:
                    transform = new RotateTransform(270d);
                    break;
                default:
                    return source;
            }
            TransformedBitmap result = new TransformedBitmap(source, transform);
            // Freezing makes the transformed bitmap immutable before it is passed to
            // FormatConvertedBitmap.
            result.Freeze();
            return result;
        }
    }

    /// <summary>
    /// Answers whether decoding components are installed, without decoding anything. Each method
    /// returns null rather than throwing when it cannot determine the answer.
    /// </summary>
    internal static class CodecProbe
    {
        const int WINCODEC_ERR_COMPONENTNOTFOUND = unchecked((int)0x88982F50);
        const uint MF_VERSION = 0x00020070;
        const uint MFSTARTUP_LITE = 1;
        const uint MFT_ENUM_FLAG_ALL = 0x3F;

        static readonly Guid CLSID_WICImagingFactory = new Guid("cacaf262-9370-4615-a13b-9f5539da4c0a");
        public static readonly Guid CLSID_WICHeifDecoder = new Guid("e9a4a80a-44fe-4de4-8971-7150b10a5199");
        static readonly Guid MFT_CATEGORY_VIDEO_DECODER = new Guid("d6c02d4b-6833-45b4-971a-05a4b04bab91");
        static readonly Guid MFMediaType_Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
        public static readonly Guid MFVideoFormat_HEVC = new Guid("43564548-0000-0010-8000-00aa00389b71");
        public static readonly Guid MFVideoFormat_AV1 = new Guid("31305641-0000-0010-8000-00aa00389b71");

        struct MFT_REGISTER_TYPE_INFO
        {
            public Guid guidMajorType;
            public Guid guidSubtype;
        }

        [DllImport("mfplat.dll", EntryPoint = "MFStartup", ExactSpelling = true)]
        static extern int MFStartup(uint version, uint flags);

        [DllImport("mfplat.dll", EntryPoint = "MFShutdown", ExactSpelling = true)]
        static extern int MFShutdown();

        [DllImport("mfplat.dll", EntryPoint = "MFTEnumEx", ExactSpelling = true)]
        static extern int MFTEnumEx(Guid guidCategory, uint flags, ref MFT_REGISTER_TYPE_INFO inputType,
            IntPtr outputType, out IntPtr activates, out uint count);

        public static bool? HeifDecoder()
        {
            return WicComponent(CLSID_WICHeifDecoder);
        }

        /// <summary>
        /// Creates a WIC imaging factory and asks it for component info on the given CLSID. Success
        /// means present, WINCODEC_ERR_COMPONENTNOTFOUND means absent, and any other code or
        /// exception means unknown.
        /// </summary>
        public static bool? WicComponent(Guid clsid)
        {
            object factory = null;
            try
            {
                Type factoryType = Type.GetTypeFromCLSID(CLSID_WICImagingFactory, false);
                // Mono hands back a type for any CLSID, and a failed COM activation there aborts
                // the whole process instead of throwing, so under Mono the probe cannot tell.
                if (factoryType == null || Type.GetType("Mono.Runtime") != null) return null;

                factory = Activator.CreateInstance(factoryType);
                IWICImagingFactory lookup = (IWICImagingFactory)factory;
                Guid id = clsid;
                IntPtr info;
                int hr = lookup.CreateComponentInfo(ref id, out info);
                // The returned info interface is only used as evidence of registration, so it is
                // released at once.
                if (info != IntPtr.Zero)
                    Marshal.Release(info);

                if (hr >= 0) return true;
                if (hr == WINCODEC_ERR_COMPONENTNOTFOUND) return false;
                return null;
            }
            catch
            {
                return null;
            }
            finally
            {
                // The factory RCW is released explicitly in finally so each probe does not keep a
                // COM factory alive. Errors from the release are swallowed.
                if (factory != null)
                {
                    try { Marshal.ReleaseComObject(factory); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Enumerates Media Foundation video decoders that accept the given subtype, across every
        /// enumeration flag. A nonzero count means true and a failed HRESULT means null.
        /// </summary>
        public static bool? VideoDecoder(Guid subtype)
        {
            bool started = false;
            try
            {
                // Enumeration is attempted even if startup fails. started only controls whether
                // MFShutdown is called, so shutdown calls stay paired with successful startups.
                started = MFStartup(MF_VERSION, MFSTARTUP_LITE) >= 0;
                MFT_REGISTER_TYPE_INFO input = new MFT_REGISTER_TYPE_INFO
                {
                    guidMajorType = MFMediaType_Video,
                    guidSubtype = subtype,
                };
                IntPtr activates;
                uint count;
                int hr = MFTEnumEx(MFT_CATEGORY_VIDEO_DECODER, MFT_ENUM_FLAG_ALL, ref input, IntPtr.Zero, out activates, out count);
                if (activates != IntPtr.Zero)
                {
                    // Each returned activation object is released and the array freed, because
                    // only the count is used.
                    for (int i = 0; i < count; i++)
                    {
                        IntPtr activate = Marshal.ReadIntPtr(activates, i * IntPtr.Size);
                        if (activate != IntPtr.Zero)
                            Marshal.Release(activate);
                    }
                    Marshal.FreeCoTaskMem(activates);
                }
                if (hr < 0) return null;
                return count != 0;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (started)
                {
                    try { MFShutdown(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Boxes a tri-state result for the response dictionary, with "unknown" carried as null
        /// rather than false.
        /// </summary>
        static object Tri(bool? value)
        {
            if (!value.HasValue) return null;
            return value.Value;
        }

        /// <summary>
        /// Runs all three standard probes on every call. The optional "clsid" field adds a fourth
        /// probe for any WIC component.
        /// </summary>
        public static Dictionary<string, object> Probe(Dictionary<string, object> req)
        {
            Dictionary<string, object> result = new Dictionary<string, object>
            {
                { "heif", Tri(HeifDecoder()) },
                { "hevc", Tri(VideoDecoder(MFVideoFormat_HEVC)) },
                { "av1", Tri(VideoDecoder(MFVideoFormat_AV1)) },
            };
            string clsid = Program.Str(req, "clsid");
            if (clsid != null)
            {
                Guid id;
                // Strings over 64 characters or not parseable as a GUID are rejected with an
                // "invalid" HelperError before any COM call.
                if (clsid.Length > 64 || !Guid.TryParse(clsid, out id))
                    throw new HelperError("Invalid CLSID", "invalid");
                result["component"] = Tri(WicComponent(id));
            }
            return Program.Ok(result);
        }
    }
}
