using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace AlsaVik.Tests
{
    // Runs the built helper as AlsaVik does: lines in on stdin, one JSON reply a line on stdout.
    internal static class HelperProcess
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // Every process the tests start keeps Mono's certificate stores here, not in the user's own.
        public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "alsavik-tests-" + Guid.NewGuid().ToString("N"));

        static HelperProcess()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        }

        public static List<Dictionary<string, object>> Run(string args, params string[] lines)
        {
            var replies = new List<Dictionary<string, object>>();
            foreach (string reply in Exec(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlsaVik.Helper.exe"), args, null, lines)
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                replies.Add(Json.Deserialize<Dictionary<string, object>>(reply));
            return replies;
        }

        public static Dictionary<string, object> Ask(string request)
        {
            return Run("", request)[0];
        }

        // Starts a program, writes the lines to its stdin and returns its stdout once it has exited
        // with code 0.
        public static string Exec(string file, string args, string dir, params string[] lines)
        {
            var start = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = dir ?? "",
            };
            using (var p = Process.Start(start))
            {
                foreach (string line in lines) p.StandardInput.Write(line + "\n");
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " " + args + " exited with " + p.ExitCode);
                return output;
            }
        }
    }
}
