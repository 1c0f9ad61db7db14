/*
 * Handles application startup and provides shared helpers used by the rest of the program.
 * OnStartup records whether the process was launched with the update argument, and sends any
 * unhandled UI-thread exception to a message box instead of letting the process end. AppInfo
 * supplies the title, version text and homepage link, and opens links through explorer with a
 * fallback. It also lists local IPv4 addresses with physical adapters first, checks dotted IPv4
 * text, and inserts word joiners so text wraps only at whitespace.
 */
using System;
using System.Reflection;
using System.Windows;

namespace TeenupSet
{
    public partial class App : Application
    {
        /// <summary>
        /// Set in OnStartup. It is true when UpdateService.UpdatedArg appears among the
        /// command-line arguments, which happens when this run was launched by RunUpdateAsync after
        /// replacing the exe.
        /// </summary>
        public static bool JustUpdated;

        protected override void OnStartup(StartupEventArgs e)
        {
            JustUpdated = Array.IndexOf(e.Args, UpdateService.UpdatedArg) >= 0;
            DispatcherUnhandledException += OnUnhandled;
            base.OnStartup(e);
        }

        private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("예상하지 못한 오류가 났습니다.\n\n" + e.Exception.Message + "\n\n화면을 찍어서 알려 주세요.",
                AppInfo.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled stops WPF from treating it as fatal, so the app keeps
            // running after the dialog closes.
            e.Handled = true;
        }
    }

    public static class AppInfo
    {
        public const string Title = "직업공통능력 시험 설정";

        public const string CopyrightLine = "© 2026 torlenix. All rights reserved.";
        public const string CopyrightNote = "무료로 사용할 수 있습니다. 저작권자의 허락 없이 수정 · 재배포 · 판매할 수 없습니다.";
        public const string Homepage = "torlenix.example";
        public const string HomepageUrl = "https://torlenix.example";

        public static void OpenHomepage()
        {
            OpenUrl(HomepageUrl);
        }

        public static void OpenUrl(string url)
        {
            // Explorer is tried first to open the URL. If starting it throws, Process.Start(url)
            // is tried instead, and a second failure is swallowed so opening a link never raises.
            try { System.Diagnostics.Process.Start("explorer.exe", url); }
            catch { try { System.Diagnostics.Process.Start(url); } catch { } }
        }

        public static string Version
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        /// <summary>Physical Ethernet / Wi-Fi IPv4 first. Virtual/VPN adapters are placed last.</summary>
        public static System.Collections.Generic.List<string> LocalIPv4()
        {
            // Two lists keep discovery order within each group. Addresses from virtual adapters
            // collect in the second list, which is appended after the physical ones at the end.
            var good = new System.Collections.Generic.List<string>();
            var last = new System.Collections.Generic.List<string>();
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface ni in
                         System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    string label = (ni.Description + " " + ni.Name).ToLowerInvariant();
                    // Matching is by substring of the lowercased description plus name, so an
                    // adapter described as "Hyper-V Virtual Ethernet" goes to the later group.
                    bool virt = label.Contains("virtual") || label.Contains("vmware") || label.Contains("hyper-v")
                             || label.Contains("vethernet") || label.Contains("virtualbox") || label.Contains("loopback")
                             || label.Contains("bluetooth") || label.Contains("vpn") || label.Contains("tap");
                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        string ip = ua.Address.ToString();
                        // Loopback addresses and 169.254.x.x self-assigned link-local addresses
                        // are dropped from both groups.
                        if (ip.StartsWith("169.254.") || ip.StartsWith("127.")) continue;
                        (virt ? last : good).Add(ip);
                    }
                }
            }
            catch { }
            // If enumeration throws, whatever was collected so far is still returned. An empty
            // list means no adapter qualified.
            good.AddRange(last);
            return good;
        }

        public static bool IsIPv4(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            string[] p = s.Trim().Split('.');
            if (p.Length != 4) return false;
            foreach (string x in p)
            {
                int n;
                if (x.Length == 0 || x.Length > 3 || !int.TryParse(x, out n) || n < 0 || n > 255) return false;
                foreach (char c in x) if (c < '0' || c > '9') return false;
            }
            return true;
        }

        /// <summary>Split text so a line can wrap between words but never in the middle of a word.</summary>
        public static string KeepWords(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Twice the length covers the worst case of one joiner after almost every character.
            var sb = new System.Text.StringBuilder(s.Length * 2);
            for (int i = 0; i < s.Length; i++)
            {
                sb.Append(s[i]);
                // A joiner goes only between two non-space characters. For example, "ab c" becomes
                // a, joiner, b, space, c, so a line can still break at the space but not inside
                // "ab".
                if (i < s.Length - 1 && !char.IsWhiteSpace(s[i]) && !char.IsWhiteSpace(s[i + 1]))
                    sb.Append('\u2060'); // zero-width word joiner
            }
            return sb.ToString();
        }
    }
}
