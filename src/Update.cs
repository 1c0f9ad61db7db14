/*
 * Checks an online JSON manifest and replaces the running exe with a newer downloaded build.
 * AutoCheckAsync and ManualCheckAsync both fetch the manifest with FetchLatestAsync and compare
 * versions through IsNewer. OfferUpdate asks the user and starts RunUpdateAsync, which downloads
 * next to the exe, verifies size and hash, and swaps the files by renaming. It then relaunches
 * with UpdatedArg and shuts down. AfterUpdate removes the parked old file and reports the new
 * version, and the static _running flag keeps two updates from overlapping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace TeenupSet
{
    /// <summary>
    /// Shape of the manifest. A zero Size or an empty Sha256 skips the matching check in
    /// RunUpdateAsync, and an empty Version makes FetchLatestAsync discard the whole manifest.
    /// </summary>
    [DataContract]
    internal sealed class LatestInfo
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        [DataMember(Name = "date")] public string Date { get; set; }
    }

    /// <summary>
    /// Checks the website for a newer build and updates this very exe in place.
    /// Windows lets a running exe be renamed, so the current file is parked as
    /// TeenupSet.old.exe and the new one takes its place.
    /// </summary>
    internal static class UpdateService
    {
        public const string LatestUrl = "https://teenupset.example/latest.json";
        public const string DownloadUrl = "https://teenupset.example/TeenupSet.exe";
        public const string PageUrl = "https://torlenix.example/teenupset/";
        public const string UpdatedArg = "--updated";

        /// <summary>
        /// Set by RunUpdateAsync for the whole download-and-swap. ManualCheckAsync also returns
        /// silently while it is set.
        /// </summary>
        private static bool _running;

        /// <summary>Quiet check at startup: only speaks up when there is something to install.</summary>
        public static async Task AutoCheckAsync(Window owner, Func<bool> isBusy)
        {
            // The limit is 8 seconds. Any failure yields null, so startup stays silent about
            // network problems.
            LatestInfo info = await FetchLatestAsync(8000);
            if (info == null || !IsNewer(info.Version)) return;
            // Busy is checked after the fetch, because the user may have started work while the
            // request was waiting.
            if (isBusy()) return;
            OfferUpdate(owner, info);
        }

        /// <summary>Called from the version pill. Always answers, even when there is nothing to do.</summary>
        public static async Task ManualCheckAsync(Window owner, Func<bool> isBusy)
        {
            if (_running) return;
            // The wait cursor is restored in finally, so it is cleared even if the fetch throws.
            Mouse.OverrideCursor = Cursors.Wait;
            LatestInfo info;
            try { info = await FetchLatestAsync(10000); }
            finally { Mouse.OverrideCursor = null; }

            // Null covers a timeout, a network error, and an unreadable or versionless manifest
            // alike, so the message offers the download page as an alternative.
            if (info == null)
            {
                if (MessageDialog.Ask(owner, "새 버전을 확인하지 못했습니다",
                        "업데이트 서버(teenupset.example)에 연결하지 못했습니다.\n" +
                        "인터넷 연결이나 기관 네트워크 차단 여부를 확인해 주세요.\n\n" +
                        "새 버전은 홈페이지에서 직접 받을 수도 있습니다.",
                        "홈페이지 열기", "닫기"))
                    AppInfo.OpenUrl(PageUrl);
                return;
            }

            if (IsNewer(info.Version))
            {
                // While busy, the user is only told that a version exists and no download starts.
                if (isBusy()) { MessageDialog.Show(owner, "새 버전이 있습니다",
                        "새 버전 " + info.Version + Ga(info.Version) + " 있습니다.\n" +
                        "지금은 작업이 진행 중이라 업데이트할 수 없습니다. 작업이 끝난 뒤 버전 알약을 다시 눌러 주세요."); return; }
                OfferUpdate(owner, info);
            }
            else
            {
                MessageDialog.Show(owner, "최신 버전입니다",
                    "지금 버전 " + AppInfo.Version + Ga(AppInfo.Version) + " 최신입니다." +
                    (string.IsNullOrEmpty(info.Date) ? "" : "\n(최근 배포일 " + info.Date + ")") +
                    "\n\n프로그램을 켤 때마다 새 버전을 자동으로 확인합니다.");
            }
        }

        /// <summary>After a self-update. Removes the old file once it is free again.</summary>
        public static void AfterUpdate(Window owner)
        {
            string oldFile = Path.Combine(Path.GetDirectoryName(CurrentExePath()), OldExeName());
            bool removedOld = false;
            // Deletion is tried up to 10 times, 300 ms apart (about 3 seconds), because the
            // previous process may still hold the old exe while it exits.
            for (int i = 0; i < 10 && File.Exists(oldFile); i++)
            {
                try { File.Delete(oldFile); removedOld = true; break; }
                catch { Thread.Sleep(300); }
            }

            // The warning is added only when the old file still exists after the retries.
            MessageDialog.Show(owner, "업데이트했습니다",
                AppInfo.Title + "을(를) " + AppInfo.Version + EuroRo(AppInfo.Version) + " 업데이트했습니다." +
                ((removedOld || !File.Exists(oldFile)) ? "" : "\n\n예전 파일 " + OldExeName() + "을(를) 지우지 못했습니다. 필요 없으면 직접 지워 주세요."));
        }

        private static void OfferUpdate(Window owner, LatestInfo latest)
        {
            if (MessageDialog.Ask(owner, "새 버전이 있습니다",
                    "지금 " + AppInfo.Version + "  →  새 버전 " + latest.Version +
                    (string.IsNullOrEmpty(latest.Date) ? "" : "  (" + latest.Date + ")") + "\n\n" +
                    "[지금 업데이트]를 누르면 새 파일을 받아 바꾼 뒤 프로그램을 다시 시작합니다.",
                    "지금 업데이트", "나중에"))
            {
                // This call is not awaited. RunUpdateAsync reports its own errors and resets
                // _running in its finally block.
                RunUpdateAsync(owner, latest);
            }
        }

        private static async Task RunUpdateAsync(Window owner, LatestInfo latest)
        {
            // The check and the flag stop a second request from starting a parallel download into
            // the same .new.exe.
            if (_running) return;
            _running = true;

            string exe = CurrentExePath();
            string dir = Path.GetDirectoryName(exe);
            // For TeenupSet.exe, this gives TeenupSet.new.exe and TeenupSet.old.exe in the same
            // folder, so each File.Move below stays a rename within one directory.
            string newFile = Path.Combine(dir, Path.GetFileNameWithoutExtension(exe) + ".new.exe");
            string oldFile = Path.Combine(dir, OldExeName());

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Removes any leftover from an earlier failed attempt so the download starts
                // fresh.
                TryDelete(newFile);

                using (var wc = new WebClient())
                {
                    // cache-bust so a cached older copy is not served
                    Task dl = wc.DownloadFileTaskAsync(new Uri(DownloadUrl + "?v=" + Uri.EscapeDataString(latest.Version ?? "")), newFile);
                    // The download races a two-minute delay. On timeout the transfer is cancelled
                    // and a TimeoutException reaches the catch below.
                    Task done = await Task.WhenAny(dl, Task.Delay(120000));
                    if (done != dl) { wc.CancelAsync(); throw new TimeoutException("2분 안에 내려받지 못했습니다."); }
                    // Awaiting the finished task again rethrows the download's own exception.
                    await dl;   // surface download errors (e.g. report 404 clearly)
                }

                var fi = new FileInfo(newFile);
                // Size is checked first because it is cheap. A manifest size of 0 skips this
                // check.
                if (latest.Size > 0 && fi.Length != latest.Size)
                    throw new InvalidDataException("받은 파일 크기가 다릅니다. (받음 " + fi.Length + " / 정상 " + latest.Size + ")");
                if (!string.IsNullOrEmpty(latest.Sha256))
                {
                    string got = Sha256Of(newFile);
                    // Sha256Of returns lowercase hex, and the comparison ignores case, so an
                    // uppercase hash in the manifest also matches.
                    if (!string.Equals(got, latest.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("받은 파일의 확인값(SHA-256)이 맞지 않습니다. 파일이 깨졌을 수 있습니다.");
                }

                TryDelete(oldFile);
                // The running exe can be renamed but not overwritten, so it is moved aside before
                // the new file takes its name.
                File.Move(exe, oldFile);
                // If placing the new file fails, the old one is moved back before rethrowing, so
                // the original name again holds the previous exe.
                try { File.Move(newFile, exe); }
                catch { try { File.Move(oldFile, exe); } catch { } throw; }

                // The new exe starts with UpdatedArg, so App.JustUpdated is true in that run.
                Process.Start(new ProcessStartInfo(exe, UpdatedArg) { UseShellExecute = true, WorkingDirectory = dir });

                Mouse.OverrideCursor = null;
                // Ending this process releases the renamed old exe so AfterUpdate in the new
                // process can delete it.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                // Removes a partial or rejected download before the error is shown.
                TryDelete(newFile);
                if (MessageDialog.Ask(owner, "업데이트하지 못했습니다",
                        "원인: " + ex.Message + "\n\n지금 쓰던 버전은 그대로입니다.\n홈페이지에서 직접 받을 수도 있습니다.",
                        "홈페이지 열기", "닫기"))
                    AppInfo.OpenUrl(PageUrl);
            }
            finally { _running = false; }
        }

        private static async Task<LatestInfo> FetchLatestAsync(int timeoutMs)
        {
            try
            {
                // The OR adds TLS 1.2 to the allowed protocols without removing any already
                // enabled ones.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    // The ticks query string plus the no-cache header keep caches from serving an
                    // older manifest.
                    Task<byte[]> dl = wc.DownloadDataTaskAsync(new Uri(LatestUrl + "?t=" + DateTime.UtcNow.Ticks));
                    Task done = await Task.WhenAny(dl, Task.Delay(timeoutMs));
                    if (done != dl) { wc.CancelAsync(); return null; }
                    byte[] bytes = await dl;
                    using (var ms = new MemoryStream(bytes))
                    {
                        var ser = new DataContractJsonSerializer(typeof(LatestInfo));
                        var info = ser.ReadObject(ms) as LatestInfo;
                        // A manifest without a version is treated the same as a failed fetch.
                        return (info == null || string.IsNullOrEmpty(info.Version)) ? null : info;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>True when the published version is newer than the running one.</summary>
        public static bool IsNewer(string latest)
        {
            Version a, b;
            // An unparsable string on either side gives false, so a bad manifest never offers an
            // update. Version compares numerically, so "1.10.0" is newer than "1.9.2", unlike a
            // plain string comparison.
            if (!Version.TryParse(latest ?? "", out a)) return false;
            if (!Version.TryParse(AppInfo.Version, out b)) return false;
            return a > b;
        }

        private static string CurrentExePath()
        {
            // MainModule gives the path of the exe actually running, which is the file the update
            // renames and replaces.
            return Process.GetCurrentProcess().MainModule.FileName;
        }

        private static string OldExeName()
        {
            return Path.GetFileNameWithoutExtension(CurrentExePath()) + ".old.exe";
        }

        private static string Sha256Of(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                var hash = sha.ComputeHash(fs);
                var sb = new StringBuilder();
                // "x2" gives two lowercase hex digits per byte, 64 characters in all.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // simple Korean particles keyed to the version's last character
        private static string Ga(string v) { return "013678".IndexOf(Last(v)) >= 0 ? "이" : "가"; }
        /// <summary>
        /// Picks the particle by the version's last character, in the same way as Ga. "1.2.3" ends
        /// in '3', giving "으로", while "1.2.5" gives "로".
        /// </summary>
        private static string EuroRo(string v) { return "036".IndexOf(Last(v)) >= 0 ? "으로" : "로"; }
        /// <summary>
        /// A null or empty version counts as ending in '0'.
        /// </summary>
        private static char Last(string v) { return string.IsNullOrEmpty(v) ? '0' : v[v.Length - 1]; }

        private static void TryDelete(string path)
        {
            // Failures are ignored. A file that cannot be deleted is simply left in place.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
