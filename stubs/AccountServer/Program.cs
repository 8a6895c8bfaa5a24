/*
 * STAND-IN, not the real service: a plain local replacement for the photo printer's account, sign-in,
 * billing and update service, so that the program's AccountApi / PresenceReporter / update check can run
 * on this machine. HttpListener on 127.0.0.1 only.
 *
 * Protocol (the same as src/AccountApi.cs): POST application/x-www-form-urlencoded (UTF-8) to
 * /api/sendcode, /api/register, /api/login, /api/resetpassword, /api/update, /api/presence, each with
 * the field apiKey; the reply is plain UTF-8 text, one "key=value" per line (ok=1/0, message=...).
 * GET /download/<file> serves the update file.
 *
 * - Accounts (phone, password in plain text, nickname, register time) live in a file of their own,
 *   one tab-separated line each (--data, default accounts.txt beside this exe).
 * - SendCode makes a 6-digit code and prints it on this console (there is no SMS); Register and
 *   ResetPassword check it (valid 10 minutes, used once). Login checks the password.
 * - Billing answers unpaid, always: every account reply has isFree=0 (isEnabled=1). Nothing turns that off.
 * - The update check answers from --update-version and --update-file (no update when none is given).
 * - Presence reports are accepted and logged.
 *
 * Usage: mono AccountServer.exe [--port 8790] [--data accounts.txt] [--api-key KEY]
 *                               [--update-version 1.0.1.0 --update-file Setup.exe [--update-notes TEXT]]
 * With --api-key, calls carrying another key are refused; without it any key is accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace AccountServer
{
    internal static class Program
    {
        sealed class Account { public string Phone, Password, NickName, RegisterTime; }

        static readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        static readonly Dictionary<string, KeyValuePair<string, DateTime>> _codes = new Dictionary<string, KeyValuePair<string, DateTime>>();
        static readonly Random _rnd = new Random();
        static string _dataFile, _apiKey, _updateVersion, _updateFile, _updateNotes = "";

        static int Main(string[] args)
        {
            int port = 8790;
            _dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--port": port = int.Parse(v); break;
                    case "--data": _dataFile = Path.GetFullPath(v); break;
                    case "--api-key": _apiKey = v; break;
                    case "--update-version": _updateVersion = v; break;
                    case "--update-file": _updateFile = Path.GetFullPath(v); break;
                    case "--update-notes": _updateNotes = v; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            Console.OutputEncoding = new UTF8Encoding(false);
            LoadAccounts();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Log("账号服务替身已启动：http://127.0.0.1:" + port + "/ ，账号文件 " + _dataFile
                + (_updateVersion != null ? "，可升级到 V" + _updateVersion + "（" + _updateFile + "）" : "，无可用更新"));
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try { Handle(ctx); }
                catch (Exception ex) { Log("处理请求出错：" + ex.Message); }
                try { ctx.Response.Close(); } catch { }
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (path.StartsWith("/download/", StringComparison.Ordinal))
            {
                string name = Uri.UnescapeDataString(path.Substring("/download/".Length));
                if (_updateFile == null || !File.Exists(_updateFile) || name != Path.GetFileName(_updateFile))
                {
                    ctx.Response.StatusCode = 404;
                    return;
                }
                byte[] bytes = File.ReadAllBytes(_updateFile);
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                Log("下载更新文件 " + name);
                return;
            }
            Dictionary<string, string> f;
            using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) f = ParseForm(sr.ReadToEnd());
            var reply = new List<string>();
            if (_apiKey != null && Field(f, "apiKey") != _apiKey)
                Reply(reply, false, "ApiKey 无效");
            else
                switch (path)
                {
                    case "/api/sendcode": SendCode(f, reply); break;
                    case "/api/register": Register(f, reply); break;
                    case "/api/login": Login(f, reply); break;
                    case "/api/resetpassword": ResetPassword(f, reply); break;
                    case "/api/update": CheckUpdate(f, reply, ctx.Request.Url.Authority); break;
                    case "/api/presence":
                        Log("在线上报：" + Field(f, "phone") + " @" + Field(f, "machine") + " " + Field(f, "state"));
                        Reply(reply, true, "ok");
                        break;
                    default: ctx.Response.StatusCode = 404; Reply(reply, false, "未知接口 " + path); break;
                }
            byte[] body = Encoding.UTF8.GetBytes(string.Join("\n", reply) + "\n");
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        static void SendCode(Dictionary<string, string> f, List<string> reply)
        {
            string phone = Field(f, "phone"), scene = Field(f, "scene");
            bool known = _accounts.ContainsKey(phone);
            if (scene == "register" && known) { Reply(reply, false, "该手机号已注册，请直接登录"); return; }
            if (scene == "forgot" && !known) { Reply(reply, false, "该手机号尚未注册"); return; }
            if (scene != "register" && scene != "forgot") { Reply(reply, false, "未知的验证码用途：" + scene); return; }
            string code = _rnd.Next(0, 1000000).ToString("D6");
            _codes[scene + ":" + phone] = new KeyValuePair<string, DateTime>(code, DateTime.Now.AddMinutes(10));
            Log("验证码 " + phone + " (" + scene + ")：" + code);
            Reply(reply, true, "验证码已发送（本机替身：见账号服务窗口）");
        }

        static void Register(Dictionary<string, string> f, List<string> reply)
        {
            string phone = Field(f, "phone");
            if (_accounts.ContainsKey(phone)) { Reply(reply, false, "该手机号已注册，请直接登录"); return; }
            if (!TakeCode("register", phone, Field(f, "code"))) { Reply(reply, false, "验证码错误或已过期"); return; }
            var a = new Account { Phone = phone, Password = Field(f, "password"), NickName = Field(f, "nickName"), RegisterTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            _accounts[phone] = a;
            SaveAccounts();
            Log("注册：" + phone + " " + a.NickName);
            AccountReply(reply, a, "注册成功");
        }

        static void Login(Dictionary<string, string> f, List<string> reply)
        {
            Account a;
            if (!_accounts.TryGetValue(Field(f, "phone"), out a)) { Reply(reply, false, "该手机号尚未注册"); return; }
            if (a.Password != Field(f, "password")) { Reply(reply, false, "密码错误"); return; }
            Log("登录：" + a.Phone);
            AccountReply(reply, a, "登录成功");
        }

        static void ResetPassword(Dictionary<string, string> f, List<string> reply)
        {
            Account a;
            string phone = Field(f, "phone");
            if (!_accounts.TryGetValue(phone, out a)) { Reply(reply, false, "该手机号尚未注册"); return; }
            if (!TakeCode("forgot", phone, Field(f, "code"))) { Reply(reply, false, "验证码错误或已过期"); return; }
            a.Password = Field(f, "password");
            SaveAccounts();
            Log("重置密码：" + phone);
            AccountReply(reply, a, "密码已重置");
        }

        static void CheckUpdate(Dictionary<string, string> f, List<string> reply, string authority)
        {
            string cur = Field(f, "version");
            Version have, latest;
            bool has = _updateVersion != null && _updateFile != null && File.Exists(_updateFile)
                       && Version.TryParse(_updateVersion, out latest)
                       && (!Version.TryParse(cur, out have) || latest > have);
            Log("检查更新：V" + cur + " @" + Field(f, "machine") + (has ? " → V" + _updateVersion : "，已是最新"));
            Reply(reply, true, has ? "发现新版本" : "已是最新版本");
            reply.Add("hasUpdate=" + (has ? "1" : "0"));
            if (!has) return;
            string name = Path.GetFileName(_updateFile);
            reply.Add("latestVersion=" + _updateVersion);
            reply.Add("fileName=" + name);
            reply.Add("notes=" + OneLine(_updateNotes));
            reply.Add("downloadUrl=http://" + authority + "/download/" + Uri.EscapeDataString(name));
        }

        /// <summary>验证码对就作废（只能用一次）；过期的同样作废。</summary>
        static bool TakeCode(string scene, string phone, string code)
        {
            KeyValuePair<string, DateTime> c;
            string key = scene + ":" + phone;
            if (!_codes.TryGetValue(key, out c)) return false;
            if (c.Value < DateTime.Now) { _codes.Remove(key); return false; }
            if (c.Key != code) return false;
            _codes.Remove(key);
            return true;
        }

        /// <summary>计费永远回答「未付费」：isFree=0。</summary>
        static void AccountReply(List<string> reply, Account a, string message)
        {
            Reply(reply, true, message);
            reply.Add("phone=" + a.Phone);
            reply.Add("nickName=" + OneLine(a.NickName));
            reply.Add("isFree=0");
            reply.Add("isEnabled=1");
            reply.Add("registerTime=" + a.RegisterTime);
        }

        static void Reply(List<string> reply, bool ok, string message)
        {
            reply.Add("ok=" + (ok ? "1" : "0"));
            reply.Add("message=" + OneLine(message));
        }

        static void LoadAccounts()
        {
            if (!File.Exists(_dataFile)) return;
            foreach (string line in File.ReadAllLines(_dataFile, Encoding.UTF8))
            {
                string[] p = line.Split('\t');
                if (p.Length >= 4) _accounts[p[0]] = new Account { Phone = p[0], Password = p[1], NickName = p[2], RegisterTime = p[3] };
            }
        }

        static void SaveAccounts()
        {
            var lines = new List<string>();
            foreach (Account a in _accounts.Values)
                lines.Add(string.Join("\t", Clean(a.Phone), Clean(a.Password), Clean(a.NickName), a.RegisterTime));
            string dir = Path.GetDirectoryName(_dataFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(_dataFile, lines, new UTF8Encoding(false));
        }

        static Dictionary<string, string> ParseForm(string body)
        {
            var f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                f[Unescape(pair.Substring(0, eq))] = Unescape(pair.Substring(eq + 1));
            }
            return f;
        }

        static string Unescape(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }

        static string Field(Dictionary<string, string> f, string key)
        {
            string v;
            return f.TryGetValue(key, out v) ? v : "";
        }

        static string OneLine(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " "); }

        static string Clean(string s) { return OneLine(s).Replace("\t", " "); }

        static void Log(string text) { Console.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text); }
    }
}
