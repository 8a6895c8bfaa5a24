/*
 * Tests the account features against AccountServer.exe, a separate process from the build output.
 * Each test starts its own copy through StandIn, on a free loopback port with its own accounts
 * file path. StandIn captures the server's console, and tests read verification codes and presence
 * lines from it. AccountForm and MainForm handlers and fields are private, so tests call them
 * through reflection. Run then pumps the Windows Forms message loop until the handler's button
 * comes back. One scenario is compiled into a small launcher and run in its own mono process, so
 * that a crash shows up as a nonzero exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Printer.Tests
{
    /// <summary>Account, sign-in, lock, presence and update jobs against the account stand-in (stubs/AccountServer), started per test on a free port.</summary>
    public class AccountTests
    {
        /// <summary>
        /// One phone number is shared by all tests. Each test registers it on its own freshly
        /// started server, so accounts from one test are not seen by another.
        /// </summary>
        const string Phone = "13800138000";

        [Fact]
        public void RegisterThroughAccountFormNeedsThePrintedCodeAndGivesAnUnpaidAccount()
        {
            using (var s = StandIn.Start())
            using (var f = ShowForm(s, out AppConfig cfg))
            {
                // The code is requested through AccountApi rather than the form, so the server
                // prints it to its console, where StandIn.Code can read it back.
                Assert.True(AccountApi.SendCode(s.Url, "", Phone, "register", null).Ok);
                string code = s.Code(Phone, "register");
                Set(f, "txtRegPhone", Phone);
                Set(f, "txtRegPwd", "secret1");
                Set(f, "txtRegNick", "店长");
                // The wrong code is the printed code plus one, wrapped to six digits. For example,
                // 999999 becomes (999999 + 1) % 1000000 = 0, formatted "000000". It always differs
                // from the real code but still has a valid shape.
                Set(f, "txtRegCode", ((int.Parse(code) + 1) % 1000000).ToString("D6"));
                // Run invokes the private handler and waits until btnRegister is enabled again, so
                // lblMsg already holds the server's answer.
                Run(f, "OnRegister", "btnRegister");
                Assert.Equal("验证码错误或已过期", Get<Label>(f, "lblMsg").Text);

                Set(f, "txtRegCode", code);
                Run(f, "OnRegister", "btnRegister");
                // A successful register closes the form with OK and fills cfg.Account. IsFree
                // false is the unpaid state; only the test code sets it true.
                Assert.Equal(DialogResult.OK, f.DialogResult);
                Assert.True(cfg.Account.LoggedIn);
                Assert.Equal("店长", cfg.Account.NickName);
                Assert.False(cfg.Account.IsFree);
                Assert.True(cfg.Account.IsEnabled);
                Assert.NotNull(cfg.Account.RegisterTime);
            }
        }

        [Fact]
        public void LoginThroughAccountFormShowsTheServerMessageForAWrongPassword()
        {
            using (var s = StandIn.Start())
            using (var f = ShowForm(s, out AppConfig cfg))
            {
                // The account is created through the API first, so the form is only used for
                // logging in.
                s.Register(Phone, "secret1");
                Set(f, "txtLoginPhone", Phone);
                Set(f, "txtLoginPwd", "wrong-pw");
                Run(f, "OnLogin", "btnLogin");
                Assert.Equal("密码错误", Get<Label>(f, "lblMsg").Text);
                // A rejected login must not leave a partial account in the config.
                Assert.Null(cfg.Account);

                Set(f, "txtLoginPwd", "secret1");
                Run(f, "OnLogin", "btnLogin");
                Assert.Equal(DialogResult.OK, f.DialogResult);
                Assert.True(cfg.Account.LoggedIn && !cfg.Account.IsFree);
                Assert.Equal(Phone, cfg.Account.Phone);
            }
        }

        [Fact]
        public void ClosingTheFormWhileItsLoginRunsLeavesTheProgramRunning()
        {
            // 测试宿主吞掉线程池线程上的异常，程序不会：这一幕放在单独的 mono 进程里演
            string dir = TestEnv.NewDir("late-login"), run = Path.Combine(dir, "Run.exe");
            // The launcher loads the assembly in a[0], finds type a[1] and invokes its non-public
            // static method a[2] with no arguments. Any exception that escapes, including one on
            // another thread, ends the process with a nonzero exit code.
            File.WriteAllText(run + ".cs", "static class Run { static void Main(string[] a) { System.Reflection.Assembly.LoadFrom(a[0]).GetType(a[1])"
                + ".GetMethod(a[2], System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null); } }");
            Assert.Equal(0, Exit("mcs", "-out:" + run + " " + run + ".cs"));
            // The arguments are this test assembly, this class and CloseWhileLoginRuns. Exit code
            // 0 means neither the method nor a late login completion crashed the process.
            Assert.Equal(0, Exit("mono", run + " " + typeof(AccountTests).Assembly.Location + " " + typeof(AccountTests).FullName + " " + nameof(CloseWhileLoginRuns)));
        }

        /// <summary>
        /// The server here is a bare TcpListener that accepts the connection but never answers. The
        /// login therefore stays pending until the form is closed, and closing the socket then
        /// makes it fail after the form is gone.
        /// </summary>
        static void CloseWhileLoginRuns()
        {
            // Port 0 lets the OS choose a free port, which LocalEndpoint then reports.
            var late = new TcpListener(IPAddress.Loopback, 0);
            late.Start();
            var f = new AccountForm(new AppConfig { ApiBaseUrl = "http://127.0.0.1:" + ((IPEndPoint)late.LocalEndpoint).Port });
            f.Show();
            Set(f, "txtLoginPhone", Phone);
            Set(f, "txtLoginPwd", "secret1");
            // The handler is invoked directly rather than through Run. Run would wait up to 15
            // seconds for a button that cannot come back while the server stays silent.
            typeof(AccountForm).GetMethod("OnLogin", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
            TcpClient request = late.AcceptTcpClient();                   // 登录请求已发出，服务器还没回答
            f.Close();
            request.Close();                                              // 窗口关了以后才有结果
            late.Stop();
            // Pumps messages for two seconds, so any result posted back to the closed form gets
            // its chance to run inside this process.
            for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 2000; Thread.Sleep(20)) Application.DoEvents();
        }

        static int Exit(string file, string args)
        {
            // No output is redirected, so the child's output goes to the test's own console, and
            // only the exit code is checked.
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void ALoginWithoutRememberIsNotWrittenByALaterSaveButARememberedOneIs()
        {
            using (var s = StandIn.Start())
            {
                s.Register(Phone, "secret1");
                // The same login runs twice, first without and then with the remember box checked,
                // on one server and one registered account.
                foreach (bool remember in new[] { false, true })
                {
                    AppConfig cfg;
                    using (var f = ShowForm(s, out cfg))
                    {
                        Get<CheckBox>(f, "chkRemember").Checked = remember;
                        Set(f, "txtLoginPhone", Phone);
                        Set(f, "txtLoginPwd", "secret1");
                        Run(f, "OnLogin", "btnLogin");
                    }
                    // An unrelated setting is changed and saved. This proves a plain save does not
                    // write out an account that was logged in without remember.
                    cfg.PrinterGridLayout = true;                         // 别的设置改动也存 config.xml
                    AppConfig.Save(cfg);
                    Assert.True(cfg.Account.LoggedIn);
                    // Load reads config.xml back from disk. An account is found there only when
                    // remember was checked, while the in-memory account stays logged in either
                    // way.
                    Assert.Equal(remember, AppConfig.Load().Account != null);
                }
            }
        }

        [Fact]
        public void AnUnpaidLoginLocksPrintingInMainFormAndOnlyAPaidAccountPasses()
        {
            using (var s = StandIn.Start())
            using (var answer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                AppConfig cfg;
                using (var f = ShowForm(s, out cfg))
                {
                    s.Register(Phone, "secret1");
                    Set(f, "txtLoginPhone", Phone);
                    Set(f, "txtLoginPwd", "secret1");
                    Run(f, "OnLogin", "btnLogin");
                }
                cfg.ListeningFolder = TestEnv.NewDir("orders");
                var dialogs = new System.Collections.Generic.List<string>();
                // The timer ticks every 50 ms on the UI thread, and keeps ticking while a modal
                // dialog runs its own loop. Each tick records the title of an unanswered modal
                // dialog and closes it by giving it its accept button's DialogResult.
                answer.Tick += (o, e) =>
                {
                    // OpenForms is copied into a list first, because closing a dialog changes that
                    // collection while it is being enumerated.
                    foreach (Form d in new System.Collections.Generic.List<Form>(Application.OpenForms.Cast<Form>()))
                        if (d.Modal && d.Visible && d.DialogResult == DialogResult.None && d.AcceptButton is Button ok)
                        {
                            dialogs.Add(d.Text);
                            d.DialogResult = ok.DialogResult;
                        }
                };
                answer.Start();
                // MainForm gets the config of the unpaid login, with a new listening folder set.
                var main = new MainForm(cfg);
                try
                {
                    main.Show();
                    Application.DoEvents();
                    Assert.True(Get<Panel>(main, "lockBanner").Visible);
                    Assert.Contains("未付费", Get<Label>(main, "lblLock").Text);
                    MethodInfo photoPrint = typeof(MainForm).GetMethod("btnPhotoPrint_Click", BindingFlags.NonPublic | BindingFlags.Instance);
                    // The click handler is invoked with a null sender. The restricted-account
                    // dialog it raises is answered by the timer, which also records its title.
                    photoPrint.Invoke(main, new object[] { null, EventArgs.Empty });
                    Assert.Contains("账号受限", dialogs);

                    dialogs.Clear();
                    cfg.Account.IsFree = true;   // 付费账号只由测试代码设置
                    // After the account is made paid, the same click must not raise the restricted
                    // dialog. Any other dialogs it raises are still answered by the timer.
                    photoPrint.Invoke(main, new object[] { null, EventArgs.Empty });
                    Assert.DoesNotContain("账号受限", dialogs);
                }
                finally
                {
                    // The finally block runs even when an assertion fails, so the main form is
                    // always closed and disposed. The private _exitConfirmed flag is set to true
                    // just before.
                    typeof(MainForm).GetField("_exitConfirmed", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, true);
                    main.Close();
                    main.Dispose();
                }
            }
        }

        [Fact]
        public void ForgotPasswordResetsWithTheForgotCode()
        {
            using (var s = StandIn.Start())
            using (var f = ShowForm(s, out AppConfig cfg))
            {
                s.Register(Phone, "secret1");
                // A forgot-scene code is requested. Code() then picks the last code printed for
                // that phone and scene.
                Assert.True(AccountApi.SendCode(s.Url, "", Phone, "forgot", null).Ok);
                Set(f, "txtForgotPhone", Phone);
                Set(f, "txtForgotCode", s.Code(Phone, "forgot"));
                Set(f, "txtForgotPwd", "newpass1");
                Set(f, "txtForgotPwd2", "newpass1");
                Run(f, "OnForgotSubmit", "btnForgotSubmit");
                Assert.Equal("密码已重置，请用新密码登录", Get<Label>(f, "lblMsg").Text);

                // After the reset, the old password is rejected with the server's own message, and
                // the new one works.
                Assert.Equal("密码错误", AccountApi.Login(s.Url, "", Phone, "secret1").Message);
                Assert.True(AccountApi.Login(s.Url, "", Phone, "newpass1").Ok);
            }
        }

        [Fact]
        public void CallsToAnUnreachableServerFailWithAMessageInsteadOfThrowing()
        {
            // FreePort hands back a port it has just released, so normally nothing is listening at
            // this URL.
            string url = "http://127.0.0.1:" + FreePort();
            AccountApi.Result login = AccountApi.Login(url, "", Phone, "secret1");
            AccountApi.Result code = AccountApi.SendCode(url, "", Phone, "register", null);
            // No call throws. Each returns a failed result, and IsFree stays false.
            Assert.False(login.Ok || code.Ok || login.IsFree);
            Assert.StartsWith("无法连接账号服务器", login.Message);
            Assert.False(AccountApi.CheckLatestUpdate(url, "", UpdateManager.CurrentVersion, "m", Phone).Ok);
        }

        [Fact]
        public void UpdateCheckOffersANewerVersionWhoseFileDownloads()
        {
            string file = Path.Combine(TestEnv.NewDir("update"), "PrinterSetup.exe");
            // Five known bytes, so the downloaded file can be compared byte for byte.
            File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4, 5 });
            // The extra arguments set the version, file and notes that the server offers as its
            // latest update.
            using (var s = StandIn.Start("--update-version", "99.0.0.0", "--update-file", file, "--update-notes", "修复"))
            {
                AccountApi.UpdateCheckResult r = AccountApi.CheckLatestUpdate(s.Url, "", UpdateManager.CurrentVersion, "m", Phone);
                Assert.True(r.Ok && r.HasUpdate);
                Assert.Equal("99.0.0.0", r.LatestVersion);
                Assert.Equal("PrinterSetup.exe", r.FileName);
                // Download returns a local file path. Its content must match the file the server
                // was given.
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(UpdateManager.Download(r.FileName, r.DownloadUrl)));

                // Asking while already on the offered version is still Ok, but reports no update.
                AccountApi.UpdateCheckResult same = AccountApi.CheckLatestUpdate(s.Url, "", "99.0.0.0", "m", Phone);
                Assert.True(same.Ok);
                Assert.False(same.HasUpdate);
            }
        }

        [Fact]
        public void PresenceReportsOnlineUntilStoppedWithTheReason()
        {
            using (var s = StandIn.Start())
            {
                PresenceReporter.Start(s.Url, "", Phone);
                // Saw polls the captured output for up to 10 seconds for the line: phone, space, @
                // plus machine name, then the state word.
                Assert.True(s.Saw(Phone + " @" + Environment.MachineName + " online"));
                PresenceReporter.Stop("logout");
                Assert.True(s.Saw(Phone + " @" + Environment.MachineName + " logout"));
            }
        }

        // ---- helpers ----

        static AccountForm ShowForm(StandIn s, out AppConfig cfg)
        {
            // TestEnv.Root is read and discarded, so TestEnv's static setup has run before any
            // AppConfig or form is created.
            TestEnv.Root.ToString();
            cfg = new AppConfig { ApiBaseUrl = s.Url };
            var f = new AccountForm(cfg);
            f.Show();
            Application.DoEvents();
            return f;
        }

        /// <summary>Calls the form's handler and pumps messages until its button is enabled again or the form closed.</summary>
        static void Run(AccountForm f, string handler, string button)
        {
            typeof(AccountForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
            var b = Get<Button>(f, button);
            var sw = Stopwatch.StartNew();
            // The handler works in the background and keeps the button disabled while it does.
            // Waiting stops when the button is enabled again, when the form has been disposed (a
            // successful login or register closes it), or after 15 seconds. A timeout is not an
            // error here; the caller's assertions catch it.
            while (!b.Enabled && !f.IsDisposed && sw.ElapsedMilliseconds < 15000) { Application.DoEvents(); Thread.Sleep(10); }
            // One more pump runs any updates that were posted just as the button was enabled
            // again.
            Application.DoEvents();
        }

        static T Get<T>(object o, string field)
        {
            // Type.GetField returns null for an unknown name, so a misspelt field name fails here
            // with a NullReferenceException.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        static void Set(AccountForm f, string box, string text) { Get<TextBox>(f, box).Text = text; }

        static int FreePort()
        {
            // Binding to port 0 and stopping again reserves nothing. Another process may take the
            // port before it is used.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>The stand-in's exe from the build output, on 127.0.0.1 with a free port and its own accounts file; its console is captured.</summary>
        sealed class StandIn : IDisposable
        {
            readonly Process _p;
            readonly StringBuilder _out = new StringBuilder();
            public readonly string Url;

            StandIn(string[] extra)
            {
                int port = FreePort();
                Url = "http://127.0.0.1:" + port;
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AccountServer.exe");
                // Each server gets an accounts.txt inside a directory from TestEnv.NewDir.
                var args = new StringBuilder("--port " + port + " --data \"" + Path.Combine(TestEnv.NewDir("accounts"), "accounts.txt") + "\"");
                // Each extra argument is wrapped in double quotes, so paths with spaces stay one
                // argument.
                foreach (string a in extra) args.Append(" \"").Append(a).Append('"');
                // Under Mono, where the Mono.Runtime type exists, the exe is started as an
                // argument of the mono command; otherwise it is started directly.
                bool mono = Type.GetType("Mono.Runtime") != null;
                _p = new Process
                {
                    StartInfo = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + args)
                    {
                        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, CreateNoWindow = true
                    }
                };
                // Both streams append to one buffer under a lock, because the data events arrive
                // on other threads.
                _p.OutputDataReceived += (s, e) => { lock (_out) _out.AppendLine(e.Data); };
                _p.ErrorDataReceived += (s, e) => { lock (_out) _out.AppendLine(e.Data); };
                _p.Start();
                _p.BeginOutputReadLine();
                _p.BeginErrorReadLine();
                // Waits for the startup line. On failure, the message includes everything the
                // server printed.
                Assert.True(Saw("已启动"), "stand-in did not start: " + Output());
            }

            public static StandIn Start(params string[] extra) { return new StandIn(extra); }

            string Output() { lock (_out) return _out.ToString(); }

            public bool Saw(string text)
            {
                var sw = Stopwatch.StartNew();
                while (!Output().Contains(text) && sw.ElapsedMilliseconds < 10000) Thread.Sleep(20);
                return Output().Contains(text);
            }

            /// <summary>The last code the stand-in printed for this phone and scene.</summary>
            public string Code(string phone, string scene)
            {
                Assert.True(Saw(phone + " (" + scene + ")："));
                // Matches the phone, the scene in parentheses and a full-width colon, followed by
                // six digits. The last match wins, so after a second request for the same phone
                // and scene the newer code is used.
                MatchCollection m = Regex.Matches(Output(), Regex.Escape(phone + " (" + scene + ")：") + @"(\d{6})");
                return m[m.Count - 1].Groups[1].Value;
            }

            public void Register(string phone, string password)
            {
                Assert.True(AccountApi.SendCode(Url, "", phone, "register", null).Ok);
                // The server's latest printed code is used to register, with an empty nickname.
                Assert.True(AccountApi.Register(Url, "", phone, Code(phone, "register"), password, "").Ok);
            }

            public void Dispose()
            {
                // Kill errors are ignored because the process may exit between the HasExited check
                // and Kill.
                try { if (!_p.HasExited) _p.Kill(); } catch { }
                _p.Dispose();
            }
        }
    }
}
