/*
 * Drives the real program's settings dialogs, printer cards and history viewer. One test starts
 * Program.Main and walks the first-run SetupForm with its own timer. The others use Station and
 * answer dialogs through its Fill callback, filling controls and returning the button to press.
 * Results are checked on live MainForm fields read by reflection and on the config reloaded with
 * AppConfig.Load. PrintHistoryStore and PrintReporter hold process-wide static state, so Dispose
 * resets both after every test. One test moves the real mouse with xdotool and waits for a PDF to
 * appear in the home PDF folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Printer.Tests
{
    /// <summary>设置弹窗、打印机卡片、查看历史：都从程序自己搭起的 MainForm（或 Program.Main）走，弹窗按控件填好后点它的保存键。</summary>
    public class StationSetupTests : IDisposable
    {
        /// <summary>
        /// Flags for the private instance fields and methods that the tests reach.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Folder where new PDFs are counted; /root is used when HOME is unset.
        /// </summary>
        static readonly string PdfDir = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF");

        /// <summary>
        /// Evaluated only so that TestEnv is set up before each test touches the stores.
        /// </summary>
        public StationSetupTests() { TestEnv.Root.ToString(); }

        // 全进程共用的静态状态，别留给后面的测试
        public void Dispose()
        {
            PrintHistoryStore.Configure(null);
            PrintReporter.Configure(new AppConfig());
        }

        /// <summary>
        /// Reads a private instance field from o's runtime type and casts it; a wrong name throws,
        /// because GetField then returns null.
        /// </summary>
        static T F<T>(object o, string field) { return (T)o.GetType().GetField(field, Any).GetValue(o); }

        static void Photos(string dir, int n)
        {
            Directory.CreateDirectory(dir);
            for (int i = 1; i <= n; i++)
                using (var b = new Bitmap(90, 60)) b.Save(Path.Combine(dir, i + ".jpg"), ImageFormat.Jpeg);
        }

        /// <summary>SetupForm 表格里这台打印机的一行：名称 / 状态(已添加) / 机器编号 / 支持尺寸 / 接单状态。</summary>
        static DataGridViewRow Row(Form setup, string name)
        {
            // Matches column 0 against the printer name; returns null while that printer is not
            // listed yet.
            return F<DataGridView>(setup, "dgvPrinters").Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells[0].Value == name);
        }

        static void Join(DataGridViewRow r, string alias, string size, string state = "正常")
        {
            // Marks the row 已添加 with the given alias, size and state; the state defaults to 正常.
            r.Cells[1].Value = "已添加"; r.Cells[2].Value = alias; r.Cells[3].Value = size; r.Cells[4].Value = state;
        }

        /// <summary>
        /// The search counts as done once _searching is false and Photo-B is listed.
        /// </summary>
        static bool Searched(Form setup) { return !F<bool>(setup, "_searching") && Row(setup, "Photo-B") != null; }

        static Button Btn(Form d, string text)
        {
            // Finds a button by its caption, for dialogs whose buttons are not read from fields.
            return d.Controls.OfType<Button>().First(b => b.Text == text);
        }

        [Fact]
        public void FirstRunWizardFillsTheLoadedConfigAndTheProgramStartsOnIt()
        {
            string root = TestEnv.NewDir("wizard");
            // W111 sits under a 4寸 subfolder, so it only counts as an order in the grouped layout.
            Photos(Path.Combine(root, "4寸", "W111"), 2);
            // The saved config already has GapMm 5 and Photo-A; the wizard must keep the gap and
            // end with only the printers marked added.
            AppConfig.Save(new AppConfig
            {
                Margins = new MarginSettings { GapMm = 5 },
                Printers = new List<PrinterConfig> { new PrinterConfig { Name = "Photo-A", Alias = "一号机", SupportedSize = "5寸", Enabled = true } },
            });
            // stage 0 fills the folder page, stage 1 picks printers once the search ends, and
            // stage 2 waits for MainForm to list orders.
            int stage = 0;
            string seen = null;
            // After 60 s the main window closes anyway and any leftover modal is cancelled.
            DateTime until = DateTime.Now.AddSeconds(60);
            using (var t = new Timer { Interval = 50 })
            {
                t.Tick += (s, e) =>
                {
                    // The last visible form is the wizard, the main window or a dialog on top of
                    // it.
                    Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible);
                    if (f is SetupForm && stage == 0)
                    {
                        stage = 1;
                        F<TextBox>(f, "txtFolder").Text = root;
                        F<RadioButton>(f, "rbGrouped").Checked = true;
                        // The click is posted with BeginInvoke so that the tick returns before the
                        // wizard moves to its next page.
                        f.BeginInvoke((Action)F<Button>(f, "btnNext").PerformClick);
                    }
                    else if (f is SetupForm && stage == 1 && Searched(f))
                    {
                        stage = 2;
                        // Photo-A is unmarked, so it must not reach the saved config.
                        Row(f, "Photo-A").Cells[1].Value = "未添加";      // 只有「已添加」的写进配置
                        Join(Row(f, "Photo-B"), "二号机", "6寸");
                        f.BeginInvoke((Action)F<Button>(f, "btnFinish").PerformClick);
                    }
                    else if (f is MainForm && (F<List<OrderInfo>>(f, "_orders").Count > 0 || DateTime.Now > until))
                    {
                        // Records the orders as size/id and the printers that got cards, then
                        // closes without the exit prompt.
                        seen = string.Join(",", F<List<OrderInfo>>(f, "_orders").Select(o => o.Size + "/" + o.Id)) + "|"
                             + string.Join(",", F<Dictionary<PrinterConfig, Panel>>(f, "_printerCards").Keys.Select(p => p.Name));
                        typeof(MainForm).GetField("_exitConfirmed", Any).SetValue(f, true);
                        f.Close();
                    }
                    else if (f != null && f.Modal && f.AcceptButton is Button ok) f.DialogResult = ok.DialogResult;
                    else if (f != null && f.Modal && DateTime.Now > until) f.DialogResult = DialogResult.Cancel;
                };
                t.Start();
                // Main runs the message loop and only returns after the main window closes;
                // meanwhile the timer does all the work.
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }

            // W111 was found under 4寸, and only Photo-B got a card.
            Assert.Equal("4寸/W111|Photo-B", seen);
            AppConfig back = AppConfig.Load();
            Assert.Equal(root, back.ListeningFolder);
            Assert.True(back.FolderGroupedBySize);
            PrinterConfig p = Assert.Single(back.Printers);
            // Enabled is true because Join left the state at 正常.
            Assert.Equal(new object[] { "Photo-B", "二号机", "6寸", true }, new object[] { p.Name, p.Alias, p.SupportedSize, p.Enabled });
            Assert.Equal(5, back.Margins.GapMm);                         // 向导改的是读进来的那份配置，别的设置还在
        }

        [Fact]
        public void SettingsDialogsAreAppliedSavedAndReadBack()
        {
            string root2 = TestEnv.NewDir("grouped"), arch = TestEnv.NewDir("arch"), hist = TestEnv.NewDir("hist");
            // root2 uses the grouped layout, with order G1 under 5寸.
            Photos(Path.Combine(root2, "5寸", "G1"), 1);
            using (var st = new Station("5寸=S1:1"))
            {
                // Each dialog is filled only once; later ticks on the same dialog return null, so
                // Station falls back to accept or cancel.
                var done = new HashSet<Form>();
                st.Fill = d =>
                {
                    // A SetupForm is left alone until the search it starts on opening has
                    // finished.
                    if (done.Contains(d) || d is SetupForm && !Searched(d)) return null;   // 只设打印机：打开即自动搜索，搜完再填
                    done.Add(d);
                    if (d is SetupForm)
                    {
                        // Photo-A stays added but is set to 停用, which is saved as Enabled false.
                        Row(d, "Photo-A").Cells[4].Value = "停用";
                        Join(Row(d, "Photo-B"), "二号机", "6寸");
                        return F<Button>(d, "btnFinish");
                    }
                    if (d is PathSettingsForm)
                    {
                        F<TextBox>(d, "txtListen").Text = root2;
                        F<TextBox>(d, "txtArchive").Text = arch;
                        F<TextBox>(d, "txtHistory").Text = hist;
                        F<NumericUpDown>(d, "numKeepDays").Value = 30;
                        F<CheckBox>(d, "chkVoice").Checked = false;
                        F<RadioButton>(d, "rbGrouped").Checked = true;
                    }
                    if (d is MarginForm)
                    {
                        // With 四边统一 checked, a top of 2 sets all four sides to 2, as asserted
                        // below.
                        F<NumericUpDown>(d, "nudTop").Value = 2;      // 「四边统一」勾着：四边一起变
                        F<NumericUpDown>(d, "nudGap").Value = 4.5M;
                    }
                    if (d is ReportForm)
                    {
                        F<CheckBox>(d, "chkEnabled").Checked = true;
                        F<TextBox>(d, "txtHost").Text = "127.0.0.1";
                        F<NumericUpDown>(d, "numPort").Value = 18099;
                        // The surrounding spaces must be trimmed when the setting is saved.
                        F<TextBox>(d, "txtMachine").Text = " B-12号机 ";
                    }
                    // Path, margin and report dialogs are confirmed with their accept button.
                    return d.AcceptButton as Button;
                };
                st.Click("btnConfig");
                // Both printers have cards once the printer setup is done.
                Assert.Equal(new[] { "Photo-A", "Photo-B" }, st.Get<Dictionary<PrinterConfig, Panel>>("_printerCards").Keys.Select(p => p.Name));
                st.Click("btnStorage");
                // The new listening folder is rescanned: only G1 under root2's 5寸 folder remains,
                // and the station's own order is gone.
                Station.Pump(() => st.Orders.Count == 1 && st.Orders[0].Id == "G1" && !st.Get<bool>("_scanning"));
                Assert.Equal(hist, PrintHistoryStore.CurrentFolder);
                st.Click("btnMargin");
                st.Click("btnReport");
                // Only the first three titles are compared.
                Assert.Equal(new[] { "设置打印机 - 照片批量打印", "设置 - 存储位置 / 故障提醒", "设置留白 - 仅 3寸/4寸拼版" }, st.Dialogs.Take(3));
            }

            AppConfig back = AppConfig.Load();
            Assert.Equal(new[] { "Photo-A:False:5寸", "Photo-B:True:6寸" }, back.Printers.Select(p => p.Name + ":" + p.Enabled + ":" + p.SupportedSize));
            Assert.Equal(new object[] { root2, arch, hist, 30, true, false, true },
                new object[] { back.ListeningFolder, back.ArchiveFolder, back.HistoryFolder, back.HistoryKeepDays, back.FolderGroupedBySize, back.Alerts.VoiceEnabled, back.Alerts.PopupEnabled });
            Assert.Equal(new[] { 2.0, 2, 2, 2, 4.5 }, new[] { back.Margins.LeftMm, back.Margins.RightMm, back.Margins.TopMm, back.Margins.BottomMm, back.Margins.GapMm });
            // The host stays as entered, the port is 18099 and the machine name comes back
            // trimmed.
            Assert.Equal(new object[] { true, false, "127.0.0.1", 18099, "B-12号机" },
                new object[] { back.Report.Enabled, back.Report.HostEnabled, back.Report.HostUrl, back.Report.Port, back.Report.MachineName });
        }

        [Fact]
        public void PrinterOnlySetupRefusesAJoinedPrinterWithoutSizeAndNoThenCancelKeepsThePrinters()
        {
            using (var st = new Station("5寸=S2:1"))
            {
                // stage 0 tries Photo-B added with empty alias and size; stage 1 retries with both
                // printers unmarked; after that the still-open setup is cancelled.
                int stage = 0;
                st.Fill = d =>
                {
                    // The 提示 prompt is answered with its cancel button, meaning no.
                    if (d.Text == "提示") return d.CancelButton as Button;           // 「尚未添加任何打印机，仍要保存设置吗？」→ 否
                    if (!(d is SetupForm) || !Searched(d) || stage > 1) return null;  // 之后：按过仍开着 → 取消
                    if (stage++ == 0) Join(Row(d, "Photo-B"), "", "");                 // 已添加却没选尺寸
                    else { Row(d, "Photo-A").Cells[1].Value = "未添加"; Row(d, "Photo-B").Cells[1].Value = "未添加"; }
                    return F<Button>(d, "btnFinish");
                };
                st.Click("btnConfig");

                // The order is setup, the refusal 还不能保存, setup again, then the prompt answered no.
                Assert.Equal(new[] { "设置打印机 - 照片批量打印", "还不能保存", "设置打印机 - 照片批量打印", "提示" }, st.Dialogs.Take(4));
                // Cancelling keeps the original config, with Photo-A as the only printer and the
                // only card.
                Assert.Equal("Photo-A", Assert.Single(st.Get<AppConfig>("_cfg").Printers).Name);
                Assert.Single(st.Get<Dictionary<PrinterConfig, Panel>>("_printerCards"));
            }
        }

        [Fact]
        public void SwitchingOnlyTheFolderLayoutRescansTheSameRoot()
        {
            using (var st = new Station("5寸=F1:1"))
            {
                // In the flat layout W2 under 4寸 is not an order, so at first the station still
                // has one order.
                Photos(Path.Combine(st.Root, "4寸", "W2"), 1);                    // 平铺时不算订单
                // Only the layout radio changes; the folder stays the same and the dialog is
                // accepted by default.
                st.Fill = d => { if (d is PathSettingsForm) F<RadioButton>(d, "rbGrouped").Checked = true; return null; };
                st.Click("btnStorage");
                Station.Pump(() => st.Orders.Count == 2 && !st.Get<bool>("_scanning"));
                Assert.Equal("F1,W2", string.Join(",", st.Orders.Select(o => o.Id).OrderBy(x => x)));
                // The listening folder saved to disk is still the station's root.
                Assert.Equal(st.Root, AppConfig.Load().ListeningFolder);
            }
        }

        // 存储位置的目录规则：{L} = 监听目录，{P} = 它的上一级
        [Theory]
        [InlineData("", "", false, null)]
        [InlineData("{L}/4寸/old", "", false, null)]
        [InlineData("{L}/4寸/old", "", true, "落在了监听目录的「4寸」")]
        [InlineData("{L}/5寸=1/old", "", false, "落在了监听目录的「5寸=1」")]
        [InlineData("{L}/", "", false, "「归档目录」不能和「监听目录」相同")]
        [InlineData("{P}/a", "{P}/a/b", false, "不能互相嵌套")]
        [InlineData("{P}", "/elsewhere", false, "「监听目录」不能放在归档或原图备份目录里面")]
        [InlineData("old", "", false, "「归档目录」要填完整路径")]
        public void StorageFoldersMustNotOverlapOrLandWhereOrdersAreScanned(string archive, string backup, bool grouped, string error)
        {
            // l is a fresh listening folder; {L} and {P} in the data become l and its parent.
            string l = TestEnv.NewDir("listen"), parent = Path.GetDirectoryName(l);
            using (var f = new PathSettingsForm(new AppConfig { ListeningFolder = l }))
            {
                F<TextBox>(f, "txtArchive").Text = archive.Replace("{L}", l).Replace("{P}", parent);
                F<TextBox>(f, "txtBackup").Text = backup.Replace("{P}", parent);
                F<RadioButton>(f, "rbGrouped").Checked = grouped;
                var args = new object[1];
                // ValidateAll takes the message as a by-reference parameter; Invoke writes it back
                // into args[0].
                bool ok = (bool)typeof(PathSettingsForm).GetMethod("ValidateAll", Any).Invoke(f, args);
                Assert.Equal(error == null, ok);
                // Only part of the message is checked, so the wording around it may change.
                if (error != null) Assert.Contains(error, (string)args[0]);
            }
        }

        static void Xdo(string args)
        {
            // Waits for xdotool to exit so that each mouse step is done before the next check.
            using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false })) p.WaitForExit();
        }

        static void Until(Func<bool> done)
        {
            DateTime t0 = DateTime.Now;
            // Waits about 1 s at most and never fails, because the condition also becomes true
            // once time runs out.
            Station.Pump(() => done() || DateTime.Now > t0.AddSeconds(1));
        }

        static int NewPdfs(DateTime since)
        {
            // Counts PDFs written since the given time, or 0 if the folder does not exist.
            return Directory.Exists(PdfDir) ? Directory.GetFiles(PdfDir, "*.pdf").Count(f => File.GetLastWriteTime(f) >= since) : 0;
        }

        [Fact]
        public void PrinterCardsToggleReorderByDragSwitchLayoutAndPrintTheNozzleCheck()
        {
            using (var st = new Station(cfg => cfg.Printers.Add(new PrinterConfig { Name = "Photo-B", Alias = "二号机", SupportedSize = "6寸", Enabled = true })))
            {
                var cards = st.Get<Dictionary<PrinterConfig, Panel>>("_printerCards").ToDictionary(kv => kv.Key.Name, kv => kv.Value);
                // Disables Photo-A through its card's toggle button.
                st.Click(cards["Photo-A"], "toggle");                          // 停用一号机

                // 真鼠标（xdotool）按住二号机卡片拖到一号机左半边再松开；启动时的更新提示弹窗会吞掉鼠标，没拖成就再拖
                for (int i = 0; i < 5 && st.Get<AppConfig>("_cfg").Printers[0].Name == "Photo-A"; i++)
                {
                    // Drags from 80,14 on Photo-B's card to 10,14 on Photo-A's card, its left
                    // half, so B lands before A.
                    Point from = cards["Photo-B"].PointToScreen(new Point(80, 14)), to = cards["Photo-A"].PointToScreen(new Point(10, 14));
                    Xdo("mousemove " + from.X + " " + from.Y + " mousedown 1");
                    // Each step waits up to 1 s for MainForm's _dragArmed or _dragging flag before
                    // moving on.
                    Until(() => st.Get<bool>("_dragArmed"));
                    Xdo("mousemove " + to.X + " " + to.Y);
                    Until(() => st.Get<bool>("_dragging"));
                    Xdo("mouseup 1");
                    Until(() => !st.Get<bool>("_dragging"));
                }

                st.Get<CheckBox>("chkPrinterGrid").Checked = true;
                st.Get<CheckBox>("chkHideOverlay").Checked = true;
                Control flp = st.Get<Control>("flpPrinters");
                // GridMode is read by reflection from the printer panel, and HideOverlay from a
                // static field of MainForm's nested picture box.
                Assert.True((bool)flp.GetType().GetProperty("GridMode").GetValue(flp));
                Assert.True((bool)typeof(MainForm).GetNestedType("OverlayPictureBox", BindingFlags.NonPublic).GetField("HideOverlay").GetValue(null));

                // Starts one second early so that a PDF written within the same second still
                // counts.
                DateTime start = DateTime.Now.AddSeconds(-1);
                cards["Photo-A"].ContextMenuStrip.Items[0].PerformClick();    // 右键「打印喷嘴检查页」
                Station.Pump(() => st.Dialogs.Contains("已发送"), 30000);
                Station.Pump(() => NewPdfs(start) > 0, 60000);                   // 别的进程也在往 ~/PDF 打：只认发出后新出现的
            }

            AppConfig back = AppConfig.Load();
            // Photo-B now comes first and Photo-A is saved disabled; the grid and overlay switches
            // were saved as well.
            Assert.Equal(new[] { "Photo-B:True", "Photo-A:False" }, back.Printers.Select(p => p.Name + ":" + p.Enabled));
            Assert.True(back.PrinterGridLayout);
            Assert.True(back.HidePhotoOverlay);
        }

        [Fact]
        public void HistoryListsTheRecordAndLogOfAPrintedOrderSearchesPicksALogDayAndClears()
        {
            using (var st = new Station("5寸=HX7:2"))
            {
                // An older day's log file in PrintEngine.LogFolder with a line for HX7.
                File.WriteAllText(Path.Combine(PrintEngine.LogFolder, "print-2020-01-02.log"), "2020-01-02 10:00:00 订单 [HX7] 旧日志\r\n");
                // A finished history record for another order, QQ1, so the unfiltered list shows
                // two orders.
                PrintHistoryStore.End(PrintHistoryStore.Begin(new OrderInfo { Id = "QQ1", Size = "6寸" }, "Photo-B", "二号机", 1), "打印结束", 1, 0, null);
                OrderInfo o = st.Order("HX7");
                st.Select(o);
                st.Click("btnPhotoPrint");
                // HX7 prints both photos in test mode and ends as 已完成, adding its own history
                // record.
                Station.Pump(() => o.Status == "已完成", 30000);

                // waits counts the ticks spent in stage 1 while the search has not applied yet.
                int stage = 0, waits = 0;
                string rows = null, log = null, found = null, oldDay = null, cleared = null, run = null;
                st.Fill = d =>
                {
                    if (d.GetType().Name != "HistoryForm") return null;
                    var grid = F<DataGridView>(d, "_grid");
                    // Joins the distinct id:ok:status values of the grid rows, so an order's
                    // repeated rows appear once.
                    Func<string> list = () => string.Join(",", grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["colId"].Value + ":" + r.Cells["colOk"].Value + ":" + r.Cells["colStatus"].Value).Distinct());
                    switch (stage++)
                    {
                        case 0:
                            rows = list();
                            DataGridViewRow mine = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells["colId"].Value == "HX7");
                            if (mine != null) mine.Selected = true;                     // 日志只留这一单的行
                            log = F<TextBox>(d, "_boxLog").Text;
                            F<TextBox>(d, "_txtSearch").Text = "x7";                  // 300 ms 防抖后才查
                            return null;
                        case 1:
                            // Stays in stage 1 while the list is unchanged, for up to 40 ticks of
                            // 50 ms, which covers the debounce.
                            if (list() == rows && ++waits < 40) { stage = 1; return null; }
                            found = list();
                            ComboBox day = F<ComboBox>(d, "_cmbLogDay");
                            // Picks the older log day by its text among the combo's items.
                            day.SelectedIndex = day.Items.Cast<object>().Select(x => x.ToString()).ToList().IndexOf("2020-01-02");
                            oldDay = F<TextBox>(d, "_boxLog").Text;
                            // Pressing 清空历史 opens a confirmation, which Station accepts by
                            // default.
                            return Btn(d, "清空历史");
                        case 2:
                            cleared = list();
                            // Switches the source while the x7 search stays, so this run's HX7
                            // shows with its order status.
                            F<ComboBox>(d, "_cmbSource").SelectedIndex = 1;                // 本次运行订单（仍按 x7 搜）
                            run = list();
                            return Btn(d, "关闭");
                    }
                    return null;
                };
                st.Click("btnHistory");

                Assert.Contains("HX7:2:打印结束", rows);
                Assert.Contains("QQ1:1:打印结束", rows);
                // The x7 search must keep only HX7, which shows a case-insensitive match on part
                // of the id.
                Assert.Equal("HX7:2:打印结束", found);
                // With HX7's row selected, every log line mentions HX7.
                Assert.All(log.Trim().Split('\n'), l => Assert.Contains("HX7", l));
                Assert.Contains("旧日志", oldDay);
                Assert.Equal("", cleared);
                Assert.Equal("HX7:2:已完成", run);
                // The store itself is empty after the clear, not just the grid.
                Assert.Empty(PrintHistoryStore.Query(null, null, 10));
                // The history window title comes from pressing 清空历史 and from pressing 关闭; the two
                // titles between come from dialogs that the clear opens.
                Assert.Equal(new[] { "查看历史 - 打印记录", "清空历史", "查看历史", "查看历史 - 打印记录" }, st.Dialogs.Skip(st.Dialogs.Count - 4));
            }
        }
    }
}
