/*
 * Builds a real MainForm over a temporary listening folder of generated JPEG orders so that tests
 * can drive it step by step. A WinForms timer answers each modal dialog: Fill may set controls and
 * pick a button; otherwise the accept button is pressed, or cancel if the dialog is still open
 * after a press. Each dialog title is logged in Dialogs. Get and Select reach MainForm's private
 * members by reflection, and Pump runs the message loop until a condition holds. Dispose marks the
 * exit as confirmed so that closing raises no prompt, and turns PrintEngine test mode off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Printer.Tests
{
    /// <summary>主窗口 + 临时监听目录；付费账号只在这里由测试代码设置。所有弹窗按默认按钮回答，并记下标题。</summary>
    internal sealed class Station : IDisposable
    {
        public readonly MainForm Form;
        public readonly string Root;
        public readonly List<string> Dialogs = new List<string>();
        /// <summary>
        /// Checks for a dialog every 50 ms; it keeps firing inside a modal loop, because that loop
        /// still dispatches messages.
        /// </summary>
        readonly System.Windows.Forms.Timer _answer = new System.Windows.Forms.Timer { Interval = 50 };
        /// <summary>弹窗开着时每轮先问它：填好控件，返回要按的按钮；null = 按默认按钮。</summary>
        public Func<Form, Button> Fill;
        /// <summary>
        /// Dialogs whose button has been clicked once; if one is still open on a later tick, its
        /// validation kept it open and it gets its cancel button.
        /// </summary>
        readonly HashSet<Form> _pressed = new HashSet<Form>();
        /// <summary>
        /// True while a click is queued through BeginInvoke, so later ticks do not press again
        /// before it runs.
        /// </summary>
        bool _posted;

        /// <param name="orders">"3寸=R1:6" = 订单目录名 + 照片张数</param>
        public Station(params string[] orders) : this(null, orders) { }

        /// <param name="setup">建窗前再改一下配置（如按尺寸分目录）</param>
        public Station(Action<AppConfig> setup, params string[] orders)
        {
            Root = TestEnv.NewDir("orders");
            foreach (string spec in orders)
            {
                // The spec '3寸=R1:6' makes folder '3寸=R1' holding 01.jpg to 06.jpg.
                string dir = Path.Combine(Root, spec.Split(':')[0]);
                Directory.CreateDirectory(dir);
                for (int i = 1; i <= int.Parse(spec.Split(':')[1]); i++)
                    using (var b = new Bitmap(90, 60))
                    {
                        // The red channel is 40*i % 255, so the photos differ: i=1 gives 40 and
                        // i=7 gives 25.
                        using (var g = Graphics.FromImage(b)) g.Clear(Color.FromArgb(40 * i % 255, 120, 200));
                        b.Save(Path.Combine(dir, i.ToString("00") + ".jpg"), ImageFormat.Jpeg);
                    }
            }
            var cfg = new AppConfig
            {
                ListeningFolder = Root,
                Printers = new List<PrinterConfig> { new PrinterConfig { Name = "Photo-A", Alias = "一号机", SupportedSize = "5寸", Enabled = true } },
                Account = new AccountInfo { Phone = "13800000000", LoggedIn = true, IsFree = true, IsEnabled = true },
            };
            // Runs before the form is built, so MainForm starts on the changed config.
            if (setup != null) setup(cfg);
            PrintEngine.TestMode = true;
            // Sheet counters start from zero for each station, so TestPrintCount counts only this
            // test.
            PrintEngine.ResetTestCounters();
            _answer.Tick += (s, e) =>
            {
                // 只答最里层的弹窗；Fill 可先填好控件并指定要按的按钮
                Form d = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && f.DialogResult == DialogResult.None);
                if (d == null || _posted) return;
                Button ok = Fill == null ? null : Fill(d);
                if (ok == null) ok = (_pressed.Contains(d) ? d.CancelButton : d.AcceptButton) as Button;   // 点过仍开着（校验没过）就取消，不卡住测试
                if (ok == null) return;
                if (d.Text != "检查更新") Dialogs.Add(d.Text);   // 启动时的更新检查与本测试无关
                DialogResult r = ok.DialogResult;
                // A button that carries a DialogResult closes the dialog when that result is set;
                // the else branch handles buttons that validate first and close the dialog
                // themselves.
                if (r != DialogResult.None) d.DialogResult = r;
                else { _posted = true; d.BeginInvoke((Action)delegate { _posted = false; _pressed.Add(d); ok.PerformClick(); }); }   // 先校验再自己关窗的按钮
            };
            _answer.Start();
            Form = new MainForm(cfg);
            Form.Show();
            // Waits until every order folder is listed and the scan has finished.
            Pump(() => Orders.Count == orders.Length && !Get<bool>("_scanning"));
        }

        public List<OrderInfo> Orders { get { return Get<List<OrderInfo>>("_orders"); } }
        public OrderInfo Order(string id) { return Orders.Single(o => o.Id == id); }

        public T Get<T>(string field)
        {
            // An unknown field name throws, because GetField then returns null.
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public void Select(OrderInfo o)
        {
            // Calls the private SelectOrder with the order and true.
            typeof(MainForm).GetMethod("SelectOrder", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { o, true });
        }

        /// <summary>一次失败的打印留下的样子：这些页打完、这些页失败，订单「异常处理」绑在一号机上。</summary>
        public void Failed(OrderInfo o, int[] done, int[] failed)
        {
            foreach (PhotoPage p in o.Pages)
                p.Status = done.Contains(p.Index) ? "打印完成" : failed.Contains(p.Index) ? "打印失败" : "就绪";
            o.Status = "失败";
            o.Problem = "测试模式：模拟出片失败";
            o.PrinterName = "Photo-A";
            Select(o);
        }

        /// <summary>照片区里放着这张照片的卡片。</summary>
        public Control CardOf(PhotoPage p)
        {
            // Each card's Tag has a public Photos field listing its pages; the first card whose
            // list contains p is returned.
            return Get<Control>("flpPhotos").Controls.Cast<Control>()
                .First(c => c.Tag != null && ((List<PhotoPage>)c.Tag.GetType().GetField("Photos").GetValue(c.Tag)).Contains(p));
        }

        public void Click(Control parent, string name) { ((Button)parent.Controls[name]).PerformClick(); }
        public void Click(string field) { Get<Button>(field).PerformClick(); }

        public static void Pump(Func<bool> done, int ms = 20000)
        {
            DateTime until = DateTime.Now.AddMilliseconds(ms);
            // Processes messages every 20 ms until done holds or ms elapse (20 s by default).
            while (!done() && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // Checks done once more, so a timeout fails the test instead of passing silently.
            Assert.True(done(), "timed out");
        }

        public void Dispose()
        {
            // Sets _exitConfirmed first so that Close goes through without a confirmation dialog.
            typeof(MainForm).GetField("_exitConfirmed", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, true);
            Form.Close();
            Form.Dispose();
            _answer.Dispose();
            PrintEngine.TestMode = false;
        }
    }
}
