/*
 * Wraps each account-server call in one HTTP request built by Send, which adds the device header
 * and an optional bearer header, sends a JSON body for POST, and hands the response to Parse.
 * Parse turns the reply's code, msg and data fields into an ApiResult. Failures come back as
 * results too: code -1 when no response arrives and -2 when the body isn't a JSON object. JsonUtil
 * reads fields leniently, so a missing or odd field yields "" or 0 instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace PelriRix
{
    /// <summary>接口返回：code 200 为成功，data 为业务数据</summary>
    internal sealed class ApiResult
    {
        /// <summary>
        /// Copied from the reply's code field, where a missing code reads as 0. The values -1 and
        /// -2 are set locally for network and parse failures.
        /// </summary>
        public int Code;
        public string Msg = "";
        /// <summary>
        /// Null when the reply has no data field, or when data isn't a JSON object (for example an
        /// array or a string).
        /// </summary>
        public Dictionary<string, object> Data;

        public bool Ok { get { return Code == 200; } }
    }

    /// <summary>
    /// 账号服务器接口：扫码登录、用户信息、问题反馈。
    /// 每个请求都带本机设备标识（同一账号同一时间仅 1 台设备可登录）；
    /// 从不抛异常，网络或解析失败返回带提示语的失败结果。
    /// </summary>
    internal static class ApiClient
    {
        /// <summary>
        /// The trailing slash is trimmed because every path passed to Send starts with one.
        /// </summary>
        private static readonly string BaseUrl = (ConfigurationManager.AppSettings["ApiBaseUrl"] ?? "https://api.qingshi.example").TrimEnd('/');

        public static ApiResult CreateQrCode()
        {
            return Send("POST", "/api/login/qrcode", null, null);
        }

        public static ApiResult PollQrCode(string uuid)
        {
            // The id is escaped as a single path segment. A null id becomes empty, so the path
            // ends in a slash.
            return Send("GET", "/api/login/qrcode/" + Uri.EscapeDataString(uuid ?? ""), null, null);
        }

        public static ApiResult GetUserInfo(string token)
        {
            return Send("GET", "/api/user/info", token, null);
        }

        /// <summary>提交反馈；成功返回 null，失败返回给用户看的原因</summary>
        public static string SendFeedback(string token, string content)
        {
            var body = new Dictionary<string, object> { { "content", content } };
            ApiResult r = Send("POST", "/api/feedback", token, body);
            if (r.Ok) return null;
            // Any non-200 result reaches here, including the local -1 and -2 ones. The server's
            // message is preferred, and the fixed text covers an empty one.
            return string.IsNullOrEmpty(r.Msg) ? "服务器未接受反馈，请稍后重试" : r.Msg;
        }

        private static ApiResult Send(string method, string path, string token, Dictionary<string, object> body)
        {
            var serializer = new JavaScriptSerializer();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
                req.Method = method;
                // Both values are in milliseconds. Timeout covers getting the response, and
                // ReadWriteTimeout covers writing the body and reading the reply.
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                req.UserAgent = "PelriRix/" + FenvaNix.Diagnostics.Version;
                req.Headers["X-Device-Id"] = AppConfig.DeviceId;
                if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = "Bearer " + token;
                if (method == "POST")
                {
                    // A POST always carries a JSON object, "{}" when no body is given. The length
                    // header and the stream write both use the same encoded UTF-8 bytes.
                    byte[] bytes = Encoding.UTF8.GetBytes(serializer.Serialize(body ?? new Dictionary<string, object>()));
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = bytes.Length;
                    using (Stream stream = req.GetRequestStream()) { stream.Write(bytes, 0, bytes.Length); }
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    return Parse(serializer, resp);
                }
            }
            catch (WebException ex)
            {
                // An error status may still carry the server's own code and message.
                var resp = ex.Response as HttpWebResponse;
                if (resp != null)
                {
                    // Parse catches its own errors, so an error body that isn't JSON still ends as
                    // a -2 result instead of escaping the catch block.
                    using (resp) { return Parse(serializer, resp); }
                }
                return new ApiResult { Code = -1, Msg = "网络连接失败，请检查网络后重试" };
            }
            catch (Exception)
            {
                return new ApiResult { Code = -1, Msg = "网络连接失败，请检查网络后重试" };
            }
        }

        private static ApiResult Parse(JavaScriptSerializer serializer, HttpWebResponse resp)
        {
            try
            {
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var root = serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    if (root == null) throw new FormatException();
                    var result = new ApiResult();
                    // The code is read as text and parsed back, so 200 sent as a number or as the
                    // string "200" both give Ok. A value like 200.5 fails to parse and gives 0.
                    result.Code = (int)JsonUtil.GetLong(root, "code");
                    result.Msg = JsonUtil.GetString(root, "msg");
                    result.Data = root.ContainsKey("data") ? root["data"] as Dictionary<string, object> : null;
                    return result;
                }
            }
            catch (Exception)
            {
                return new ApiResult { Code = -2, Msg = "服务器返回数据异常，请稍后重试" };
            }
        }
    }

    /// <summary>JavaScriptSerializer 解析结果的取值：缺失或类型不符返回 "" / 0</summary>
    internal static class JsonUtil
    {
        public static string GetString(Dictionary<string, object> map, string key)
        {
            object value;
            if (map == null || !map.TryGetValue(key, out value) || value == null) return "";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static long GetLong(Dictionary<string, object> map, string key)
        {
            long n;
            return long.TryParse(GetString(map, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }
    }
}
