/*
 * Converts Word, Excel and PowerPoint files to PDF by driving the installed Office application
 * through COM late binding, and reports which of the three applications can be created. ToPdf
 * checks the request, starts a watchdog timer, creates the application object and works out which
 * new processes belong to this call. It then hands off to a routine for that application, which
 * opens the file read-only, exports it and closes it. An instance started here is quit and then
 * killed after a short grace period; on an instance that was already running, the settings that
 * were changed are put back instead. Failures surface as HelperError with codes such as "invalid",
 * "office-missing", "password", "timeout" or "failed".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace AlsaVik
{
    internal static class Office
    {
        /// <summary>
        /// Keys are the only accepted "app" values, and Images uses the same keys, so both lookups
        /// in ToPdf succeed once the app name passes the ProgIds check.
        /// </summary>
        private static readonly Dictionary<string, string> ProgIds = new Dictionary<string, string>()
        {
            { "word", "Word.Application" }, { "excel", "Excel.Application" }, { "powerpoint", "PowerPoint.Application" }
        };
        /// <summary>
        /// Image names are given without an extension: Process.GetProcessesByName takes them as
        /// they are, and the WMI query in AutomationOnly appends ".EXE".
        /// </summary>
        private static readonly Dictionary<string, string> Images = new Dictionary<string, string>()
        {
            { "word", "WINWORD" }, { "excel", "EXCEL" }, { "powerpoint", "POWERPNT" }
        };

        /// <summary>
        /// ToPdf compares the chosen message against this constant by value to decide between the
        /// "password" and "failed" codes.
        /// </summary>
        private const string PasswordMessage =
            "This file is password-protected. Open it in Office, remove the password and try again.";

        // Dummy password passed when opening, so a protected file fails instead of prompting.
        private const string NoPassword = "MxNoPw-7f3a9c";

        /// <summary>
        /// Only checks whether each ProgID resolves to a registered COM type, without starting
        /// anything; a lookup that throws is reported as false.
        /// </summary>
        public static Dictionary<string, object> Available()
        {
            var available = new Dictionary<string, object>();
            foreach (var kv in ProgIds)
            {
                bool hasProg = false;
                try
                {
                    hasProg = Type.GetTypeFromProgID(kv.Value, false) != null;
                }
                catch
                {
                }
                available[kv.Key] = hasProg;
            }
            return Program.Ok(available);
        }

        /// <summary>
        /// Narrows the set of new process IDs to those whose command line contains "-Embedding". If
        /// none match, or the WMI query fails, the input set is returned unchanged so no process is
        /// dropped. Example: new IDs {100, 200} where only 200 has the switch gives {200}; if
        /// neither has it, the result is {100, 200}.
        /// </summary>
        private static HashSet<int> AutomationOnly(HashSet<int> pids, string image)
        {
            if (pids.Count == 0)
            {
                return pids;
            }
            var embedding = new HashSet<int>();
            try
            {
                // The query matches on image name only; membership in pids is checked per row
                // below.
                using (var s = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = '" + image + ".EXE'"))
                using (var results = s.Get())
                {
                    foreach (ManagementObject p in results)
                    {
                        // Each ManagementObject is disposed as soon as its two properties have
                        // been read.
                        using (p)
                        {
                            int pid = Convert.ToInt32(p["ProcessId"]);
                            string cmd = p["CommandLine"] as string;
                            if (pids.Contains(pid) && cmd != null
                                && cmd.IndexOf("-Embedding", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                embedding.Add(pid);
                            }
                        }
                    }
                }
            }
            catch
            {
                return pids;
            }
            return embedding.Count > 0 ? embedding : pids;
        }

        /// <summary>
        /// Takes a snapshot of the running process IDs for an image; Process objects are disposed
        /// at once and only their IDs are kept.
        /// </summary>
        private static HashSet<int> Pids(string image)
        {
            var set = new HashSet<int>();
            foreach (var p in Process.GetProcessesByName(image))
            {
                set.Add(p.Id);
                p.Dispose();
            }
            return set;
        }

        public static Dictionary<string, object> ToPdf(Dictionary<string, object> req)
        {
            var app = Program.Str(req, "app");
            if (app == null || !ProgIds.ContainsKey(app))
            {
                throw new HelperError("Unknown Office application", "invalid");
            }
            var inPath = Program.CheckPath(Program.Str(req, "path"), true);
            var outPath = Program.CheckPath(Program.Str(req, "out"), false);
            // Values outside 1000..600000 ms are reset to the default rather than clamped, so both
            // 500 and 700000 become 120000.
            long timeoutMs = Program.Num(req, "timeoutMs", 120000);
            if (timeoutMs < 1000 || timeoutMs > 600000)
            {
                timeoutMs = 120000;
            }
            bool fitWide = Program.Bool(req, "fitToPageWide");

            Type hostType = Type.GetTypeFromProgID(ProgIds[app], false);
            if (hostType == null)
            {
                throw new HelperError("Microsoft Office (" + app + ") is not installed.", "office-missing");
            }

            // Snapshot taken before CreateInstance; any ID present afterwards but not here counts
            // as started by this call.
            var existingPids = Pids(Images[app]);
            var started = new HashSet<int>();
            object lockObj = new object();
            bool finished = false;
            // One-shot watchdog. The lock and the finished flag let only one of the timer or the
            // finally block act. If the timer wins, it kills the started processes, emits a
            // timeout failure and ends the whole process with exit code 3. The lambda captures the
            // started variable, so it sees the set as reassigned after AutomationOnly.
            Timer watchdog = new Timer(_ =>
            {
                lock (lockObj)
                {
                    if (finished)
                    {
                        return;
                    }
                    finished = true;
                }
                KillPids(started);
                Program.Emit(Program.Fail("Microsoft Office did not finish in time.", "timeout"));
                Environment.Exit(3);
            }, null, (int)timeoutMs, Timeout.Infinite);

            object host = null;
            // True only when at least one new process was found, meaning this call launched
            // Office; false means an existing instance served the request, and that instance is
            // neither quit nor killed.
            bool ours = false;
            try
            {
                try
                {
                    host = Activator.CreateInstance(hostType);
                }
                catch (Exception e)
                {
                    throw new HelperError("Microsoft Office could not be started: " + Program.Describe(e), "office-missing");
                }
                foreach (var pid in Pids(Images[app]))
                {
                    if (!existingPids.Contains(pid))
                    {
                        started.Add(pid);
                    }
                }
                started = AutomationOnly(started, Images[app]);
                ours = started.Count > 0;
                // Emitted before the conversion, with a possibly empty list, so the caller learns
                // the process IDs while the work is still running.
                Program.Emit(new Dictionary<string, object>()
                {
                    { "event", "office-pid" }, { "pids", new List<int>(started) }
                });
                if (app == "word")
                {
                    Word(host, ours, inPath, outPath);
                }
                else if (app == "excel")
                {
                    Excel(host, ours, inPath, outPath, fitWide);
                }
                else
                {
                    PowerPoint(host, ours, inPath, outPath);
                }
                // An export call that returns without error is not trusted alone; a missing or
                // zero-length output file also counts as a failure.
                if (!File.Exists(outPath) || new FileInfo(outPath).Length == 0)
                {
                    throw new HelperError("Office did not produce a PDF.", "failed");
                }
                return Program.Ok(new Dictionary<string, object>() { { "app", app } });
            }
            catch (HelperError)
            {
                throw;
            }
            catch (Exception e)
            {
                // The file header is checked first, so an encrypted OOXML file is reported as
                // password-protected whatever text the COM error carries.
                var msg = IsEncryptedOoxml(inPath) ? PasswordMessage : Message(e);
                throw new HelperError(msg, msg == PasswordMessage ? "password" : "failed");
            }
            finally
            {
                // Cleanup order matters: quit the instance, release the COM object, let finalizers
                // run, mark the work finished, and only then wait for and kill the processes.
                if (host != null)
                {
                    if (ours)
                    {
                        try
                        {
                            // Word's Quit receives an argument of 0, while the other applications'
                            // Quit is called with none.
                            if (app == "word") ((dynamic)host).Quit(0);
                            else ((dynamic)host).Quit();
                        }
                        catch
                        {
                        }
                    }
                    try
                    {
                        Marshal.FinalReleaseComObject(host);
                    }
                    catch
                    {
                    }
                    host = null;
                }
                // Forcing a collection and waiting for finalizers lets runtime wrappers still left
                // from the dynamic calls release their COM references before the processes are
                // waited on.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // From here on, a watchdog callback that fires late returns without killing
                // anything or exiting.
                lock (lockObj)
                {
                    finished = true;
                }
                watchdog.Dispose();
                if (ours)
                {
                    // Polls every 100 ms for up to 5 seconds for the started processes to exit on
                    // their own; anything still running after that is killed.
                    var deadline = DateTime.UtcNow.AddSeconds(5);
                    while (DateTime.UtcNow < deadline && AnyAlive(started))
                    {
                        Thread.Sleep(100);
                    }
                    KillPids(started);
                }
            }
        }

        /// <summary>
        /// Any message that mentions "password" in any case is replaced with PasswordMessage; all
        /// other messages are prefixed with a generic conversion-failure text.
        /// </summary>
        private static string Message(Exception e)
        {
            var msg = Program.Describe(e);
            var lower = msg.ToLowerInvariant();
            if (lower.Contains("password"))
            {
                return PasswordMessage;
            }
            return "Office could not convert this file: " + msg;
        }

        // An encrypted .docx/.xlsx/.pptx is not plain OOXML: it is a compound file (an OLE2 container).
        public static bool IsEncryptedOoxml(string path)
        {
            // The extension includes the dot, so ".docx" has length 5 and passes, while ".doc"
            // (length 4) and ".pdf" (ending in f) return false; macro formats such as ".xlsm" pass
            // through the "m" test.
            var ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            if (ext.Length < 5 || !(ext.EndsWith("x") || ext.EndsWith("m")))
            {
                return false;
            }
            try
            {
                var head = new byte[8];
                int read;
                using (var fs = File.OpenRead(path))
                {
                    // A single Read may return fewer than 8 bytes; a short file is treated as not
                    // encrypted.
                    read = fs.Read(head, 0, 8);
                }
                byte[] ole2 = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
                if (read < 8)
                {
                    return false;
                }
                for (int i = 0; i < 8; i++)
                {
                    if (head[i] != ole2[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                // A file that cannot be opened or read counts as not encrypted, so callers fall
                // back to the error text.
                return false;
            }
        }

        /// <summary>
        /// Returns true as soon as one ID is still running; an ID that can no longer be looked up
        /// counts as exited.
        /// </summary>
        private static bool AnyAlive(HashSet<int> pids)
        {
            foreach (var pid in pids)
            {
                try
                {
                    using (var p = Process.GetProcessById(pid))
                    {
                        if (!p.HasExited)
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Errors are swallowed per ID, so one process that has vanished or refuses does not stop
        /// the others from being killed.
        /// </summary>
        private static void KillPids(HashSet<int> pids)
        {
            foreach (var pid in pids)
            {
                try
                {
                    using (var p = Process.GetProcessById(pid))
                    {
                        if (!p.HasExited)
                        {
                            p.Kill();
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// For an instance started here, Word is hidden and alerts are suppressed. For a reused
        /// instance, the previous AutomationSecurity is saved first. Both cases then set it to 3,
        /// and only the reused instance gets the old value back, and only if reading it worked.
        /// </summary>
        private static void Word(object w, bool ours, string inPath, string outPath)
        {
            dynamic d = w;
            if (ours)
            {
                try
                {
                    d.Visible = false;
                }
                catch
                {
                }
                try
                {
                    d.DisplayAlerts = 0;
                }
                catch
                {
                }
            }
            object prevSecurity = null;
            if (!ours)
            {
                try
                {
                    prevSecurity = d.AutomationSecurity;
                }
                catch
                {
                }
            }
            try
            {
                d.AutomationSecurity = 3;
            }
            catch
            {
            }
            try
            {
                WordOpenExport(w, inPath, outPath);
            }
            finally
            {
                if (!ours && prevSecurity != null)
                {
                    try
                    {
                        d.AutomationSecurity = prevSecurity;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Opens the document read-only and exports it, then closes and releases the document and
        /// the Documents collection in finally, even when the open or the export throws.
        /// </summary>
        private static void WordOpenExport(object w, string inPath, string outPath)
        {
            dynamic d = w;
            var documents = d.Documents;
            object doc = null;
            try
            {
                doc = documents.Open(
                    FileName: inPath,
                    ConfirmConversions: false,
                    ReadOnly: true,
                    AddToRecentFiles: false,
                    PasswordDocument: NoPassword,
                    Revert: false,
                    Visible: false,
                    OpenAndRepair: false,
                    NoEncodingDialog: true);
                // From here on, d refers to the opened document, so the export is called on the
                // document rather than on the application.
                d = doc;
                d.ExportAsFixedFormat(
                    OutputFileName: outPath,
                    ExportFormat: 17,
                    OpenAfterExport: false,
                    OptimizeFor: 0,
                    Range: 0,
                    Item: 0,
                    IncludeDocProps: true,
                    KeepIRM: true,
                    CreateBookmarks: 1,
                    DocStructureTags: true,
                    BitmapMissingFonts: true,
                    UseISO19005_1: false);
            }
            finally
            {
                if (doc != null)
                {
                    try
                    {
                        dynamic dd = doc;
                        dd.Close(0);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Marshal.FinalReleaseComObject(doc);
                    }
                    catch
                    {
                    }
                }
                try
                {
                    Marshal.FinalReleaseComObject(documents);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// For an instance started here, Excel is hidden and screen updating is turned off, with no
        /// restore because the instance is quit afterwards. For a reused instance, four settings
        /// are saved first. Both cases then turn off alerts, link prompts and events and set
        /// AutomationSecurity to 3. In finally, the reused instance gets back each setting whose
        /// value could be read.
        /// </summary>
        private static void Excel(object x, bool ours, string inPath, string outPath, bool fitWide)
        {
            dynamic d = x;
            object prevAlerts = null;
            object prevAsk = null;
            object prevEvents = null;
            object prevSecurity = null;
            if (ours)
            {
                try
                {
                    d.Visible = false;
                }
                catch
                {
                }
                try
                {
                    d.ScreenUpdating = false;
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    prevAlerts = d.DisplayAlerts;
                }
                catch
                {
                }
                try
                {
                    prevAsk = d.AskToUpdateLinks;
                }
                catch
                {
                }
                try
                {
                    prevEvents = d.EnableEvents;
                }
                catch
                {
                }
                try
                {
                    prevSecurity = d.AutomationSecurity;
                }
                catch
                {
                }
            }
            try
            {
                d.DisplayAlerts = false;
            }
            catch
            {
            }
            try
            {
                d.AskToUpdateLinks = false;
            }
            catch
            {
            }
            try
            {
                d.EnableEvents = false;
            }
            catch
            {
            }
            try
            {
                d.AutomationSecurity = 3;
            }
            catch
            {
            }
            object books = null;
            object wb = null;
            try
            {
                books = d.Workbooks;
                // wb is passed by ref so that a workbook opened inside is visible to the finally
                // below, even if the export throws after the open.
                ExcelOpenExport(books, ref wb, inPath, outPath, fitWide);
            }
            finally
            {
                // The workbook is closed without saving and released before the Workbooks
                // collection that produced it.
                if (wb != null)
                {
                    try
                    {
                        dynamic dd = wb;
                        dd.Close(false);
                    }
                    catch
                    {
                    }
                    try
                    {
                        Marshal.FinalReleaseComObject(wb);
                    }
                    catch
                    {
                    }
                }
                if (books != null)
                {
                    try
                    {
                        Marshal.FinalReleaseComObject(books);
                    }
                    catch
                    {
                    }
                }
                if (!ours)
                {
                    if (prevAlerts != null)
                    {
                        try
                        {
                            d.DisplayAlerts = prevAlerts;
                        }
                        catch
                        {
                        }
                    }
                    if (prevAsk != null)
                    {
                        try
                        {
                            d.AskToUpdateLinks = prevAsk;
                        }
                        catch
                        {
                        }
                    }
                    if (prevEvents != null)
                    {
                        try
                        {
                            d.EnableEvents = prevEvents;
                        }
                        catch
                        {
                        }
                    }
                    if (prevSecurity != null)
                    {
                        try
                        {
                            d.AutomationSecurity = prevSecurity;
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the workbook read-only with link updating off and NoPassword for both password
        /// arguments, optionally changes page setup, then exports.
        /// </summary>
        private static void ExcelOpenExport(
            object booksObj,
            ref object wb,
            string inPath,
            string outPath,
            bool fitWide)
        {
            dynamic books = booksObj;
            wb = books.Open(
                Filename: inPath,
                UpdateLinks: 0,
                ReadOnly: true,
                Format: Type.Missing,
                Password: NoPassword,
                WriteResPassword: NoPassword,
                IgnoreReadOnlyRecommended: true,
                Origin: Type.Missing,
                Delimiter: Type.Missing,
                Editable: false,
                Notify: false,
                Converter: Type.Missing,
                AddToMru: false);
            dynamic dynWb = wb;

            // Each worksheet is scaled to one page wide and any number of pages tall; Zoom is set
            // to false first because the FitToPages settings only take effect when Zoom is off.
            if (fitWide)
            {
                foreach (var ws in (System.Collections.IEnumerable)dynWb.Worksheets)
                {
                    // A failure on one sheet is ignored so the remaining sheets are still
                    // adjusted; each sheet object is released in finally.
                    try
                    {
                        dynamic dws = ws;
                        dynamic ps = dws.PageSetup;
                        ps.Zoom = false;
                        ps.FitToPagesWide = 1;
                        ps.FitToPagesTall = false;
                        Marshal.FinalReleaseComObject(ps);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        try
                        {
                            Marshal.FinalReleaseComObject(ws);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Exports the whole workbook with IgnorePrintAreas false, so print areas defined in
            // the file are respected.
            dynWb.ExportAsFixedFormat(
                Type: 0,
                Filename: outPath,
                Quality: 0,
                IncludeDocProperties: true,
                IgnorePrintAreas: false,
                OpenAfterPublish: false);
        }

        /// <summary>
        /// AutomationSecurity is saved for both a started and a reused instance, set to 3, and
        /// restored only for a reused one.
        /// </summary>
        private static void PowerPoint(object p, bool ours, string inPath, string outPath)
        {
            dynamic d = p;
            if (ours)
            {
                try
                {
                    d.DisplayAlerts = 1;
                }
                catch
                {
                }
            }
            object prevSecurity = null;
            try
            {
                prevSecurity = d.AutomationSecurity;
            }
            catch
            {
            }
            try
            {
                d.AutomationSecurity = 3;
            }
            catch
            {
            }
            try
            {
                PowerPointOpenSave(p, inPath, outPath);
            }
            finally
            {
                if (!ours && prevSecurity != null)
                {
                    try
                    {
                        d.AutomationSecurity = prevSecurity;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The first attempt appends "::" and NoPassword to the path. A COMException raised before
        /// any presentation opened is treated as a password failure if its text mentions one or the
        /// file header is encrypted OOXML; otherwise Open is retried with the plain path. Example:
        /// a plain .pptx that rejects the suffixed path is opened and saved on the second try.
        /// </summary>
        private static void PowerPointOpenSave(object p, string inPath, string outPath)
        {
            dynamic d = p;
            var presentations = d.Presentations;
            object pres = null;
            try
            {
                try
                {
                    pres = presentations.Open(
                        inPath + "::" + NoPassword,
                        -1,
                        0,
                        0);
                    ((dynamic)pres).SaveAs(outPath, 32);
                }
                catch (COMException ex)
                {
                    // If the presentation opened and SaveAs failed, the error is not about
                    // opening, so it is rethrown without a retry.
                    if (pres != null)
                    {
                        throw;
                    }
                    if (Program.Describe(ex).ToLowerInvariant().Contains("password") || IsEncryptedOoxml(inPath))
                    {
                        // ToPdf passes a HelperError on unchanged, so this reaches the caller with
                        // the "password" code.
                        throw new HelperError(PasswordMessage, "password");
                    }
                    pres = presentations.Open(inPath, -1, 0, 0);
                    ((dynamic)pres).SaveAs(outPath, 32);
                }
            }
            finally
            {
                // The presentation is closed and released before the Presentations collection,
                // whether the save worked or not.
                if (pres != null)
                {
                    try
                    {
                        dynamic dp = pres;
                        dp.Close();
                    }
                    catch
                    {
                    }
                    try
                    {
                        Marshal.FinalReleaseComObject(pres);
                    }
                    catch
                    {
                    }
                }
                try
                {
                    Marshal.FinalReleaseComObject(presentations);
                }
                catch
                {
                }
            }
        }
    }
}
