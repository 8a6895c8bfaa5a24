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
    /// <summary>补打失败 / 重打相纸 / 跳过 / 插队，全部从程序自己搭起的 MainForm 的按钮走（测试模式，不出纸）。</summary>
    public class ReprintTests
    {
        /// <summary>主窗口 + 临时监听目录；付费账号只在这里由测试代码设置。所有弹窗按默认按钮回答，并记下标题。</summary>
        sealed class Station : IDisposable
        {
            public readonly MainForm Form;
            public readonly string Root;
            public readonly List<string> Dialogs = new List<string>();
            readonly System.Windows.Forms.Timer _answer = new System.Windows.Forms.Timer { Interval = 50 };

            /// <param name="orders">"3寸=R1:6" = 订单目录名 + 照片张数</param>
            public Station(params string[] orders)
            {
                Root = TestEnv.NewDir("orders");
                foreach (string spec in orders)
                {
                    string dir = Path.Combine(Root, spec.Split(':')[0]);
                    Directory.CreateDirectory(dir);
                    for (int i = 1; i <= int.Parse(spec.Split(':')[1]); i++)
                        using (var b = new Bitmap(90, 60))
                        {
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
                PrintEngine.TestMode = true;
                PrintEngine.ResetTestCounters();
                _answer.Tick += (s, e) =>
                {
                    foreach (Form d in Application.OpenForms.Cast<Form>().ToArray())
                        if (d.Modal && d.Visible && d.DialogResult == DialogResult.None && d.AcceptButton is Button ok)
                        {
                            if (d.Text != "检查更新") Dialogs.Add(d.Text);   // 启动时的更新检查与本测试无关
                            d.DialogResult = ok.DialogResult;
                        }
                };
                _answer.Start();
                Form = new MainForm(cfg);
                Form.Show();
                Pump(() => Orders.Count == orders.Length && !Get<bool>("_scanning"));
            }

            public List<OrderInfo> Orders { get { return Get<List<OrderInfo>>("_orders"); } }
            public OrderInfo Order(string id) { return Orders.Single(o => o.Id == id); }

            public T Get<T>(string field)
            {
                return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
            }

            public void Select(OrderInfo o)
            {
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
                return Get<Control>("flpPhotos").Controls.Cast<Control>()
                    .First(c => c.Tag != null && ((List<PhotoPage>)c.Tag.GetType().GetField("Photos").GetValue(c.Tag)).Contains(p));
            }

            public void Click(Control parent, string name) { ((Button)parent.Controls[name]).PerformClick(); }
            public void Click(string field) { Get<Button>(field).PerformClick(); }

            public static void Pump(Func<bool> done, int ms = 20000)
            {
                DateTime until = DateTime.Now.AddMilliseconds(ms);
                while (!done() && DateTime.Now < until)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                Assert.True(done(), "timed out");
            }

            public void Dispose()
            {
                typeof(MainForm).GetField("_exitConfirmed", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, true);
                Form.Close();
                Form.Dispose();
                _answer.Dispose();
                PrintEngine.TestMode = false;
            }
        }

        static string[] Statuses(OrderInfo o) { return o.Pages.Select(p => p.Status).ToArray(); }

        [Fact]
        public void ReprintFailedPairsOnlyTheFailedPhotosAndLogsItOnTheCard()
        {
            using (var st = new Station("3寸=R1:6"))
            {
                OrderInfo o = st.Order("R1");
                st.Failed(o, done: new[] { 1, 4 }, failed: new[] { 2, 3 });
                st.Click("btnReprintFailed");

                Assert.Equal(new[] { "打印完成", "打印完成", "打印完成", "打印完成", "就绪", "就绪" }, Statuses(o));
                Assert.Equal(1, PrintEngine.TestPrintCount("Photo-A"));   // 两张失败页拼一张相纸，已打印的没重打
                Assert.Equal("就绪", o.Status);                          // 剩下的照片照常排队
                Assert.Null(o.Problem);
                Assert.Equal("成功", ReprintLogStore.Recent(o, o.Pages[2], st.Root, 2).Single().Result);
                Assert.Contains("一号机", st.CardOf(o.Pages[2]).Controls["repLog"].Text);
                Assert.Empty(st.Dialogs);
            }
        }

        [Fact]
        public void ReprintSheetPrintsThatSheetWholeAfterConfirming()
        {
            using (var st = new Station("3寸=R2:4"))
            {
                OrderInfo o = st.Order("R2");
                st.Failed(o, done: new[] { 1, 2 }, failed: new[] { 3, 4 });
                st.Click(st.CardOf(o.Pages[0]), "reprint");

                Assert.Equal(new[] { "重打" }, st.Dialogs);               // 已打印过的照片会重新出片：先确认
                Assert.Equal(1, PrintEngine.TestPrintCount("Photo-A"));
                Assert.Equal(new[] { "打印完成", "打印完成", "打印失败", "打印失败" }, Statuses(o));
                Assert.Single(ReprintLogStore.Recent(o, o.Pages[1], st.Root, 2));
                Assert.Equal("失败", o.Status);
            }
        }

        [Fact]
        public void SkipSettlesTheOrderAndRestoreBringsItBack()
        {
            using (var st = new Station("5寸=R3:3"))
            {
                OrderInfo o = st.Order("R3");
                st.Failed(o, done: new[] { 1, 3 }, failed: new[] { 2 });
                st.Click(st.CardOf(o.Pages[1]), "skip");

                Assert.Equal("已跳过", o.Pages[1].Status);
                Assert.Equal("已完成", o.Status);
                Assert.True(o.FolderRemovedByArchive);
                Assert.Equal(0, PrintEngine.TestPrintCount("Photo-A"));

                st.Click("btnRestore");
                Assert.Equal("就绪", o.Status);
                Assert.All(o.Pages, p => Assert.Equal("就绪", p.Status));
                Assert.True(File.Exists(Path.Combine(st.Root, "5寸=R3", "02.jpg")));
            }
        }

        [Fact]
        public void PrintSelectedOnABusyPrinterJumpsInAfterTheCurrentSheet()
        {
            using (var st = new Station("5寸=R4A:8", "5寸=R4B:1"))
            {
                OrderInfo a = st.Order("R4A"), b = st.Order("R4B");
                a.LastChangedAt = DateTime.Now.AddSeconds(-31);          // A 已过 30 秒静默期；B 仍「待处理」，自动打印不接它
                st.Click("btnPrintAll");
                Station.Pump(() => a.Pages.Any(p => p.Status == "打印完成"));

                // B 出片期间每 20 毫秒记一次 A 已打印的张数
                var aDoneWhileB = new HashSet<int>();
                using (var probe = new System.Windows.Forms.Timer { Interval = 20 })
                {
                    probe.Tick += (s, e) => { if (b.Pages[0].Status == "正在打印") aDoneWhileB.Add(a.Pages.Count(p => p.Status == "打印完成")); };
                    probe.Start();
                    st.Select(b);
                    st.Click("btnMultiSelect");
                    Control bar = st.Get<Control>("_multiBar");
                    st.Click(bar, "selAll");
                    st.Click(bar, "selPrint");
                    Assert.Equal(new[] { "打印选中照片", "打印选中：选择插队打印机" }, st.Dialogs);
                    Station.Pump(() => b.Status == "已完成");
                }
                Station.Pump(() => a.Status == "已完成");
                Assert.InRange(aDoneWhileB.Single(), 1, 7);             // A 停在门闸前不动，B 插在 A 的两张相纸之间
                Assert.Equal(9, PrintEngine.TestPrintCount("Photo-A"));
                Assert.Empty(st.Get<System.Collections.IList>("_jumpQueue"));
                Assert.Empty(st.Get<HashSet<string>>("_jumpBusy"));
            }
        }

        [Fact]
        public void PruneKeepsTheSavedStateOfAWebpOrder()
        {
            string root = TestEnv.NewDir("orders");
            string dir = Path.Combine(root, "5寸=W1");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "01.webp"), new byte[] { 1 });
            OrderStateStore.Record(new OrderInfo { Id = "W1", FolderPath = dir, Status = "失败", Problem = "x", Remark = "加急" }, root);

            OrderStateStore.Prune(root);
            var back = new OrderInfo { Id = "W1", FolderPath = dir };
            OrderStateStore.Apply(back, root);
            Assert.Equal("加急", back.Remark);
        }
    }
}
