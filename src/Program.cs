/*
 * Runs a line-oriented JSON request loop: each non-blank stdin line is parsed as a JSON object,
 * routed by its "cmd" string to a handler, and answered with exactly one JSON line on stdout.
 * Every reply is a dictionary with "ok" true or false. When the request carries an "id", the reply
 * echoes it. HelperError keeps its own code, malformed JSON becomes "invalid", and any other
 * exception becomes "failed". The public static helpers for building replies, reading request
 * fields and validating paths are shared.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlsaVik {
    // Any protocol-level failure: malformed request, missing file.
    internal class HelperError : Exception {
        /// <summary>
        /// Machine-readable code such as "invalid" or "not-found", copied into the reply's "code"
        /// field by Fail.
        /// </summary>
        public readonly string Code;
        public HelperError(string message, string code) : base(message) { Code = code; }
    }

    internal static class Program {
        public const string Version = "1.0.0";
        /// <summary>
        /// RecursionLimit 32 bounds how deeply nested a request may be, while the raised
        /// MaxJsonLength lets large payloads serialize.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 32 };
        /// <summary>
        /// Held around every write in Emit so that two replies cannot interleave within a line.
        /// </summary>
        private static readonly object OutLock = new object();
        private static TextWriter Out;

        [STAThread]
        private static int Main(string[] args) {
            // UTF-8 without BOM on both pipes, regardless of the system code page.
            Out = new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false));
            // The version flag answers once and exits without reading stdin.
            if (args.Length > 0 && (args[0] == "--version" || args[0] == "-v")) {
                Emit(new Dictionary<string, object> { { "ok", true }, { "version", Version } });
                return 0;
            }
            var stdin = new StreamReader(Console.OpenStandardInput(), new System.Text.UTF8Encoding(false));
            string line;
            // The loop ends only when stdin is closed and ReadLine returns null.
            while ((line = stdin.ReadLine()) != null) {
                if (line.Trim().Length == 0) continue;
                object id = null;
                Dictionary<string, object> resp;
                try {
                    // Lines longer than 1,048,576 characters are rejected before any parsing work.
                    if (line.Length > 1048576) throw new HelperError("Request too large", "invalid");
                    var req = Json.Deserialize<Dictionary<string, object>>(line);
                    // A literal JSON null deserializes to null and is rejected here.
                    if (req == null) throw new HelperError("Invalid request", "invalid");
                    // The id is captured before Dispatch, so a failing command's reply still
                    // carries it. If parsing fails, id stays null and the reply has none.
                    if (req.ContainsKey("id")) id = req["id"];
                    resp = Dispatch(req);
                } catch (HelperError he) {
                    resp = Fail(he.Message, he.Code);
                } catch (ArgumentException) {
                    // Json.Deserialize throws ArgumentException on malformed input;
                    // any such request is invalid.
                    resp = Fail("Invalid request", "invalid");
                } catch (Exception e) {
                    resp = Fail(Describe(e), "failed");
                }
                // Set last, so it replaces any "id" key a handler put in its own result.
                if (id != null) resp["id"] = id;
                Emit(resp);
            }
            return 0;
        }

        private static Dictionary<string, object> Dispatch(Dictionary<string, object> req) {
            // A missing or non-string "cmd" gives null, which falls through to the default case.
            string cmd = Str(req, "cmd");
            switch (cmd) {
                case "version":
                    return Ok(new Dictionary<string, object> { { "version", Version } });
                case "list-certs":
                    return Certs.List();
                case "sign-hash":
                    return Certs.SignHash(req);
                case "wic-decode":
                    return Wic.Decode(req);
                case "codec-probe":
                    return CodecProbe.Probe(req);
                case "office-available":
                    return Office.Available();
                case "office-to-pdf":
                    return Office.ToPdf(req);
                default:
                    throw new HelperError("Unknown command", "invalid");
            }
        }

        public static void Emit(Dictionary<string, object> obj) {
            string text = AsciiOnly(Json.Serialize(obj));
            lock (OutLock) {
                Out.Write(text);
                Out.Write('\n');
                Out.Flush();
            }
        }

        // Escaping non-ASCII to \uXXXX keeps the reply lossless under whatever encoding the pipe uses.
        private static string AsciiOnly(string s) {
            var sb = new System.Text.StringBuilder(s.Length + 16);
            foreach (char c in s)
                if (c < 0x80) sb.Append(c);
                else sb.Append("\\u").Append(((int)c).ToString("x4"));
            return sb.ToString();
        }

        /// <summary>
        /// Marks and returns the same dictionary the handler built rather than a copy.
        /// </summary>
        public static Dictionary<string, object> Ok(Dictionary<string, object> d) { d["ok"] = true; return d; }
        public static Dictionary<string, object> Fail(string error, string code) {
            return new Dictionary<string, object> { { "ok", false }, { "error", error }, { "code", code } };
        }

        public static string Str(Dictionary<string, object> d, string key) {
            // A value that is present but not a string, such as a number, yields null rather than
            // its text.
            object o; return d.TryGetValue(key, out o) && o != null ? o as string : null;
        }
        public static bool Bool(Dictionary<string, object> d, string key) {
            // Only a JSON true counts. The string "true" or the number 1 gives false.
            object o; return d.TryGetValue(key, out o) && o is bool && (bool)o;
        }
        /// <summary>
        /// Fractions truncate toward zero, so 3.9 gives 3. A decimal beyond the long range throws
        /// OverflowException, which is caught, and def is returned.
        /// </summary>
        public static long Num(Dictionary<string, object> d, string key, long def) {
            object o;
            if (!d.TryGetValue(key, out o) || o == null) return def;
            try {
                if (o is int) return (int)o;
                if (o is long) return (long)o;
                if (o is decimal) return (long)(decimal)o;
                if (o is double) return (long)(double)o;
            } catch { }
            return def;
        }

        /// <summary>
        /// Accepts only absolute paths already in canonical form. "C:/a/b.txt" passes and returns
        /// "C:\a\b.txt". "C:a.txt" is rejected because it is rooted but drive-relative, and
        /// "C:\a\..\b" is rejected because it resolves to "C:\b", which differs from the input.
        /// </summary>
        public static string CheckPath(string p, bool mustExist) {
            if (string.IsNullOrEmpty(p) || p.Length > 4000 || p.IndexOf('\0') >= 0)
                throw new HelperError("Invalid path", "invalid");
            // No extended-length or device forms, written with backslashes or forward slashes.
            string backslashed = p.Replace('/', '\\');
            if (backslashed.StartsWith(@"\\?\") || backslashed.StartsWith(@"\\.\")) throw new HelperError("Invalid path", "invalid");
            if (!Path.IsPathRooted(p)) throw new HelperError("Invalid path", "invalid");
            string full = Path.GetFullPath(p);
            // Trailing backslashes are trimmed on both sides so "C:\dir\" still matches its full
            // form.
            string trimmed = full.TrimEnd('\\');
            // Reject relative-style inputs that only became absolute through GetFullPath.
            if (!string.Equals(trimmed, backslashed.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new HelperError("Invalid path", "invalid");
            // File.Exists is false for directories, so a directory path reports not-found.
            if (mustExist && !File.Exists(full)) throw new HelperError("File not found", "not-found");
            return full;
        }

        public static string Describe(Exception e) {
            var ex = e;
            while (ex is System.Reflection.TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            string m = ex.Message ?? ex.GetType().Name;
            // Newlines are flattened and the length is capped so the message cannot break the
            // one-line reply framing.
            m = m.Replace("\r", " ").Replace("\n", " ").Trim();
            if (m.Length > 400) m = m.Substring(0, 400);
            return m;
        }
    }
}
