/*
 * Fills a help window in code. Build calls small helpers in display order, and each helper appends
 * one element to Body, so call order is layout order. The helpers add headings, paragraphs,
 * label/value rows, notes, a homepage button, a separator and two license blocks. Each license
 * block reads its full text from an embedded resource up front and keeps it collapsed behind a
 * toggle button. The window can be dragged by pressing the left mouse button anywhere on it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TeenupSet
{
    public partial class ManualDialog : Window
    {
        public ManualDialog()
        {
            InitializeComponent();
            VerText.Text = "v" + AppInfo.Version;
            Build();
            // DragMove throws when the left button is no longer down at call time; that exception
            // is swallowed.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        /// <summary>
        /// Runs once, from the constructor. Section sets its top margin from Body's current child
        /// count, so the first call must be a Section to get a flush top.
        /// </summary>
        private void Build()
        {
            Section("이 프로그램은");
            Para("직업공통능력 인증진단(옛 직업기초능력평가)의 시험 클라이언트(TeenupExamClient) 전용 도구입니다. 교사 PC(감독 PC)에서 감독 PC IP와 좌석 번호를 정해 학생 PC에 보낼 적용 파일(.cmd)을 만듭니다. 넷클래스 · 마에스트로 같은 전송 프로그램으로 보내 실행하면 학생 PC에 설정이 들어갑니다. 다른 시험 프로그램에는 쓸 수 없습니다.");
            Section("쓰는 순서");
            Para("1. 감독 PC IP를 확인합니다. 처음에는 이 PC의 IP가 들어가 있습니다.");
            Para("2. 좌석 번호 방식을 고릅니다. 보통은 'PC 이름 끝 숫자로'를 씁니다.");
            Para("3. 처음이면 [시험만 하기]를 켜고 파일을 만들어 학생 PC 한 대에서 실행해 봅니다.");
            Para("4. 결과가 맞으면 [시험만 하기]를 끄고 [학생 PC용 파일 만들기]로 저장합니다.");
            Para("5. 전송 프로그램으로 학생 PC에 보내 관리자 권한으로 실행합니다.");
            Section("학생 PC에서 하는 일");
            Row("1. 관리자 권한", "관리자가 아니면 스스로 관리자 권한으로 다시 실행");
            Row("2. 좌석 번호", "PC 이름 끝 숫자 (예: LAB-07 → 7). 숫자가 없으면 좌석 번호 입력 창이 뜸");
            Row("3. 설정 적기", "로그온한 학생 계정의 레지스트리(Teenup Exam Client)에 감독 PC IP · 좌석 번호");
            Row("4. 자동으로 켜기", "로그온할 때 시험 클라이언트가 켜지도록 작업 스케줄러에 등록, 이미 있으면 덮어씀 (선택)");
            Row("5. 다시 켜기", "켜져 있던 시험 클라이언트를 끄고 학생 화면에 다시 켬 (선택)");
            Row("6. 결과 창", "바뀐 내용을 보여 주고 8초 뒤 저절로 닫힘. 문제가 있으면 빨간 줄로 표시");
            Section("시험만 하기");
            Para("[시험만 하기]를 켜고 만든 파일(이름 끝 _test)은 학생 PC에서 아무것도 바꾸지 않고, 지금 값 → 바뀔 값만 창으로 보여 줍니다. 좌석 번호 입력 창은 그대로 뜹니다.");
            Section("업데이트");
            Para("프로그램을 켤 때마다 새 버전이 있는지 확인합니다. 새 버전이 있으면 [지금 업데이트]를 눌러 바로 바꿀 수 있습니다. 위쪽 버전 알약을 누르면 언제든 직접 확인할 수 있습니다. 인터넷이 막힌 PC에서는 조용히 넘어갑니다.");
            Section("주의");
            Warn("※ 적용 파일은 관리자 권한으로 실행해야 작업 스케줄러에 등록됩니다.");
            Warn("※ 학생 PC에 이미 들어 있던 감독 PC IP · 좌석 번호는 새 값으로 바뀝니다.");
            Warn("※ 적용 파일 안의 글은 고치지 마세요. 값을 바꾸려면 이 프로그램에서 다시 만드세요.");
            Section("저작권");
            Para(AppInfo.CopyrightLine);
            Para(AppInfo.CopyrightNote);
            Body.Children.Add(HomepageRow());
            Body.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("Line"), Margin = new Thickness(0, 16, 0, 4) });
            LicenseBlock("글꼴: Pretendard (Copyright 2021 Kil Hyung-jin) — SIL Open Font License 1.1", "OFL.txt");
            LicenseBlock("아이콘: Lucide (ISC License), 일부는 Feather (MIT License)를 바탕으로 고쳐 씀", "Lucide-LICENSE.txt");
        }

        /// <summary>
        /// Adds a summary line, a toggle button and the collapsed full text, in that order. The
        /// text is read when the block is built, even if it is never opened.
        /// </summary>
        private void LicenseBlock(string line, string resource)
        {
            Body.Children.Add(new TextBlock
            {
                Text = AppInfo.KeepWords(line), FontSize = 12,
                Foreground = (Brush)FindResource("Faint"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });
            var full = new TextBlock
            {
                Text = ReadResource(resource), FontSize = 11,
                Foreground = (Brush)FindResource("Faint"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed
            };
            var toggle = SmallButton("전문 보기 ▼");
            toggle.Click += (s, e) =>
            {
                // Derived from the current visibility, so each click flips both the text and the
                // button label.
                bool open = full.Visibility != Visibility.Visible;
                full.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                toggle.Content = open ? "전문 접기 ▲" : "전문 보기 ▼";
            };
            Body.Children.Add(toggle);
            Body.Children.Add(full);
        }

        /// <summary>
        /// Text and icon share the single Grid cell; the icon sits at the right by alignment.
        /// </summary>
        private Button HomepageRow()
        {
            var inner = new Grid();
            inner.Children.Add(new TextBlock
            {
                Text = "홈페이지 " + AppInfo.Homepage, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("Ink"), VerticalAlignment = VerticalAlignment.Center
            });
            // The Viewbox scales the 24-unit canvas down to 20, so the 2.4 stroke draws at 2.4 ×
            // 20/24 = 2.0.
            var viewbox = new Viewbox { Width = 20, Height = 20, HorizontalAlignment = HorizontalAlignment.Right };
            var canvas = new Canvas { Width = 24, Height = 24 };
            canvas.Children.Add(new System.Windows.Shapes.Path
            {
                Data = (Geometry)FindResource("GeoChevronRight"), Stroke = (Brush)FindResource("Accent"),
                StrokeThickness = 2.4, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round
            });
            viewbox.Child = canvas;
            inner.Children.Add(viewbox);
            var btn = new Button
            {
                Content = inner, Style = (Style)FindResource("RowButton"),
                Margin = new Thickness(0, 4, 0, 0), ToolTip = "브라우저로 홈페이지를 엽니다"
            };
            btn.Click += (s, e) => AppInfo.OpenHomepage();
            return btn;
        }

        /// <summary>
        /// A locally set Template outranks the one from the style, so only the style's other
        /// setters still apply. Each call builds a new template.
        /// </summary>
        private Button SmallButton(string text)
        {
            return new Button
            {
                Content = text, Style = (Style)FindResource("SecondaryButton"),
                Height = 36, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0), Template = MakeSmallTemplate()
            };
        }

        /// <summary>
        /// A rounded border whose background follows the button's Background through a template
        /// binding, with centred content. Its only trigger dims the button to 0.45 opacity while it
        /// is disabled.
        /// </summary>
        private ControlTemplate MakeSmallTemplate()
        {
            var t = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new Thickness(14, 0, 14, 0));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            border.AppendChild(content);
            t.VisualTree = border;
            var dim = new Trigger { Property = IsEnabledProperty, Value = false };
            dim.Setters.Add(new Setter(OpacityProperty, 0.45));
            t.Triggers.Add(dim);
            return t;
        }

        /// <summary>
        /// The name must match a manifest resource name exactly. A missing resource returns one
        /// placeholder message and any exception returns another, so the dialog still opens. Text
        /// is read as UTF-8.
        /// </summary>
        private static string ReadResource(string name)
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    if (s == null) return "(라이선스 전문을 찾지 못했습니다)";
                    using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
                }
            }
            catch { return "(라이선스 전문을 읽지 못했습니다)"; }
        }

        private void Section(string title)
        {
            // The first element in Body gets no top gap; every later heading gets 18.
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, Body.Children.Count == 0 ? 0 : 18, 0, 8)
            };
            row.Children.Add(new Border
            {
                Width = 3, Height = 13, CornerRadius = new CornerRadius(2),
                Background = (Brush)FindResource("Accent"), Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(new TextBlock
            {
                Text = title, FontSize = 15, FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("Ink")
            });
            Body.Children.Add(row);
        }

        private void Para(string text)
        {
            Body.Children.Add(new TextBlock
            {
                Text = AppInfo.KeepWords(text), FontSize = 13, LineHeight = 20,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("FieldLabel"), Margin = new Thickness(0, 0, 0, 4)
            });
        }

        /// <summary>
        /// Same layout as Para, but drawn with the "Sub" brush.
        /// </summary>
        private void Warn(string text)
        {
            Body.Children.Add(new TextBlock
            {
                Text = AppInfo.KeepWords(text), FontSize = 13, LineHeight = 20,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("Sub"), Margin = new Thickness(0, 0, 0, 4)
            });
        }

        /// <summary>
        /// The label column is fixed at 130 units and the value takes the rest and wraps. Only the
        /// value goes through KeepWords.
        /// </summary>
        private void Row(string label, string value)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var l = new TextBlock
            {
                Text = label, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("Ink")
            };
            var v = new TextBlock
            {
                Text = AppInfo.KeepWords(value), FontSize = 13, LineHeight = 20,
                TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("FieldLabel")
            };
            Grid.SetColumn(v, 1);
            grid.Children.Add(l);
            grid.Children.Add(v);
            Body.Children.Add(grid);
        }

        private void OnClose(object sender, RoutedEventArgs e) { Close(); }
    }
}
