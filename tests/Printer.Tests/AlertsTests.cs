/*
 * Tests the printer fault alerts by feeding status rounds straight into MainForm's private
 * ApplyPrinterStatus, with the real status timer stopped, and checks popup windows and spoken
 * alerts. Speech is observed by redirecting Console.Error, where SpeechSynthesizer.Speak writes
 * each sentence as one line. A second test checks how the photo grid wraps an order's cards into
 * rows and scrolls to the last card.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Printer.Tests
{
    /// <summary>打印机故障提醒（逐台窗口 + 语音，经程序自己的状态轮 ApplyPrinterStatus）与照片网格排版。</summary>
    public class AlertsTests
    {
        const BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Builds one status round with a single known printer, Photo-A, that has one job, using
        /// the given offline flag and error text. Names are matched case-insensitively.
        /// </summary>
        static void Round(Station st, bool offline, string error)
        {
            var now = new Dictionary<string, PrinterLiveState>(StringComparer.OrdinalIgnoreCase)
            {
                ["Photo-A"] = new PrinterLiveState { Name = "Photo-A", Known = true, Offline = offline, Error = error, JobCount = 1 }
            };
            typeof(MainForm).GetMethod("ApplyPrinterStatus", Priv).Invoke(st.Form, new object[] { now });
        }

        static List<string> Popups()
        {
            // Collects the label texts that start with the printer alias from open, undisposed
            // forms titled as printer-fault popups.
            return Application.OpenForms.Cast<Form>().Where(f => f.Text == "打印机异常" && !f.IsDisposed)
                .SelectMany(f => f.Controls.OfType<Label>()).Select(l => l.Text).Where(t => t.StartsWith("一号机")).ToList();
        }

        static int Spoken(StringWriter err, string line)
        {
            // Counts whole stderr lines equal to the sentence. Trim lets lines ending in \r still
            // match.
            return err.ToString().Split('\n').Count(l => l.Trim() == line);
        }

        [Fact]
        public void AFaultyPrinterWithWorkGetsItsPopupAndOneSpokenAlertAndRecoveryRemovesBoth()
        {
            using (var st = new Station())
            {
                // 只让测试喂状态：停掉每 2 秒查真实 CUPS 队列的定时器
                st.Get<System.Windows.Forms.Timer>("_printerStatusTimer").Stop();
                // Waits until no status query is in flight, so a real status round cannot
                // overwrite the ones the test feeds.
                Station.Pump(() => !st.Get<bool>("_queryingStatus"));
                Application.DoEvents();   // 已查完、还在消息队列里的那一轮先跑掉
                var err = new StringWriter();
                TextWriter oldErr = Console.Error;
                // The captured writer is synchronized because speech may be written from a thread
                // other than the test's.
                Console.SetError(TextWriter.Synchronized(err));
                try
                {
                    const string line = "打印机 一号机 脱机 / 卡纸, 门未关，请尽快处理";
                    // 本机在这台机器上没活：不弹窗、不播报
                    Round(st, true, "paper jam, Door Open");
                    // Waits 1.5 seconds, so any asynchronous speech would have shown up before
                    // asserting that there is none.
                    Thread.Sleep(1500);
                    Assert.Empty(Popups());
                    Assert.Equal(0, Spoken(err, line));

                    // SetBusy marks Photo-A as having work. The same fault is only reported after
                    // this.
                    typeof(MainForm).GetMethod("SetBusy", Priv).Invoke(st.Form, new object[] { "Photo-A", true });
                    Round(st, true, "paper jam, Door Open");
                    Assert.Equal(new[] { "一号机 脱机 / 卡纸, 门未关" }, Popups());
                    // Speech may arrive late, so the test pumps for up to 5 seconds until exactly
                    // one line is spoken.
                    Station.Pump(() => Spoken(err, line) == 1, 5000);

                    // 2 秒后的下一轮：同一故障 60 秒内不再报，窗口仍只有一个
                    Round(st, true, "paper jam, Door Open");
                    Thread.Sleep(1500);
                    Assert.Equal(1, Spoken(err, line));
                    Assert.Single(Popups());

                    // 恢复：窗口关掉，记录清掉——再坏一次又立即报
                    Round(st, false, null);
                    Assert.Empty(Popups());
                    Round(st, true, "paper jam, Door Open");
                    // The recovery round cleared the record of the fault, so the same fault is
                    // spoken again at once, for a total of two lines.
                    Station.Pump(() => Spoken(err, line) == 2, 5000);
                    Round(st, false, null);
                    Assert.Empty(Popups());
                }
                finally { Console.SetError(oldErr); }
            }
        }

        [Fact]
        public void ThePhotoGridWrapsAnOrdersCardsIntoRowsAndScrollsToTheLast()
        {
            using (var st = new Station("5寸=G1:12"))
            {
                st.Select(st.Order("G1"));
                var grid = st.Get<ScrollableControl>("flpPhotos");
                List<Control> cards = grid.Controls.Cast<Control>().ToList();
                Assert.Equal(10, cards.Count);   // 第一批 PhotoBatchSize 张

                // The step is the distance between the left edges of neighbouring cards. For
                // example, a 160-wide card with 4 px margins on each side gives 168. A 700-wide
                // display then fits 4 cards (672) but not 5 (840).
                int step = cards[0].Width + cards[0].Margin.Horizontal;
                // Cards with the same Top form one row. GroupBy keeps first-appearance order, so
                // rows follow the Controls order.
                List<List<Control>> rows = cards.GroupBy(c => c.Top).Select(g => g.ToList()).ToList();
                Assert.True(rows.Count >= 2, "cards not wrapped");
                int perRow = rows[0].Count;
                // 一行放得下几张就放几张，再多一张就出界
                Assert.True(perRow * step <= grid.DisplayRectangle.Width && (perRow + 1) * step > grid.DisplayRectangle.Width);
                for (int r = 0; r < rows.Count; r++)
                {
                    // 按 Controls 顺序从左到右，每行从同一左缘起，行与行按最高卡片往下排
                    Assert.True(r == rows.Count - 1 ? rows[r].Count <= perRow : rows[r].Count == perRow);
                    for (int i = 0; i < rows[r].Count; i++)
                    {
                        // The Controls index r * perRow + i must be the card at column i of row r.
                        Assert.Same(cards[r * perRow + i], rows[r][i]);
                        Assert.Equal(cards[0].Left + i * step, rows[r][i].Left);
                    }
                    if (r > 0)
                        Assert.Equal(rows[r - 1].Max(c => c.Bottom + c.Margin.Vertical), rows[r][0].Top);
                }

                // 程序自己的「滚到某张」：最后一张整张落在可见区里
                Assert.True(grid.VerticalScroll.Visible);
                // ScrollPhotosTo takes the index of a card.
                typeof(MainForm).GetMethod("ScrollPhotosTo", Priv).Invoke(st.Form, new object[] { cards.Count - 1 });
                Assert.True(cards.Last().Top >= 0 && cards.Last().Bottom <= grid.ClientSize.Height);
                // The first card is now above the visible area, which shows the grid really
                // scrolled.
                Assert.True(cards[0].Top < 0);
            }
        }
    }
}
