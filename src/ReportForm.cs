/*
 * Shows a modal settings dialog that loads the Report section of an AppConfig into its controls
 * and writes it back only when saving passes its checks. The constructor builds every control at
 * fixed coordinates and then loads the config. Most input changes call RefreshPreview, which
 * rebuilds the address label and locks or unlocks the host box. In host mode the address comes
 * from the best-ranked local IPv4 address that LocalIpChoices finds. Otherwise it comes from the
 * typed host text passed through PrintReporter.NormalizeBase. The connection test runs on a pool
 * thread and posts its result back to the form with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Printer
{
    /// <summary>
    /// 「后台查询」设置窗口。
    ///
    ///   方案 A：一台电脑兼任主机（接收其它电脑的上报 + 提供网页）。
    ///   其它电脑只勾「启用上报」并填这台电脑的 IP。
    /// </summary>
    public class ReportForm : Form
    {
        /// <summary>
        /// The config the dialog edits in place: LoadFromConfig reads its Report section, and
        /// SaveAndClose writes fields straight into that same object, so the caller sees changes
        /// only after an OK result.
        /// </summary>
        private readonly AppConfig _cfg;
        /// <summary>
        /// Both check boxes feed RefreshPreview; chkHost also decides whether the host box is
        /// read-only and which address CurrentUrl builds.
        /// </summary>
        private CheckBox chkEnabled, chkHost;
        private TextBox txtHost, txtMachine, txtFolder;
        /// <summary>
        /// Kept as a field so RefreshPreview can show it only while this computer is the host.
        /// </summary>
        private Button btnIp;
        private NumericUpDown numPort, numRetain;
        /// <summary>
        /// lblUrl is created late in BuildUi, and RefreshPreview uses its null state to tell that
        /// the controls are not all built yet.
        /// </summary>
        private Label lblUrl, lblStatus, lblHint;

        /// <summary>
        /// BuildUi must run before LoadFromConfig, because loading sets control values and raises
        /// change events that use every control.
        /// </summary>
        public ReportForm(AppConfig cfg)
        {
            _cfg = cfg;
            BuildUi();
            LoadFromConfig();
        }

        private void BuildUi()
        {
            Text = "后台查询 - 局域网统一查询（方案 A：一台电脑兼任主机）";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Microsoft YaHei", 9f);
            BackColor = ColorTranslator.FromHtml("#f4f6fa");
            // All controls use absolute pixel positions inside this fixed client size, and the
            // border style prevents resizing, so moving or adding a control means adjusting
            // neighbouring coordinates by hand.
            ClientSize = new Size(760, 632);

            var ink   = ColorTranslator.FromHtml("#2d3a4b");
            var mut   = ColorTranslator.FromHtml("#8a94a6");
            var blue  = ColorTranslator.FromHtml("#2f80ed");
            var fs    = new Font("Microsoft YaHei", 8f);
            var fb    = new Font("Microsoft YaHei", 11f, FontStyle.Bold);

            // ---------- 本机设置 ----------
            var gb = new GroupBox
            {
                Text = "本机设置",
                Location = new Point(12, 10),
                Size = new Size(736, 330),
                BackColor = Color.White,
                ForeColor = ink,
                Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold),
            };
            Controls.Add(gb);

            chkEnabled = new CheckBox
            {
                Text = "启用上报：把本机每个订单的状态（等待中 / 打印中 / 暂停中 / 完成 / 删除）发给主机",
                Location = new Point(18, 30), Size = new Size(660, 24),
                ForeColor = ink,
            };
            // Any change to this box, the host box, the port or the host text redraws the address
            // preview at once.
            chkEnabled.CheckedChanged += (s, e) => RefreshPreview();
            gb.Controls.Add(chkEnabled);

            chkHost = new CheckBox
            {
                Text = "本机作为主机：接收其它电脑的上报，并提供网页查询（一台就够，建议选常开的电脑）",
                Location = new Point(18, 62), Size = new Size(700, 24),
                ForeColor = ink,
            };
            chkHost.CheckedChanged += (s, e) => RefreshPreview();
            gb.Controls.Add(chkHost);

            AddLabel(gb, "端口", 18, 102, mut);
            // The 1–65535 range matches the TCP port range. Initial values are set in the
            // initializer before the handler is attached, so they raise no preview event.
            numPort = new NumericUpDown
            {
                Location = new Point(96, 98), Size = new Size(90, 26),
                Minimum = 1, Maximum = 65535, Value = 8080,
                TextAlign = HorizontalAlignment.Left,
            };
            numPort.ValueChanged += (s, e) => RefreshPreview();
            gb.Controls.Add(numPort);

            AddLabel(gb, "记录保留天数（主机端）", 220, 102, mut);
            // The retention value is not shown in the preview, so it has no change handler and is
            // only read when saving.
            numRetain = new NumericUpDown
            {
                Location = new Point(380, 98), Size = new Size(90, 26),
                Minimum = 7, Maximum = 3650, Value = 90,
                TextAlign = HorizontalAlignment.Left,
            };
            gb.Controls.Add(numRetain);

            AddLabel(gb, "主机地址", 18, 142, mut);
            txtHost = new TextBox
            {
                Location = new Point(96, 138), Size = new Size(300, 26),
                BorderStyle = BorderStyle.FixedSingle,
            };
            txtHost.TextChanged += (s, e) => RefreshPreview();
            gb.Controls.Add(txtHost);
            gb.Controls.Add(new Label
            {
                Text = "只填 IP 即可（如 192.168.1.10），\r\n也可写完整的 http://IP:端口",
                Location = new Point(404, 137), Size = new Size(228, 38),
                ForeColor = mut, Font = fs,
            });

            btnIp = new Button
            {
                Text = "获取本机IP", Location = new Point(640, 137), Size = new Size(88, 28),
                BackColor = Color.White, ForeColor = ink, Font = fs,
                FlatStyle = FlatStyle.Flat,
                Visible = false,                                    // 见 RefreshPreview()
            };
            btnIp.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#d7dce5");
            // The button itself is passed as the anchor, so a menu of several addresses opens just
            // below it.
            btnIp.Click += (s, e) => PickLocalIp(btnIp);            // 本机就是主机时常用
            gb.Controls.Add(btnIp);

            AddLabel(gb, "电脑名称", 18, 182, mut);
            txtMachine = new TextBox
            {
                Location = new Point(96, 178), Size = new Size(300, 26),
                BorderStyle = BorderStyle.FixedSingle,
            };
            // The machine name does not affect the URL, so it has no change handler either.
            gb.Controls.Add(txtMachine);
            gb.Controls.Add(new Label
            {
                Text = "网页「电脑名称」一列显示它，留空 = 本机计算机名",
                Location = new Point(404, 181), Size = new Size(320, 22),
                ForeColor = mut, Font = fs,
            });

            AddLabel(gb, "存储目录", 18, 222, mut);
            txtFolder = new TextBox
            {
                Location = new Point(96, 218), Size = new Size(300, 26),
                BorderStyle = BorderStyle.FixedSingle,
            };
            gb.Controls.Add(txtFolder);
            var btnFolder = new Button
            {
                Text = "浏览…", Location = new Point(404, 217), Size = new Size(72, 26),
                BackColor = Color.White, ForeColor = ink, Font = fs,
                FlatStyle = FlatStyle.Flat,
            };
            btnFolder.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#d7dce5");
            btnFolder.Click += (s, e) => BrowseFolder();
            gb.Controls.Add(btnFolder);

            // 直接打开这个目录，里面一天一个 yyyy-MM-dd.xml
            var btnOpenDir = new Button
            {
                Text = "打开", Location = new Point(484, 217), Size = new Size(60, 26),
                BackColor = Color.White, ForeColor = ink, Font = fs,
                FlatStyle = FlatStyle.Flat,
            };
            btnOpenDir.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#d7dce5");
            btnOpenDir.Click += (s, e) => OpenFolderNow();
            gb.Controls.Add(btnOpenDir);

            var btnDefaultDir = new Button
            {
                Text = "恢复默认", Location = new Point(552, 217), Size = new Size(76, 26),
                BackColor = Color.White, ForeColor = mut, Font = fs,
                FlatStyle = FlatStyle.Flat,
            };
            btnDefaultDir.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#d7dce5");
            // An empty folder box means the default location, because SaveAndClose stores whatever
            // NormalizeRoot returns for blank text as the folder.
            btnDefaultDir.Click += (s, e) => { txtFolder.Text = ""; txtFolder.Focus(); };
            gb.Controls.Add(btnDefaultDir);

            gb.Controls.Add(new Label
            {
                Text = "留空 = %AppData%\\PhotoPrinter\\report（按天一个文件 yyyy-MM-dd.xml，换盘时整批复制）",
                Location = new Point(18, 248), Size = new Size(700, 18),
                ForeColor = mut, Font = fs,
            });

            lblHint = new Label
            {
                Text = "上报的是「订单现在什么状态」，不是流水账：同一个订单在网页上只有一行，\r\n" +
                       "状态从等待中 → 打印中 → 暂停中 → 打印结束 / 已删除，就地更新不会越刷越多。\r\n" +
                       "时间统一以「主机收到上报的时刻」为准（各电脑时钟常有几分钟偏差）。",
                Location = new Point(18, 272), Size = new Size(700, 56),
                ForeColor = mut, Font = fs,
            };
            gb.Controls.Add(lblHint);

            // ---------- 网页后台 ----------
            var gb2 = new GroupBox
            {
                Text = "网页后台",
                Location = new Point(12, 346), Size = new Size(736, 156),
                BackColor = Color.White, ForeColor = ink,
                Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold),
            };
            Controls.Add(gb2);

            lblUrl = new Label
            {
                Text = "",
                Location = new Point(18, 28), Size = new Size(700, 30),
                ForeColor = blue, Font = fb,
            };
            gb2.Controls.Add(lblUrl);

            var btnOpen = new Button
            {
                Text = "打开网页后台", Location = new Point(18, 72), Size = new Size(124, 32),
                BackColor = Color.White, ForeColor = ink, FlatStyle = FlatStyle.Flat,
            };
            btnOpen.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#d7dce5");
            btnOpen.Click += (s, e) => OpenBrowser();
            gb2.Controls.Add(btnOpen);

            var btnCopy = new Button
            {
                Text = "复制地址", Location = new Point(152, 72), Size = new Size(104, 32),
                BackColor = Color.White, ForeColor = ink, FlatStyle = FlatStyle.Flat,
            };
            btnCopy.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#d7dce5");
            btnCopy.Click += (s, e) => CopyAddress();
            gb2.Controls.Add(btnCopy);

            var btnTest = new Button
            {
                Text = "测试连接", Location = new Point(266, 72), Size = new Size(104, 32),
                BackColor = Color.White, ForeColor = ink, FlatStyle = FlatStyle.Flat,
            };
            btnTest.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#d7dce5");
            btnTest.Click += (s, e) => TestConnection();
            gb2.Controls.Add(btnTest);

            lblStatus = new Label
            {
                Text = "",
                Location = new Point(18, 116), Size = new Size(700, 24),
                ForeColor = mut, Font = fs,
            };
            gb2.Controls.Add(lblStatus);

            Controls.Add(new Label
            {
                Text = "其它电脑怎么配：勾「启用上报」→ 主机地址填这台电脑的 IP → 电脑名称填工位名（如「B-12号机」）→ 保存。\r\n" +
                       "主机首次启动时 Windows 防火墙会弹一次提示，必须点「允许访问」，否则别的电脑打不开网页。\r\n" +
                       "主机建议固定 IP（或在路由器里做 DHCP 保留），否则重启后 IP 变了，客户端要重新填。",
                Location = new Point(14, 508), Size = new Size(736, 62),
                ForeColor = mut, Font = fs,
            });

            // ---------- 底部 ----------
            var btnCancel = new Button
            {
                Text = "取消", Location = new Point(534, 586), Size = new Size(92, 34),
                BackColor = Color.White, ForeColor = ink, FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel,
            };
            btnCancel.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#d7dce5");
            Controls.Add(btnCancel);

            var btnSave = new Button
            {
                Text = "保存设置", Location = new Point(636, 586), Size = new Size(96, 34),
                BackColor = blue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
            };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += (s, e) => SaveAndClose();
            Controls.Add(btnSave);

            // Enter runs the same validating save as a click. Esc closes through the Cancel
            // button's DialogResult and writes nothing to the config.
            AcceptButton = btnSave;
            CancelButton = btnCancel;
        }

        // ---------------------------------------------------------------- 数据

        private void LoadFromConfig()
        {
            // A null config or a missing Report section falls back to default settings, so the
            // dialog can always open.
            ReportSettings r = _cfg?.Report ?? new ReportSettings();
            chkEnabled.Checked = r.Enabled;
            chkHost.Checked = r.HostEnabled;
            // NumericUpDown throws if Value is outside Minimum..Maximum, so stored values are
            // clamped first: port 70000 becomes 65535, port 0 or below becomes 8080, and
            // RetainDays 3 becomes 7.
            numPort.Value = r.Port > 0
                ? Math.Min(65535, Math.Max(1, r.Port)) : 8080;
            numRetain.Value = r.RetainDays > 0
                ? Math.Min(3650, Math.Max(7, r.RetainDays)) : 90;
            txtHost.Text = r.HostUrl ?? "";
            txtMachine.Text = r.MachineName ?? "";
            txtFolder.Text = r.Folder ?? "";
            // A blank stored name is replaced by the Windows computer name, so saving without
            // edits stores that name instead of an empty one.
            if (string.IsNullOrWhiteSpace(txtMachine.Text)) txtMachine.Text = Environment.MachineName;

            // Shows the current server state only when it is running or has a recorded error;
            // otherwise the status line stays empty.
            if (ReportServer.IsRunning)
                lblStatus.Text = "主机服务正在运行（端口 " + ReportServer.Port + "），数据目录：" + ReportStore.StoragePath;
            else if (!string.IsNullOrEmpty(ReportServer.LastError))
                lblStatus.Text = "上次启动失败：" + ReportServer.LastError;

            RefreshPreview();
        }

        private void RefreshPreview()
        {
            // Returns early if a change event fires before BuildUi has created the URL label.
            if (lblUrl == null) return;
            int port = (int)numPort.Value;

            // 方案 A：「本机作为主机」勾上后，主机地址自动用这台电脑的 IP，
            // 并锁定输入框 —— 有人手动填了别的电脑的地址会直接测试失败。
            txtHost.ReadOnly = chkHost.Checked;
            txtHost.BackColor = chkHost.Checked ? ColorTranslator.FromHtml("#f2f4f8") : Color.White;
            if (btnIp != null) btnIp.Visible = chkHost.Checked;

            if (chkHost.Checked)
            {
                // Local IPs are enumerated again on every call, so the preview follows network
                // changes. If no usable address exists, the loopback address is shown.
                string lan = LocalIp() ?? "127.0.0.1";
                // An existing entry is kept, and the box is filled only when empty. The label,
                // however, always shows the detected address.
                if (string.IsNullOrWhiteSpace(txtHost.Text)) txtHost.Text = lan;
                lblUrl.Text = "http://" + lan + ":" + port + "/";
                lblUrl.ForeColor = ColorTranslator.FromHtml("#2f80ed");
            }
            else if (chkEnabled.Checked || !string.IsNullOrWhiteSpace(txtHost.Text))
            {
                lblUrl.Text = PrintReporter.NormalizeBase(txtHost.Text, port) + "/";
                lblUrl.ForeColor = ColorTranslator.FromHtml("#2f80ed");
            }
            else
            {
                lblUrl.Text = "未启用（勾选上面任一选项后显示地址）";
                lblUrl.ForeColor = ColorTranslator.FromHtml("#8a94a6");
            }
        }

        private string CurrentUrl()
        {
            int port = (int)numPort.Value;
            if (chkHost.Checked) return "http://" + (LocalIp() ?? "127.0.0.1") + ":" + port + "/";
            return PrintReporter.NormalizeBase(txtHost.Text, port) + "/";
        }

        private void OpenBrowser()
        {
            try
            {
                string url = CurrentUrl();
                // 本机不是主机时先确认一下，取消就不打开。
                if (!chkHost.Checked && !ReportServer.IsRunning)
                {
                    if (UiMsg.Show(
                            "本机不是主机，打开的将是主机 " + url + " 的页面。\r\n\r\n继续吗？",
                            "打开网页后台", MessageBoxButtons.OKCancel, MessageBoxIcon.Question)
                        != DialogResult.OK) return;
                }
                // Shell execution hands the http URL to the default browser rather than starting
                // it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                {
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                UiMsg.Show("打开浏览器失败：" + ex.Message, "后台查询", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void CopyAddress()
        {
            try
            {
                // Any clipboard error is caught and shown in the status line instead of a message
                // box.
                Clipboard.SetText(CurrentUrl());
                lblStatus.Text = "地址已复制：" + CurrentUrl();
            }
            catch (Exception ex) { lblStatus.Text = "复制失败：" + ex.Message; }
        }

        /// <summary>
        /// 测试连通性。
        /// - 本机就是主机：只显示本机主机服务的状态。
        /// - 本机不是主机：访问主机的 /api/ping，命中不了代表连不上。
        /// 用 ThreadPool 起请求再用 BeginInvoke 回写，避免控件忙碌时抛 InvalidOperationException。
        /// </summary>
        private void TestConnection()
        {
            // In host mode no network request is made; the text only reflects the in-process
            // server state.
            if (chkHost.Checked)
            {
                lblStatus.Text = ReportServer.IsRunning
                    ? "本机主机服务运行中，端口 " + ReportServer.Port + "（保存后会按新设置重启）"
                    : "本机主机服务未运行，保存设置后才会启动。";
                return;
            }

            // The URL is taken from the controls on the UI thread before queuing, so the worker
            // never reads controls.
            string url = PrintReporter.NormalizeBase(txtHost.Text, (int)numPort.Value) + "/api/ping";
            lblStatus.Text = "正在连接 " + url + " …";
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string msg;
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    // Both timeouts are 2500 ms, so an unreachable host gives an answer in a few
                    // seconds instead of the much longer default.
                    req.Timeout = 2500;
                    req.ReadWriteTimeout = 2500;
                    req.KeepAlive = false;
                    // Any non-success HTTP status also throws here, so only a 2xx response whose
                    // body can be read counts as a success.
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var sr = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        msg = "连接成功：" + sr.ReadToEnd();
                }
                catch (Exception ex)
                {
                    msg = "连接失败：" + ex.Message + "（检查主机是否已勾「本机作为主机」并保存、防火墙是否放行）";
                }
                try
                {
                    // Only the UI thread may set the label text, so the message is marshalled
                    // back; the catch covers a form whose handle is already gone.
                    BeginInvoke(new Action(() => lblStatus.Text = msg));
                }
                catch { /* 窗口已关闭 */ }
            });
        }

        private void SaveAndClose()
        {
            int port = (int)numPort.Value;
            // A client that reports but has no host address cannot send anywhere, so saving is
            // blocked. In host mode the address is not needed.
            if (chkEnabled.Checked && !chkHost.Checked && string.IsNullOrWhiteSpace(txtHost.Text))
            {
                UiMsg.Show("启用了上报，就要填「主机地址」：填那台当主机的电脑的 IP（如 192.168.1.10）。\r\n\r\n" +
                    "如果这台电脑本身就是主机，勾上「本机作为主机」即可，不需要填地址。",
                    "还差一项",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The Report section may be created and attached here even if the folder check below
            // then returns. Its fields are written only after both checks pass.
            var r = _cfg.Report ?? (_cfg.Report = new ReportSettings());
            string folder = AppConfig.NormalizeRoot(txtFolder.Text);
            // A relative path would depend on the working directory, so only rooted paths are
            // accepted; for example D:\logs passes and logs is refused.
            if (folder != null && !System.IO.Path.IsPathRooted(folder))
            {
                UiMsg.Show("「存储目录」要填完整路径，例如 D:\\打印记录；或者留空使用默认位置。",
                    "存储目录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            r.Enabled = chkEnabled.Checked;
            r.HostEnabled = chkHost.Checked;
            r.Port = port;
            r.RetainDays = (int)numRetain.Value;
            // Text fields are trimmed so stray spaces do not end up in the stored host URL or in
            // the name shown on the web page.
            r.HostUrl = txtHost.Text.Trim();
            r.MachineName = txtMachine.Text.Trim();
            r.Folder = folder;

            DialogResult = DialogResult.OK;
            Close();
        }

        private void BrowseFolder()
        {
            // Starts the browser in the typed folder, or in the store's current root when the box
            // is blank.
            string cur = AppConfig.NormalizeRoot(txtFolder.Text) ?? ReportStore.RootDir;
            using (var dlg = new FolderBrowserDialog
            {
                Description = "选择主机记录目录（可直接在弹出的窗口里新建文件夹）",
                ShowNewFolderButton = true,
            })
            {
                // SelectedPath is set only for an existing directory, so the dialog does not open
                // on a path that is not there.
                if (!string.IsNullOrEmpty(cur) && System.IO.Directory.Exists(cur)) dlg.SelectedPath = cur;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    txtFolder.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// 直接打开记录目录。用户要看「一天一个 yyyy-MM-dd.xml」就来这里，
        /// 目录没建过就提示一声（保存设置之后会自动建）。
        /// </summary>
        private void OpenFolderNow()
        {
            // Uses the same blank-means-default rule as saving, so this opens the folder that
            // saving the current text would use.
            string dir = AppConfig.NormalizeRoot(txtFolder.Text) ?? ReportStore.RootDir;
            try
            {
                // The folder is not created here; a missing one only produces a status message.
                if (!System.IO.Directory.Exists(dir))
                {
                    lblStatus.Text = "这个目录还不存在：" + dir + "（点「保存设置」后会自动创建）";
                    return;
                }
                // The path is quoted so Explorer gets folders with spaces as one argument.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch (Exception ex)
            {
                lblStatus.Text = "打开目录失败：" + ex.Message;
            }
        }

        private static Label AddLabel(Control parent, string text, int x, int y, Color color)
        {
            var lab = new Label
            {
                Text = text,
                Location = new Point(x, y + 3), AutoSize = true,
                ForeColor = color,
            };
            parent.Controls.Add(lab);
            return lab;
        }

        /// <summary>
        /// 填地址是最容易错的一步（写了 127.0.0.1、写了网关、写了虚拟网卡的地址…）。
        /// 按钮把地址写进「主机地址」并顺手复制；有多张网卡时弹菜单，按网卡名列出供选择。
        /// </summary>
        private void PickLocalIp(Control anchor)
        {
            List<IpChoice> all = LocalIpChoices();
            // An empty list means no interface that is up had an IPv4 address outside the 127.x
            // and 169.254.x ranges.
            if (all.Count == 0)
            {
                lblStatus.Text = "没找到局域网 IP：请确认这台电脑已连上网线或 Wi-Fi，并且不是只有 127.0.0.1。";
                return;
            }

            // 只有一个地址（常见）直接填，不弹菜单。
            if (anchor == null || all.Count == 1)
            {
                ApplyLocalIp(all[0]);
                return;
            }

            var menu = new ContextMenuStrip
            {
                Font = new Font("Microsoft YaHei", 9f),
                ShowImageMargin = false,
            };
            foreach (IpChoice c in all)
            {
                // Each menu item's handler captures its own choice, so clicking an item applies
                // that item's address.
                IpChoice picked = c;
                menu.Items.Add(new ToolStripMenuItem(picked.ToString(), null,
                    (s, e) => ApplyLocalIp(picked)));
            }
            // The menu is built anew on every click, so it is disposed once it closes.
            menu.Closed += (s, e) => menu.Dispose();
            menu.Show(anchor, new Point(0, anchor.Height + 2));
        }

        private void ApplyLocalIp(IpChoice c)
        {
            if (c == null) return;
            // Setting Text from code works even while the box is read-only in host mode.
            txtHost.Text = c.Ip;
            // A clipboard failure is ignored, because the address is already in the box and in the
            // status text.
            try { Clipboard.SetText(c.Ip); } catch { }
            lblStatus.Text = "已取到本机 IP：" + c.Ip + "，并已复制到剪贴板 —— 把它填到其它电脑的「主机地址」里（端口 "
                             + (int)numPort.Value + "）。";
        }

        private static List<IpChoice> LocalIpChoices()
        {
            var list = new List<IpChoice>();
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only adapters that are up and not loopback are considered, so unplugged or
                    // disabled adapters add nothing.
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    System.Net.NetworkInformation.IPInterfaceProperties props;
                    // An adapter whose properties cannot be read is skipped, so one bad adapter
                    // does not end the scan.
                    try { props = nic.GetIPProperties(); } catch { continue; }
                    if (props == null) continue;
                    foreach (var addr in props.UnicastAddresses)
                    {
                        // Only IPv4 is listed, and 127.x loopback and 169.254.x auto-configured
                        // addresses are dropped as useless to other computers.
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string ip = addr.Address.ToString();
                        if (ip.StartsWith("127.") || ip.StartsWith("169.254.")) continue;
                        // An address seen on several adapters is listed once, under the first
                        // adapter that has it.
                        if (list.Exists(x => x.Ip == ip)) continue;
                        list.Add(new IpChoice { Ip = ip, Nic = nic.Name });
                    }
                }
            }
            catch { }

            // 虚拟网卡通常在列表最前面（比如 VirtualBox 的 192.168.56.1），
            // 别的电脑根本访问不到它。把它们往后放，真实网卡排前面。
            list.Sort((a, b) => Rank(b).CompareTo(Rank(a)));
            return list;
        }

        private static int Rank(IpChoice c)
        {
            int r = 0;
            // Names are lower-cased once with the invariant culture so the keyword tests ignore
            // case.
            string n = (c.Nic ?? "").ToLowerInvariant();
            if (n.Contains("vmware") || n.Contains("virtualbox") || n.Contains("vethernet")
                || n.Contains("hyper-v") || n.Contains("tap") || n.Contains("virtual")
                || n.Contains("vpn") || n.Contains("虚拟"))
            {
                r -= 50;
            }
            // 优先这些常见网段
            if (c.Ip.StartsWith("192.168.")) r += 30;
            else if (c.Ip.StartsWith("10.")) r += 20;
            else if (c.Ip.StartsWith("172.")) r += 10;
            return r;
        }

        /// <summary>
        /// One address offered to the user: Ip is the dotted IPv4 text and Nic is the adapter name
        /// it came from.
        /// </summary>
        private class IpChoice
        {
            public string Ip;
            public string Nic;
            public override string ToString()
            {
                return string.IsNullOrEmpty(Nic) ? Ip : Ip + "    （" + Nic + "）";
            }
        }

        /// <summary>
        /// Returns the top-ranked address, or null when none was found; callers then fall back to
        /// 127.0.0.1.
        /// </summary>
        private static string LocalIp()
        {
            List<IpChoice> cs = LocalIpChoices();
            return cs.Count > 0 ? cs[0].Ip : null;
        }
    }
}
