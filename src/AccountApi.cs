/*
 * Sends URL-encoded form posts to an account server and turns its line-based key=value replies
 * into result objects. Each public method passes alternating field names and values to Post, which
 * returns a case-insensitive dictionary. ToResult, or CheckLatestUpdate directly, reads that
 * dictionary through Get and Flag. Post folds connection errors, HTTP errors and unrecognised
 * replies into ok=0 plus a message, so callers only read Ok and Message. The class keeps no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Printer
{
    // 账号服务客户端：注册 / 登录 / 找回密码 / 发验证码 / 检查更新。
    // 协议：POST 表单（application/x-www-form-urlencoded，UTF-8）到 ApiBaseUrl + "/api/动作"，每次都带 apiKey；
    // 回复是纯文本，每行一个「键=值」，如 ok=1、message=登录成功、isFree=0。
    // 所有调用都不抛异常、不返回 null：连不上 / 超时也只是 Ok=false 加一句原因。
    public static class AccountApi
    {
        /// <summary>
        /// Milliseconds, applied to both Timeout and ReadWriteTimeout of every request.
        /// </summary>
        const int TimeoutMs = 5000;

        /// <summary>账号类调用的结果。RegisterTime 是文本（yyyy-MM-dd HH:mm:ss），由界面自己解析。</summary>
        public class Result
        {
            public bool Ok;
            public string Message;
            public string Phone;
            public string NickName;
            public bool IsFree;
            public bool IsEnabled;
            public string RegisterTime;
        }

        /// <summary>检查更新的结果。</summary>
        public class UpdateCheckResult
        {
            public bool Ok;
            public bool HasUpdate;
            public string LatestVersion;
            public string FileName;
            public string Notes;
            public string DownloadUrl;
        }

        /// <summary>发短信验证码。scene："register" 注册、"forgot" 找回密码。</summary>
        public static Result SendCode(string baseUrl, string apiKey, string phone, string scene, string extra)
        {
            return ToResult(Post(baseUrl, "sendcode", apiKey, "phone", phone, "scene", scene, "extra", extra));
        }

        public static Result Register(string baseUrl, string apiKey, string phone, string code, string password, string nickName)
        {
            return ToResult(Post(baseUrl, "register", apiKey, "phone", phone, "code", code, "password", password, "nickName", nickName));
        }

        public static Result Login(string baseUrl, string apiKey, string phone, string password)
        {
            return ToResult(Post(baseUrl, "login", apiKey, "phone", phone, "password", password));
        }

        public static Result ResetPassword(string baseUrl, string apiKey, string phone, string code, string newPassword)
        {
            return ToResult(Post(baseUrl, "resetpassword", apiKey, "phone", phone, "code", code, "password", newPassword));
        }

        public static UpdateCheckResult CheckLatestUpdate(string baseUrl, string apiKey, string currentVersion, string machineName, string phone)
        {
            // On failure, Ok and HasUpdate read false and every text field is an empty string.
            var d = Post(baseUrl, "update", apiKey, "version", currentVersion, "machine", machineName, "phone", phone);
            return new UpdateCheckResult
            {
                Ok = Flag(d, "ok"),
                HasUpdate = Flag(d, "hasUpdate"),
                LatestVersion = Get(d, "latestVersion"),
                FileName = Get(d, "fileName"),
                Notes = Get(d, "notes"),
                DownloadUrl = Get(d, "downloadUrl")
            };
        }

        /// <summary>在线上报（PresenceReporter 用）：state 为 online / logout / exit 等。</summary>
        internal static bool Presence(string baseUrl, string apiKey, string phone, string state)
        {
            // The machine name comes from the local environment rather than a parameter, and only
            // the ok flag is returned.
            return Flag(Post(baseUrl, "presence", apiKey, "phone", phone, "machine", Environment.MachineName, "state", state), "ok");
        }

        static Result ToResult(Dictionary<string, string> d)
        {
            return new Result
            {
                Ok = Flag(d, "ok"),
                Message = Get(d, "message"),
                Phone = Get(d, "phone"),
                NickName = Get(d, "nickName"),
                IsFree = Flag(d, "isFree"),
                IsEnabled = Flag(d, "isEnabled"),
                RegisterTime = Get(d, "registerTime")
            };
        }

        /// <summary>发一个表单请求并把回复解析成键值；失败时返回 ok=0 和原因。</summary>
        static Dictionary<string, string> Post(string baseUrl, string action, string apiKey, params string[] fields)
        {
            // Keys are case-insensitive, so a reply line "OK=1" still satisfies Flag(d, "ok"). A
            // repeated key keeps its last value.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var sb = new StringBuilder("apiKey=" + Uri.EscapeDataString(apiKey ?? ""));
                // Fields are read in name/value pairs, and a trailing unpaired entry is dropped.
                // With 5 entries, pairs 0-1 and 2-3 are sent and entry 4 is ignored. Names are
                // appended unescaped, while values are escaped and null becomes empty.
                for (int i = 0; i + 1 < fields.Length; i += 2)
                    sb.Append('&').Append(fields[i]).Append('=').Append(Uri.EscapeDataString(fields[i + 1] ?? ""));
                byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
                // Trailing slashes are trimmed so a base URL with or without a final '/' yields
                // one slash before "api".
                var req = (HttpWebRequest)WebRequest.Create((baseUrl ?? "").TrimEnd('/') + "/api/" + action);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;
                req.KeepAlive = false;
                // The length is the UTF-8 byte count, not the character count; each Chinese
                // character in a nickname adds 3 bytes.
                req.ContentLength = data.Length;
                using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        int eq = line.IndexOf('=');
                        // The split is at the first '=', so "message=a=b" gives "a=b". Lines with
                        // no '=' or a leading '=' are skipped, and only the key is trimmed.
                        if (eq > 0) d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
                    }
                }
                // A reply without an ok key counts as a failure, though other parsed keys remain.
                if (!d.ContainsKey("ok")) { d["ok"] = "0"; d["message"] = "服务器回复无法识别"; }
            }
            catch (Exception ex)
            {
                // Any partly parsed keys are dropped so the result holds only ok and message. A
                // non-success HTTP status also arrives here as a WebException thrown by
                // GetResponse.
                d.Clear();
                d["ok"] = "0";
                d["message"] = "无法连接账号服务器：" + ex.Message;
            }
            return d;
        }

        static string Get(Dictionary<string, string> d, string key)
        {
            string v;
            // A missing key gives "" rather than null, which lets Flag call Trim safely.
            return d.TryGetValue(key, out v) ? v : "";
        }

        static bool Flag(Dictionary<string, string> d, string key)
        {
            string v = Get(d, key).Trim();
            // Only "1" or "true" (any case, with surrounding spaces ignored) count as true. "yes",
            // "2" and an empty value all read false.
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
