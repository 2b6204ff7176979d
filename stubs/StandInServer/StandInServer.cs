// Stand-in for PelriRix's account server and download server, which can't be had here.
// A small HTTP server on 127.0.0.1 only:
//   POST /api/login/qrcode         a new login code: uuid and a plain picture that shows it
//   GET  /api/login/qrcode/{uuid}  waiting / confirmed (with a fresh token) / expired
//   POST /phone/confirm?uuid=&nickname=&phone=   plays the user scanning and confirming a code
//   GET  /api/user/info            the profile of the token (Authorization: Bearer ...)
//   POST /api/feedback             appends the feedback to a file; needs a valid token
//   GET  /download/...             static files from the download folder
// One live token per user (the phone number): a newer login makes the older token fail, and a
// token only counts on the device (X-Device-Id) that logged in with it.
// Usage: mono StandInServer.exe PORT DOWNLOAD_DIR [FEEDBACK_FILE] [QR_SECONDS]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace StandIn
{
    public sealed class StandInServer
    {
        private sealed class QrCode
        {
            public DateTime Created;
            public string Phone;
            public bool Taken;
        }

        private sealed class User
        {
            public long Id;
            public string Nickname = "";
            public string Phone = "";
            public string Token = "";
            public string DeviceId = "";
        }

        private readonly object _sync = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _downloadDir;
        private readonly string _feedbackFile;
        private readonly TimeSpan _qrLife;
        private readonly Dictionary<string, QrCode> _codes = new Dictionary<string, QrCode>();
        private readonly Dictionary<string, User> _users = new Dictionary<string, User>();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        /// <summary>The newest login code issued, for a person or a test that plays the phone.</summary>
        public string LastUuid { get; private set; }
        /// <summary>Every request line served, as the log shows it.</summary>
        public readonly List<string> Requests = new List<string>();

        public StandInServer(int port, string downloadDir, string feedbackFile, int qrSeconds)
        {
            _downloadDir = Path.GetFullPath(downloadDir);
            _feedbackFile = feedbackFile;
            _qrLife = TimeSpan.FromSeconds(qrSeconds);
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: StandInServer.exe PORT DOWNLOAD_DIR [FEEDBACK_FILE] [QR_SECONDS]");
                Environment.Exit(2);
            }
            var server = new StandInServer(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : "feedback.log", args.Length > 3 ? int.Parse(args[3]) : 120);
            server.Start();
            Log("stand-in server on http://127.0.0.1:" + args[0] + "/, downloads from " + server._downloadDir);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            var thread = new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch { break; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private static void Log(string line)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + line);
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest req = context.Request;
            string path = req.Url.AbsolutePath;
            string note;
            try
            {
                if (path.StartsWith("/download/")) note = SendFile(context.Response, path.Substring("/download/".Length));
                else note = SendJson(context.Response, Api(req, path));
            }
            catch (Exception ex)
            {
                note = "500 " + ex.Message;
                try { context.Response.StatusCode = 500; } catch { }
            }
            string line = req.HttpMethod + " " + req.Url.PathAndQuery + " -> " + note;
            lock (_sync) Requests.Add(line);
            Log(line);
            try { context.Response.Close(); } catch { }
        }

        private Dictionary<string, object> Api(HttpListenerRequest req, string path)
        {
            string device = req.Headers["X-Device-Id"] ?? "";
            lock (_sync)
            {
                if (req.HttpMethod == "POST" && path == "/api/login/qrcode")
                {
                    string uuid = Guid.NewGuid().ToString("N");
                    _codes[uuid] = new QrCode { Created = DateTime.UtcNow };
                    LastUuid = uuid;
                    return Reply(200, "ok", new Dictionary<string, object> { { "uuid", uuid }, { "image", Picture(uuid) } });
                }
                if (req.HttpMethod == "GET" && path.StartsWith("/api/login/qrcode/"))
                {
                    QrCode code;
                    if (!_codes.TryGetValue(path.Substring("/api/login/qrcode/".Length), out code)) return Reply(404, "二维码不存在，请刷新", null);
                    if (code.Phone != null && !code.Taken)
                    {
                        // The token goes to the device that shows the code; the user's older token
                        // stops working.
                        code.Taken = true;
                        User user = _users[code.Phone];
                        user.Token = Guid.NewGuid().ToString("N");
                        user.DeviceId = device;
                        return Reply(200, "ok", new Dictionary<string, object> { { "status", "confirmed" }, { "token", user.Token } });
                    }
                    if (code.Taken || DateTime.UtcNow - code.Created > _qrLife) return Reply(200, "ok", new Dictionary<string, object> { { "status", "expired" } });
                    return Reply(200, "ok", new Dictionary<string, object> { { "status", "waiting" } });
                }
                if (req.HttpMethod == "POST" && path == "/phone/confirm")
                {
                    QrCode code;
                    string phone = req.QueryString["phone"] ?? "";
                    if (!_codes.TryGetValue(req.QueryString["uuid"] ?? "", out code) || code.Taken || DateTime.UtcNow - code.Created > _qrLife) return Reply(404, "二维码不存在或已过期", null);
                    if (phone.Length == 0) return Reply(400, "缺少手机号", null);
                    User user;
                    if (!_users.TryGetValue(phone, out user))
                    {
                        user = new User { Id = 10000 + _users.Count + 1, Phone = phone };
                        _users[phone] = user;
                    }
                    user.Nickname = req.QueryString["nickname"] ?? "";
                    code.Phone = phone;
                    return Reply(200, "已确认登录", new Dictionary<string, object> { { "id", user.Id } });
                }
                User owner = ByToken(req, device);
                if (req.HttpMethod == "GET" && path == "/api/user/info")
                {
                    if (owner == null) return Reply(401, "登录已失效，请重新登录", null);
                    return Reply(200, "ok", new Dictionary<string, object> { { "id", owner.Id }, { "nickname", owner.Nickname }, { "phone", owner.Phone } });
                }
                if (req.HttpMethod == "POST" && path == "/api/feedback")
                {
                    if (owner == null) return Reply(401, "登录已失效，请重新登录后再反馈", null);
                    string content;
                    using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                    {
                        var body = _json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                        content = body != null && body.ContainsKey("content") ? Convert.ToString(body["content"]) : "";
                    }
                    if (content.Length == 0) return Reply(400, "反馈内容为空", null);
                    string entry = "==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 用户 " + owner.Id + "（设备 " + device + "）\n" + content + "\n";
                    File.AppendAllText(_feedbackFile, entry, Encoding.UTF8);
                    Log("feedback\n" + entry);
                    return Reply(200, "ok", null);
                }
                return Reply(404, "接口不存在", null);
            }
        }

        private User ByToken(HttpListenerRequest req, string device)
        {
            string auth = req.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ")) return null;
            string token = auth.Substring("Bearer ".Length);
            foreach (User user in _users.Values)
            {
                if (user.Token.Length > 0 && user.Token == token && user.DeviceId == device) return user;
            }
            return null;
        }

        private static Dictionary<string, object> Reply(int code, string msg, Dictionary<string, object> data)
        {
            return new Dictionary<string, object> { { "code", code }, { "msg", msg }, { "data", data } };
        }

        private string SendJson(HttpListenerResponse resp, Dictionary<string, object> body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(_json.Serialize(body));
            resp.ContentType = "application/json; charset=utf-8";
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            var data = body["data"] as Dictionary<string, object>;
            return body["code"] + " " + body["msg"] + (data != null && data.ContainsKey("status") ? " " + data["status"] : "");
        }

        private string SendFile(HttpListenerResponse resp, string relative)
        {
            string file = Path.GetFullPath(Path.Combine(_downloadDir, Uri.UnescapeDataString(relative)));
            if (!file.StartsWith(_downloadDir + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                resp.StatusCode = 404;
                return "404 not found";
            }
            using (FileStream stream = File.OpenRead(file))
            {
                resp.ContentLength64 = stream.Length;
                resp.ContentType = "application/octet-stream";
                try { stream.CopyTo(resp.OutputStream); }
                catch (HttpListenerException) { return "200 cut off after " + stream.Position + " bytes"; }
                return "200 " + stream.Length + " bytes";
            }
        }

        // Not a real QR code: a plain picture that shows the code and how to confirm it.
        private static string Picture(string uuid)
        {
            using (var bitmap = new Bitmap(240, 240))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericMonospace, 9f))
            using (var stream = new MemoryStream())
            {
                g.Clear(Color.White);
                g.DrawRectangle(Pens.Black, 4, 4, 231, 231);
                g.DrawString("STAND-IN LOGIN CODE\n\n" + uuid.Substring(0, 16) + "\n" + uuid.Substring(16) + "\n\nconfirm with:\nPOST /phone/confirm\n?uuid=...&phone=...\n&nickname=...", font, Brushes.Black, 14, 20);
                bitmap.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
