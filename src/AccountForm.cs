/*
 * Builds and runs a modal account dialog with three tabs: register with an SMS code, log in, and
 * reset a forgotten password. Each action checks its inputs on the UI thread, then calls
 * AccountApi on a thread-pool thread and uses BeginInvoke to bring the result back to the UI
 * thread. The two send-code buttons share one one-second timer and the _codeLeft dictionary, which
 * blocks resending while a countdown runs. A successful register or login goes through
 * SaveAndClose. That method stores the account in the shared AppConfig and ends the dialog with
 * DialogResult.OK, which is the only way it reports OK.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Printer
{
	public class AccountForm : Form
	{
		/// <summary>
		/// Shared with the caller. ApiBaseUrl and ApiKey are read for every request, and Account is
		/// replaced after a successful register or login, so the caller sees the new account after
		/// the dialog closes.
		/// </summary>
		private readonly AppConfig _cfg;

		private TabControl _tabs;

		private TabPage _tabReg;

		private TabPage _tabLogin;

		private TabPage _tabForgot;

		private TextBox txtRegPhone;

		private TextBox txtRegCode;

		private TextBox txtRegPwd;

		private TextBox txtRegNick;

		private TextBox txtLoginPhone;

		private TextBox txtLoginPwd;

		private TextBox txtForgotPhone;

		private TextBox txtForgotCode;

		private TextBox txtForgotPwd;

		private TextBox txtForgotPwd2;

		private Button btnSendCode;

		private Button btnRegister;

		private Button btnLogin;

		private Button btnCancel;

		private Button btnForgotSendCode;

		private Button btnForgotSubmit;

		private LinkLabel lnkForgot;

		private LinkLabel lnkBackLogin;

		private Label lblMsg;

		private CheckBox chkRemember;

		/// <summary>
		/// One timer serves both send-code buttons. It runs only while _codeLeft has entries.
		/// </summary>
		private System.Windows.Forms.Timer _codeTimer;

		/// <summary>
		/// Maps a send-code button to the seconds left in its countdown. A button that is a key
		/// here ignores clicks. Each button is removed when its count reaches zero.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<Button, int> _codeLeft = new System.Collections.Generic.Dictionary<Button, int>();

		public AccountForm(AppConfig cfg)
		{
			_cfg = cfg;
			BuildUi();
			// Fills the phone box on all three tabs from a saved account. The nickname is copied
			// only when it is not empty.
			if (_cfg.Account != null && !string.IsNullOrEmpty(_cfg.Account.Phone))
			{
				txtRegPhone.Text = _cfg.Account.Phone;
				txtLoginPhone.Text = _cfg.Account.Phone;
				txtForgotPhone.Text = _cfg.Account.Phone;
				if (!string.IsNullOrEmpty(_cfg.Account.NickName))
				{
					txtRegNick.Text = _cfg.Account.NickName;
				}
			}
		}

		private void BuildUi()
		{
			Text = "账号 · 注册 / 登录";
			StartPosition = FormStartPosition.CenterScreen;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Font = new Font("Microsoft YaHei", 9f);
			BackColor = ColorTranslator.FromHtml("#f4f6fa");
			ClientSize = new Size(440, 388);
			Color dark = ColorTranslator.FromHtml("#2d3a4b");
			Color gray = ColorTranslator.FromHtml("#8a94a6");
			Color accent = ColorTranslator.FromHtml("#2f80ed");
			Font normal = new Font("Microsoft YaHei", 9f);
			Font bold = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
			_tabs = new TabControl
			{
				Location = new Point(12, 12),
				Size = new Size(416, 268),
				Font = new Font("Microsoft YaHei", 9f)
			};
			_tabReg = new TabPage("注册");
			_tabLogin = new TabPage("登录");
			_tabForgot = new TabPage("找回密码");
			_tabs.TabPages.Add(_tabReg);
			_tabs.TabPages.Add(_tabLogin);
			_tabs.TabPages.Add(_tabForgot);
			Controls.Add(_tabs);
			AddLabel(_tabReg, "手机号", 16, 16, dark, bold);
			txtRegPhone = new TextBox
			{
				Location = new Point(92, 12),
				Size = new Size(180, 24),
				BorderStyle = BorderStyle.FixedSingle,
				Font = normal
			};
			_tabReg.Controls.Add(txtRegPhone);
			AddLabel(_tabReg, "验证码", 16, 52, dark, bold);
			txtRegCode = new TextBox
			{
				Location = new Point(92, 48),
				Size = new Size(180, 24),
				BorderStyle = BorderStyle.FixedSingle,
				Font = normal,
				MaxLength = 6
			};
			_tabReg.Controls.Add(txtRegCode);
			btnSendCode = MakeBtn(_tabReg, "获取验证码", 280, 47, 120, 26, Color.White, dark, delegate
			{
				OnSendCode();
			});
			AddLabel(_tabReg, "密码", 16, 88, dark, bold);
			txtRegPwd = new TextBox
			{
				Location = new Point(92, 84),
				Size = new Size(308, 24),
				BorderStyle = BorderStyle.FixedSingle,
				Font = normal,
				PasswordChar = '*'
			};
			_tabReg.Controls.Add(txtRegPwd);
			AddLabel(_tabReg, "昵称", 16, 124, dark, bold);
			txtRegNick = new TextBox
			{
				Location = new Point(92, 120),
				Size = new Size(308, 24),
				BorderStyle = BorderStyle.FixedSingle,
				Font = normal
			};
			_tabReg.Controls.Add(txtRegNick);
			btnRegister = MakeBtn(_tabReg, "注册并登录", 92, 158, 308, 32, accent, Color.White, delegate
			{
				OnRegister();
			});
			AddLabel(_tabLogin, "手机号", 16, 16, dark, bold);
			txtLoginPhone = new TextBox
			{
				Location = new Point(92, 12),
				Size = new Size(308, 24),
				BorderStyle = BorderStyle.FixedSingle,
				Font = normal
			};
			_tabLogin.Controls.Add(txtLoginPhone);
			AddLabel(_tabLogin, "密码", 16, 52, dark, bold);
			txtLoginPwd = new TextBox
			{
				Location = new Point(92, 48),
				Size = new Size(308, 24),
				BorderStyle = BorderStyle.FixedSingle,
				Font = normal,
				PasswordChar = '*'
			};
			_tabLogin.Controls.Add(txtLoginPwd);
			btnLogin = MakeBtn(_tabLogin, "登录", 92, 92, 308, 32, accent, Color.White, delegate
			{
				OnLogin();
			});
			lnkForgot = new LinkLabel
			{
				Text = "忘记密码？",
				Location = new Point(292, 134),
				Size = new Size(108, 20),
				TextAlign = ContentAlignment.MiddleRight,
				Font = normal,
				LinkColor = accent,
				ActiveLinkColor = accent
			};
			// Carries the trimmed login phone over to the reset tab, so the user does not type it
			// twice.
			lnkForgot.Click += delegate
			{
				txtForgotPhone.Text = txtLoginPhone.Text.Trim();
				_tabs.SelectedTab = _tabForgot;
				lblMsg.Text = "请输入手机号，验证后设置新密码";
			};
			_tabLogin.Controls.Add(lnkForgot);
			AddLabel(_tabForgot, "手机号", 16, 16, dark, bold);
			txtForgotPhone = new TextBox
			{
				Location = new Point(92, 12),
				Size = new Size(180, 24),
				BorderStyle = BorderStyle.FixedSingle,
				Font = normal
			};
			_tabForgot.Controls.Add(txtForgotPhone);
			btnForgotSendCode = MakeBtn(_tabForgot, "获取验证码", 280, 47, 120, 26, Color.White, dark, delegate
			{
				OnForgotSendCode();
			});
			AddLabel(_tabForgot, "验证码", 16, 52, dark, bold);
			txtForgotCode = new TextBox
			{
				Location = new Point(92, 48),
				Size = new Size(180, 24),
				BorderStyle = BorderStyle.FixedSingle,
				Font = normal,
				MaxLength = 6
			};
			_tabForgot.Controls.Add(txtForgotCode);
			AddLabel(_tabForgot, "新密码", 16, 88, dark, bold);
			txtForgotPwd = new TextBox
			{
				Location = new Point(92, 84),
				Size = new Size(308, 24),
				BorderStyle = BorderStyle.FixedSingle,
				Font = normal,
				PasswordChar = '*'
			};
			_tabForgot.Controls.Add(txtForgotPwd);
			AddLabel(_tabForgot, "确认密码", 16, 124, dark, bold);
			txtForgotPwd2 = new TextBox
			{
				Location = new Point(92, 120),
				Size = new Size(308, 24),
				BorderStyle = BorderStyle.FixedSingle,
				Font = normal,
				PasswordChar = '*'
			};
			_tabForgot.Controls.Add(txtForgotPwd2);
			btnForgotSubmit = MakeBtn(_tabForgot, "确认重置密码", 92, 158, 308, 32, accent, Color.White, delegate
			{
				OnForgotSubmit();
			});
			lnkBackLogin = new LinkLabel
			{
				Text = "返回登录",
				Location = new Point(300, 198),
				Size = new Size(100, 20),
				TextAlign = ContentAlignment.MiddleRight,
				Font = normal,
				LinkColor = gray,
				ActiveLinkColor = accent
			};
			lnkBackLogin.Click += delegate
			{
				_tabs.SelectedTab = _tabLogin;
				lblMsg.Text = "";
			};
			_tabForgot.Controls.Add(lnkBackLogin);
			// Checked by default. SaveAndClose reads this box to decide whether the account is
			// saved.
			chkRemember = new CheckBox
			{
				Text = "记住登录（下次启动免输入；不勾则退出软件后需重新登录）",
				Location = new Point(14, 292),
				Size = new Size(412, 22),
				ForeColor = gray,
				Font = normal,
				Checked = true
			};
			Controls.Add(chkRemember);
			lblMsg = new Label
			{
				Location = new Point(14, 316),
				Size = new Size(412, 30),
				ForeColor = gray,
				Font = normal
			};
			Controls.Add(lblMsg);
			// Passes no click handler. Setting DialogResult on the button closes the modal dialog
			// with Cancel, and CancelButton lets the Esc key do the same.
			btnCancel = MakeBtn(this, "取消", 338, 352, 88, 28, Color.White, dark, null);
			btnCancel.DialogResult = DialogResult.Cancel;
			CancelButton = btnCancel;
			// A 1000 ms interval makes each tick one second of the countdown.
			_codeTimer = new System.Windows.Forms.Timer
			{
				Interval = 1000
			};
			_codeTimer.Tick += delegate
			{
				OnCodeTick();
			};
			// Any close that did not come through SaveAndClose, such as the title-bar close box,
			// is reported to the caller as Cancel.
			FormClosing += delegate(object s, FormClosingEventArgs e)
			{
				if (DialogResult != DialogResult.OK)
				{
					DialogResult = DialogResult.Cancel;
				}
			};
		}

		/// <summary>
		/// Shows the captcha dialog modally over this form and disposes it afterwards. Returns true
		/// only when it ends with OK.
		/// </summary>
		private bool ConfirmCaptcha()
		{
			using (CaptchaForm captchaForm = new CaptchaForm())
			{
				return captchaForm.ShowDialog(this) == DialogResult.OK;
			}
		}

		/// <summary>
		/// Wrong phone input shows a message. While this button's countdown runs, the click does
		/// nothing. Otherwise the captcha must pass before a "register" code is requested.
		/// </summary>
		private void OnSendCode()
		{
			string text = txtRegPhone.Text.Trim();
			if (!IsPhone(text))
			{
				lblMsg.Text = "请输入 11 位手机号";
			}
			else if (!_codeLeft.ContainsKey(btnSendCode))
			{
				if (!ConfirmCaptcha())
				{
					lblMsg.Text = "已取消，未发送验证码";
				}
				else
				{
					DoSendCode(text, "register", btnSendCode);
				}
			}
		}

		/// <summary>
		/// Works the same way as OnSendCode, but uses the reset tab's phone, its own button and
		/// countdown, and the "forgot" scene.
		/// </summary>
		private void OnForgotSendCode()
		{
			string text = txtForgotPhone.Text.Trim();
			if (!IsPhone(text))
			{
				lblMsg.Text = "请输入 11 位手机号";
			}
			else if (!_codeLeft.ContainsKey(btnForgotSendCode))
			{
				if (!ConfirmCaptcha())
				{
					lblMsg.Text = "已取消，未发送验证码";
				}
				else
				{
					DoSendCode(text, "forgot", btnForgotSendCode);
				}
			}
		}

		/// <summary>
		/// Disables the button at once, so no second request can start while this one is in flight.
		/// On success the button stays disabled, and the countdown re-enables it. On failure it is
		/// enabled again right away.
		/// </summary>
		private void DoSendCode(string phone, string scene, Button btn)
		{
			btn.Enabled = false;
			lblMsg.Text = "正在发送验证码…";
			ThreadPool.QueueUserWorkItem(delegate
			{
				AccountApi.Result r = AccountApi.SendCode(_cfg.ApiBaseUrl, _cfg.ApiKey, phone, scene, null);
				// Work must move back to the UI thread before touching controls. PostToUi and
				// IsDisposed skip the update when the form has already closed.
				PostToUi(new Action(delegate
				{
					if (!IsDisposed)
					{
						lblMsg.Text = r.Message;
						if (r.Ok)
						{
							StartCodeCountdown(btn);
						}
						else
						{
							btn.Enabled = true;
						}
					}
				}));
			});
		}

		/// <summary>
		/// Checks run in order: phone, then a code of exactly 6 characters after trimming, then a
		/// password of at least 6 characters. The first failure is the only message shown. The
		/// password is not trimmed, so spaces count toward its length.
		/// </summary>
		private void OnRegister()
		{
			string phone = txtRegPhone.Text.Trim();
			string code = txtRegCode.Text.Trim();
			string pwd = txtRegPwd.Text;
			if (!IsPhone(phone))
			{
				lblMsg.Text = "请输入 11 位手机号";
			}
			else if (code.Length != 6)
			{
				lblMsg.Text = "请输入 6 位验证码";
			}
			else if (pwd.Length < 6)
			{
				lblMsg.Text = "密码至少 6 位";
			}
			else
			{
				btnRegister.Enabled = false;
				lblMsg.Text = "正在注册…";
				string nick = txtRegNick.Text.Trim();
				ThreadPool.QueueUserWorkItem(delegate
				{
					AccountApi.Result r = AccountApi.Register(_cfg.ApiBaseUrl, _cfg.ApiKey, phone, code, pwd, nick);
					PostToUi(new Action(delegate
					{
						if (!IsDisposed)
						{
							// Re-enabled before the result is checked, so the user can retry after
							// a failure.
							btnRegister.Enabled = true;
							if (r.Ok)
							{
								SaveAndClose(r);
							}
							else
							{
								lblMsg.Text = r.Message;
							}
						}
					}));
				});
			}
		}

		/// <summary>
		/// Same pattern as OnRegister, with only the phone and password-length checks.
		/// </summary>
		private void OnLogin()
		{
			string phone = txtLoginPhone.Text.Trim();
			string text = txtLoginPwd.Text;
			if (!IsPhone(phone))
			{
				lblMsg.Text = "请输入 11 位手机号";
			}
			else if (text.Length < 6)
			{
				lblMsg.Text = "密码至少 6 位";
			}
			else
			{
				btnLogin.Enabled = false;
				lblMsg.Text = "正在登录…";
				ThreadPool.QueueUserWorkItem(delegate
				{
					AccountApi.Result r = AccountApi.Login(_cfg.ApiBaseUrl, _cfg.ApiKey, phone, text);
					PostToUi(new Action(delegate
					{
						if (!IsDisposed)
						{
							btnLogin.Enabled = true;
							if (r.Ok)
							{
								SaveAndClose(r);
							}
							else
							{
								lblMsg.Text = r.Message;
							}
						}
					}));
				});
			}
		}

		/// <summary>
		/// Adds one more check: both new-password boxes must match exactly. Success does not close
		/// the dialog.
		/// </summary>
		private void OnForgotSubmit()
		{
			string phone = txtForgotPhone.Text.Trim();
			string code = txtForgotCode.Text.Trim();
			string pwd = txtForgotPwd.Text;
			if (!IsPhone(phone))
			{
				lblMsg.Text = "请输入 11 位手机号";
			}
			else if (code.Length != 6)
			{
				lblMsg.Text = "请输入 6 位验证码";
			}
			else if (pwd.Length < 6)
			{
				lblMsg.Text = "新密码至少 6 位";
			}
			else if (pwd != txtForgotPwd2.Text)
			{
				lblMsg.Text = "两次输入的新密码不一致";
			}
			else
			{
				btnForgotSubmit.Enabled = false;
				lblMsg.Text = "正在重置密码…";
				ThreadPool.QueueUserWorkItem(delegate
				{
					AccountApi.Result r = AccountApi.ResetPassword(_cfg.ApiBaseUrl, _cfg.ApiKey, phone, code, pwd);
					PostToUi(new Action(delegate
					{
						if (!IsDisposed)
						{
							btnForgotSubmit.Enabled = true;
							if (!r.Ok)
							{
								lblMsg.Text = r.Message;
							}
							else
							{
								// After a reset, the dialog switches to the login tab with the
								// phone filled in. It clears every code and password box and
								// focuses the login password.
								txtLoginPhone.Text = phone;
								txtLoginPwd.Text = "";
								txtForgotCode.Text = "";
								txtForgotPwd.Text = "";
								txtForgotPwd2.Text = "";
								_tabs.SelectedTab = _tabLogin;
								lblMsg.Text = "密码已重置，请用新密码登录";
								txtLoginPwd.Focus();
							}
						}
					}));
				});
			}
		}

		/// <summary>
		/// Posts the result of a request to the UI thread. A dialog that has already closed has no
		/// window to post to, and the result is dropped.
		/// </summary>
		private void PostToUi(Action update)
		{
			try
			{
				BeginInvoke(update);
			}
			catch (InvalidOperationException)
			{
			}
		}

		/// <summary>
		/// Builds the in-memory account from the server result. If RegisterTime is missing or
		/// cannot be parsed, it becomes null.
		/// </summary>
		private void SaveAndClose(AccountApi.Result r)
		{
			_cfg.Account = new AccountInfo
			{
				Phone = r.Phone,
				NickName = r.NickName,
				IsFree = r.IsFree,
				IsEnabled = r.IsEnabled,
				RegisterTime = ParseTime(r.RegisterTime),
				LoginTime = DateTime.Now,
				LoggedIn = true,
				Remember = chkRemember.Checked
			};
			// When "remember" is off, Save leaves the account out of config.xml and it stays in
			// memory only.
			AppConfig.Save(_cfg);
			// DialogResult is set before Close so that the FormClosing handler keeps OK.
			DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// Sets the button text right away, because the first tick comes one second later. Calling
		/// Start on a timer that is already running just leaves it running for the other button.
		/// </summary>
		private void StartCodeCountdown(Button btn)
		{
			_codeLeft[btn] = 60;
			btn.Text = "60 秒后重发";
			_codeTimer.Start();
		}

		/// <summary>
		/// Loops over a copy of the keys, because writing to the dictionary while enumerating its
		/// Keys would throw. Buttons that expire are collected and removed after the loop. Example:
		/// starting at 60, the first tick shows 59. The tick that finds 1 computes 0 and restores
		/// the button. That is about 60 seconds in all.
		/// </summary>
		private void OnCodeTick()
		{
			System.Collections.Generic.List<Button> list = new System.Collections.Generic.List<Button>();
			foreach (Button key in new System.Collections.Generic.List<Button>(_codeLeft.Keys))
			{
				int num = _codeLeft[key] - 1;
				if (num <= 0)
				{
					list.Add(key);
				}
				else
				{
					_codeLeft[key] = num;
					key.Text = num + " 秒后重发";
				}
			}
			foreach (Button item in list)
			{
				_codeLeft.Remove(item);
				item.Text = "获取验证码";
				item.Enabled = true;
			}
			if (_codeLeft.Count == 0)
			{
				_codeTimer.Stop();
			}
		}

		/// <summary>
		/// Accepts exactly 11 ASCII digits starting with '1'. For example, "12345678901" passes.
		/// "02345678901" and a 10-digit string fail.
		/// </summary>
		private static bool IsPhone(string s)
		{
			if (string.IsNullOrEmpty(s) || s.Length != 11)
			{
				return false;
			}
			string text = s;
			foreach (char c in text)
			{
				if (c < '0' || c > '9')
				{
					return false;
				}
			}
			return s[0] == '1';
		}

		/// <summary>
		/// Null, empty or unparseable input gives null. TryParse uses the current culture.
		/// </summary>
		private static DateTime? ParseTime(string s)
		{
			DateTime result;
			return DateTime.TryParse(s, out result) ? (DateTime?)result : null;
		}

		/// <summary>
		/// Callers pass a y 4 pixels below their text box, which lines the label up with it. For
		/// example, a label at 16 sits beside a box at 12.
		/// </summary>
		private static Label AddLabel(Control parent, string text, int x, int y, Color color, Font font)
		{
			Label label = new Label
			{
				Text = text,
				Location = new Point(x, y),
				AutoSize = true,
				ForeColor = color,
				Font = font
			};
			parent.Controls.Add(label);
			return label;
		}

		/// <summary>
		/// A flat button with no border. When onClick is null, no handler is attached, as with the
		/// cancel button.
		/// </summary>
		private static Button MakeBtn(Control parent, string text, int x, int y, int w, int h, Color back, Color fore, EventHandler onClick)
		{
			Button button = new Button
			{
				Text = text,
				Location = new Point(x, y),
				Size = new Size(w, h),
				BackColor = back,
				ForeColor = fore,
				FlatStyle = FlatStyle.Flat,
				Font = new Font("Microsoft YaHei", 9f)
			};
			button.FlatAppearance.BorderSize = 0;
			if (onClick != null)
			{
				button.Click += onClick;
			}
			parent.Controls.Add(button);
			return button;
		}
	}
}
