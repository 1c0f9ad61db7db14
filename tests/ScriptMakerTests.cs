/*
 * Tests ScriptMaker.Build, which returns one text: a batch head, then a marker, then a PowerShell
 * script whose placeholders are filled from ApplyOptions. One test checks the head and each filled
 * value. The other has pwsh parse the script part without running it. Both tests split the text at
 * the first occurrence of the marker.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace TeenupSet.Tests
{
    public class ScriptMakerTests
    {
        /// <summary>
        /// Text before this marker is the batch head, and the script part starts at it.
        /// </summary>
        private const string Marker = "##TEENUPSET-PS#";

        private static ApplyOptions TestOptions()
        {
            return new ApplyOptions
            {
                ManagerIp = "192.168.0.10", FixedSeat = 7, RegisterTask = true, Restart = false, DryRun = true,
                ExePath = @"C:\Exam's Client\TeenupExamClient.exe"
            };
        }

        [Fact]
        public void Build_WritesTheBatchHeadThenTheFilledScript()
        {
            ApplyOptions o = TestOptions();
            string text = ScriptMaker.Build(o);
            int marker = text.IndexOf(Marker);

            Assert.StartsWith("@echo off\r\n", text);
            // Greater than zero, not just found, so a batch head comes before the script.
            Assert.True(marker > 0);
            // No placeholder of the form __NAME__ may be left unfilled.
            Assert.DoesNotMatch("__[A-Z]+__", text);
            Assert.Contains("$ManagerIp = '192.168.0.10'\r\n", text);
            Assert.Contains("$FixedSeat = 7\r\n", text);
            Assert.Contains("$RegisterTask = $true\r\n", text);
            Assert.Contains("$Restart = $false\r\n", text);
            Assert.Contains("$DryRun = $true\r\n", text);
            // The apostrophe in the path is doubled, as PowerShell single-quoted strings require.
            Assert.Contains(@"$ExePath = 'C:\Exam''s Client\TeenupExamClient.exe'", text);
            // With DryRun on, pause must appear in the head, and further down, turning DryRun off
            // must remove it.
            Assert.Contains("\r\npause\r\n", text.Substring(0, marker));
            // The name is built from the IP and the seat, with a _test suffix because this is a
            // dry run.
            Assert.Equal("TeenupSet_192.168.0.10_seat7_test.cmd", ScriptMaker.DefaultFileName(o));

            o.DryRun = false;
            string normal = ScriptMaker.Build(o);
            Assert.DoesNotContain("pause", normal.Substring(0, normal.IndexOf(Marker)));
        }

        [Fact]
        public void Build_ScriptPartParsesInPowerShell()
        {
            string text = ScriptMaker.Build(TestOptions());
            string file = Path.GetTempFileName();
            // Only the part from the marker onward is written, as UTF-8 without a byte order mark.
            File.WriteAllText(file, text.Substring(text.IndexOf(Marker)), new UTF8Encoding(false));
            // Needs pwsh on PATH. The parser's errors are printed and their count becomes the exit
            // code, so 0 means the script parses.
            var psi = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -Command \"$e = $null; "
                + "[void][Management.Automation.Language.Parser]::ParseFile('" + file + "', [ref]$null, [ref]$e); "
                + "$e | ForEach-Object { $_.ToString() }; exit $e.Count\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                string errors = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // The file is deleted before the assert, so a failing assert does not leave it
                // behind.
                File.Delete(file);
                Assert.True(p.ExitCode == 0, errors);
            }
        }
    }
}
