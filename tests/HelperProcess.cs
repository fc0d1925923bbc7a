using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

namespace AlsaVik.Tests
{
    // Runs the built helper as AlsaVik does: lines in on stdin, one JSON reply a line on stdout.
    internal static class HelperProcess
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static List<Dictionary<string, object>> Run(string args, params string[] lines)
        {
            var start = new ProcessStartInfo(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "AlsaVik.Helper.exe"), args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            var replies = new List<Dictionary<string, object>>();
            using (var p = Process.Start(start))
            {
                foreach (string line in lines) p.StandardInput.Write(line + "\n");
                p.StandardInput.Close();
                string reply;
                while ((reply = p.StandardOutput.ReadLine()) != null)
                    replies.Add(Json.Deserialize<Dictionary<string, object>>(reply));
                p.WaitForExit();
            }
            return replies;
        }

        public static Dictionary<string, object> Ask(string request)
        {
            return Run("", request)[0];
        }
    }
}
