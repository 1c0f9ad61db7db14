/*
 * Builds the form that turns a supervisor-PC IPv4 address, a seat-number choice and a client
 * executable path into a saved .cmd file for student PCs. The constructor fills defaults from
 * AppInfo (local IPv4 list, machine name), then sets _ready and runs Validate once. From then on,
 * every input change re-runs Validate, which enables or disables BtnMake and sets the status bar.
 * OnMake validates again, snapshots the fields with CurrentOptions, asks for a save path, hands
 * both to ScriptMaker.Save and shows a summary. Once the window has loaded, an update check runs.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace TeenupSet
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Index into _myIps of the address the IP button last put in TxtIp.
        /// </summary>
        private int _ipIndex;
        /// <summary>
        /// Stays false until the constructor has set every field. Text assignments in the
        /// constructor can raise change events, and OnInputChanged must not validate a half-filled
        /// form.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Local IPv4 addresses; the first one is the default supervisor IP and the status chip
        /// value.
        /// </summary>
        private List<string> _myIps = new List<string>();

        public MainWindow()
        {
            InitializeComponent();
            Title = AppInfo.Title + " v" + AppInfo.Version;
            ChipVersion.Text = "v" + AppInfo.Version;
            ChipPc.Text = Environment.MachineName;
            _myIps = AppInfo.LocalIPv4();
            ChipIp.Text = _myIps.Count > 0 ? _myIps[0] : "IP 없음";
            BtnMyIp.IsEnabled = _myIps.Count > 0;
            TxtIp.Text = _myIps.Count > 0 ? _myIps[0] : "";
            TxtExe.Text = @"C:\Program Files (x86)\TeenupExamClient\TeenupExamClient.exe";
            // Trailing digits of the machine name feed only the hint text: "LAB-07" gives "07",
            // and int.Parse turns that into 7.
            var m = Regex.Match(Environment.MachineName, @"\d+$");
            SeatAutoHint.Text = AppInfo.KeepWords("예: LAB-07 → 7번. 숫자가 없으면 학생 PC에 입력 창이 뜹니다." + (m.Success ? " (이 PC라면 " + int.Parse(m.Value) + "번)" : ""));
            NoteText.Text = AppInfo.KeepWords("※ 만든 파일을 넷클래스 · 마에스트로로 학생 PC에 보내 관리자 권한으로 실행하세요.");
            // Set before the first Validate so that later change events validate, and the button
            // and status match the defaults right away.
            _ready = true;
            Validate();
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Right after an update the post-update step runs; otherwise an automatic check runs.
            // Both get a callback that always returns false.
            if (App.JustUpdated) UpdateService.AfterUpdate(this);
            else await UpdateService.AutoCheckAsync(this, () => false);
        }

        private async void OnVersionChip(object sender, MouseButtonEventArgs e)
        {
            await UpdateService.ManualCheckAsync(this, () => false);
        }

        private void OnMyIp(object sender, RoutedEventArgs e)
        {
            if (_myIps.Count == 0) return;
            // Cycles through the local addresses. Text that is not in the list restarts at index
            // 0; otherwise it advances with wrap-around. With 3 addresses and TxtIp holding index
            // 2: (2+1) % 3 = 0.
            int cur = _myIps.IndexOf(TxtIp.Text.Trim());
            _ipIndex = cur < 0 ? 0 : (cur + 1) % _myIps.Count;
            TxtIp.Text = _myIps[_ipIndex];
        }

        private void OnSeatFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Typing a seat number only matters in fixed mode, so focusing the box selects that
            // mode.
            RbSeatFixed.IsChecked = true;
        }

        private void OnInputChanged(object sender, RoutedEventArgs e) { if (_ready) Validate(); }

        /// <summary>
        /// Checks the IP, then the fixed seat, then the exe path, keeping only the first error. The
        /// IP hint is always refreshed, even when a later check fails. Returns true when nothing
        /// failed.
        /// </summary>
        private bool Validate()
        {
            string err = null;
            string ip = TxtIp.Text.Trim();
            if (ip.Length == 0)
            {
                // An empty IP blanks the hint with a single space and leaves its colour unchanged.
                IpCheck.Text = " ";
                err = "감독 PC IP를 넣어 주세요.";
            }
            else if (!AppInfo.IsIPv4(ip))
            {
                IpCheck.Text = "IP 주소 모양이 아닙니다. (예: 192.168.0.1)";
                IpCheck.Foreground = (System.Windows.Media.Brush)FindResource("StErr");
                err = "감독 PC IP를 확인해 주세요.";
            }
            else
            {
                // A valid address that is not local only turns the hint to the warning colour; it
                // sets no error, so saving stays allowed.
                bool mine = _myIps.Contains(ip);
                IpCheck.Text = mine ? "이 PC의 IP입니다." : "다른 PC의 IP입니다. 감독할 PC가 맞는지 확인하세요.";
                IpCheck.Foreground = (System.Windows.Media.Brush)FindResource(mine ? "StOk" : "StWarn");
            }
            // SeatFixed returns 0 for every invalid entry, so the check <= 0 also rejects "0".
            if (err == null && RbSeatFixed.IsChecked == true && SeatFixed() <= 0) err = "좌석 번호를 1 이상의 숫자로 넣어 주세요.";
            if (err == null && TxtExe.Text.Trim().Length == 0) err = "시험 클라이언트 위치를 넣어 주세요.";
            BtnMake.IsEnabled = err == null;
            SetStatus(err ?? "준비 — 값을 확인하고 [학생 PC용 파일 만들기]를 누르세요.", err == null ? "StIdle" : "StWarn");
            return err == null;
        }

        /// <summary>
        /// Accepts digits only, so signs, spaces and "+5" give 0. "007" gives 7. A digit run above
        /// int.MaxValue fails TryParse and also gives 0.
        /// </summary>
        private int SeatFixed()
        {
            string s = TxtSeat.Text.Trim();
            if (s.Length == 0 || !Regex.IsMatch(s, @"^\d+$")) return 0;
            int n;
            return int.TryParse(s, out n) ? n : 0;
        }

        private void OnDryRunChanged(object sender, RoutedEventArgs e)
        {
            BtnMake.Content = ChkDryRun.IsChecked == true ? "시험용 파일 만들기" : "학생 PC용 파일 만들기";
        }

        private ApplyOptions CurrentOptions()
        {
            // FixedSeat 0 means each student PC takes its seat from its name, as the saved summary
            // explains.
            return new ApplyOptions
            {
                ManagerIp = TxtIp.Text.Trim(),
                FixedSeat = RbSeatFixed.IsChecked == true ? SeatFixed() : 0,
                RegisterTask = ChkTask.IsChecked == true,
                Restart = ChkRestart.IsChecked == true,
                DryRun = ChkDryRun.IsChecked == true,
                ExePath = TxtExe.Text.Trim()
            };
        }

        private void OnMake(object sender, RoutedEventArgs e)
        {
            // Re-checked so the options built next always pass validation.
            if (!Validate()) return;
            ApplyOptions opt = CurrentOptions();
            var dlg = new SaveFileDialog
            {
                Title = opt.DryRun ? "시험용 파일 저장" : "학생 PC용 파일 저장",
                FileName = ScriptMaker.DefaultFileName(opt),
                DefaultExt = ".cmd",
                Filter = "명령 파일 (*.cmd)|*.cmd",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                OverwritePrompt = true
            };
            // Cancelling the dialog leaves the status unchanged.
            if (dlg.ShowDialog(this) != true) return;
            // A save failure shows an error status and message and stops before the success
            // summary.
            try { ScriptMaker.Save(dlg.FileName, opt); }
            catch (Exception ex)
            {
                SetStatus("저장하지 못했습니다.", "StErr");
                MessageDialog.Show(this, "저장하지 못했습니다", "원인: " + ex.Message + "\n\n다른 폴더(바탕 화면 등)에 저장해 보세요.");
                return;
            }
            SetStatus("저장했습니다: " + System.IO.Path.GetFileName(dlg.FileName), "StOk");
            string seat = opt.FixedSeat > 0 ? opt.FixedSeat + "번 (받은 PC 모두 같은 번호)" : "PC 이름 끝 숫자 (없으면 입력 창)";
            if (MessageDialog.Ask(this,
                opt.DryRun ? "시험용 파일을 만들었습니다" : "학생 PC용 파일을 만들었습니다",
                System.IO.Path.GetFileName(dlg.FileName) + "\n\n감독 PC IP   " + opt.ManagerIp
                + "\n좌석 번호   " + seat
                + "\n자동으로 켜기   " + (opt.RegisterTask ? "예" : "아니오")
                + "\n다시 켜기   " + (opt.Restart ? "예" : "아니오") + "\n\n"
                + (opt.DryRun ? "학생 PC 한 대에서 실행해 결과 창을 확인하세요. 아무것도 바뀌지 않습니다."
                              : "넷클래스 · 마에스트로로 학생 PC에 보내 관리자 권한으로 실행하세요."),
                "폴더 열기", "닫기"))
            {
                // Opens Explorer with the saved file selected. Any failure is ignored because this
                // step is optional.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + dlg.FileName + "\""); }
                catch { }
            }
        }

        private void OnHome(object sender, RoutedEventArgs e) { AppInfo.OpenHomepage(); }
        private void OnManual(object sender, RoutedEventArgs e) { new ManualDialog { Owner = this }.ShowDialog(); }

        /// <summary>
        /// brushKey must name an existing resource, or FindResource throws.
        /// </summary>
        private void SetStatus(string text, string brushKey)
        {
            StatusText.Text = text;
            StatusDot.Fill = (System.Windows.Media.Brush)FindResource(brushKey);
        }
    }
}
