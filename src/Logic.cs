/*
 * Turns ApplyOptions into a single self-elevating .cmd file. Build loads the embedded apply.ps1
 * template, fills its placeholders with PowerShell literals, and prepends a batch header and a
 * marker line. When the file runs, the header re-reads the whole file as UTF-8, finds the marker,
 * and executes everything from there as PowerShell. Save writes the result without a BOM, and
 * DefaultFileName derives a name from the same options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace TeenupSet
{
    /// <summary>
    /// Each field fills one template placeholder. ManagerIp, FixedSeat and DryRun also shape the
    /// name from DefaultFileName, and DryRun switches the batch header to test mode.
    /// </summary>
    public class ApplyOptions
    {
        public string ManagerIp;
        public int FixedSeat;
        public bool RegisterTask;
        public bool Restart;
        public bool DryRun;
        public string ExePath;
    }

    public static class ScriptMaker
    {
        /// <summary>
        /// The marker begins with '#', so when the text from here onward is passed to PowerShell,
        /// the marker line itself is read as a comment.
        /// </summary>
        private const string Marker = "##TEENUPSET-PS#";

        /// <summary>Batch wrapper: relaunches itself elevated, then runs the script embedded after the marker.</summary>
        private static string[] BatchHead(bool test)
        {
            // "net session" sets a nonzero errorlevel without administrator rights. In that case
            // the file restarts itself elevated through Start-Process -Verb RunAs and the
            // unelevated copy exits. TEENUPSET_SELF passes the file's full path to PowerShell
            // through the environment.
            var b = new List<string>
            {
                "@echo off",
                "rem TeenupSet (Jikeop Gongtong Neungryeok exam client setup) - made by torlenix.example",
                "rem Run as administrator. Korean text below is read by PowerShell as UTF-8.",
                "set \"TEENUPSET_SELF=%~f0\"",
                "net session >nul 2>&1",
                "if %errorlevel% neq 0 (",
                "    powershell -NoProfile -WindowStyle Hidden -Command \"Start-Process -FilePath $env:TEENUPSET_SELF -Verb RunAs\"",
                "    exit /b",
                ")",
            };
            if (test) b.Add("echo [TeenupSet] test mode - running PowerShell...");
            // The marker is split as '#'+'#TEENUPSET-PS#' so that IndexOf does not match this
            // command line first. The search then lands on the real marker line after the batch
            // part.
            b.Add("powershell -NoProfile -ExecutionPolicy Bypass -Command \"$t=[IO.File]::ReadAllText($env:TEENUPSET_SELF,[Text.Encoding]::UTF8); $i=$t.IndexOf('#'+'#TEENUPSET-PS#'); iex $t.Substring($i)\"");
            // The exit code is captured right after PowerShell returns, so exit /b reports the
            // script's result even after the test-mode echo and pause lines.
            b.Add("set \"TEENUPSET_RC=%errorlevel%\"");
            if (test)
            {
                b.Add("echo.");
                b.Add("echo [TeenupSet] PowerShell exit code: %TEENUPSET_RC%  (0 = OK)");
                b.Add("pause");
            }
            b.Add("exit /b %TEENUPSET_RC%");
            return b.ToArray();
        }

        public static string Build(ApplyOptions o)
        {
            // Strings go through Q, booleans become $true or $false, and a seat of zero or below
            // becomes "0". For example, seat 12 with DryRun on yields "12" and "$true".
            string ps = ReadTemplate()
                .Replace("__IP__", Q(o.ManagerIp))
                .Replace("__SEAT__", o.FixedSeat > 0 ? o.FixedSeat.ToString() : "0")
                .Replace("__TASK__", o.RegisterTask ? "$true" : "$false")
                .Replace("__RESTART__", o.Restart ? "$true" : "$false")
                .Replace("__DRYRUN__", o.DryRun ? "$true" : "$false")
                .Replace("__EXE__", Q(o.ExePath))
                .Replace("__VER__", AppInfo.Version);

            var sb = new StringBuilder();
            foreach (string line in BatchHead(o.DryRun)) sb.Append(line).Append("\r\n");
            sb.Append(Marker).Append("\r\n");
            // Converting to "\n" first and then to "\r\n" keeps existing CRLF pairs from doubling,
            // so the whole file has consistent CRLF endings.
            sb.Append(ps.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            return sb.ToString();
        }

        public static void Save(string path, ApplyOptions o)
        {
            // No BOM is written, so no extra bytes come before "@echo off" on the first line. The
            // Korean text is still read correctly because the header re-reads the file explicitly
            // as UTF-8.
            File.WriteAllText(path, Build(o), new UTF8Encoding(false));
        }

        public static string DefaultFileName(ApplyOptions o)
        {
            // For example, seat 3 in test mode gives "TeenupSet_<ip>_seat3_test.cmd", while seat 0
            // without test mode gives just "TeenupSet_<ip>.cmd".
            return "TeenupSet_" + o.ManagerIp + (o.FixedSeat > 0 ? "_seat" + o.FixedSeat : "") + (o.DryRun ? "_test" : "") + ".cmd";
        }

        private static string Q(string s)
        {
            // PowerShell escapes a single quote inside a single-quoted string by doubling it. Null
            // becomes an empty string.
            return (s ?? "").Replace("'", "''");
        }

        private static string ReadTemplate()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream st = asm.GetManifestResourceStream("apply.ps1"))
            {
                // A missing resource throws with a user-facing message instead of passing null
                // into the Replace chain in Build.
                if (st == null) throw new InvalidOperationException("프로그램 안의 적용 스크립트를 찾지 못했습니다.");
                using (var r = new StreamReader(st, Encoding.UTF8))
                    return r.ReadToEnd();
            }
        }
    }
}
