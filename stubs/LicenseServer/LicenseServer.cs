// Stand-in for the plug-in's licence server: a tiny HTTP server on loopback that refuses every
// request, in the service's JSON form. Nothing makes it accept: it has no keys and no accounts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace LicenseServer
{
    public class RefusingServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>Each request as (path, form fields), in arrival order.</summary>
        public List<KeyValuePair<string, Dictionary<string, string>>> Requests { get; } = new List<KeyValuePair<string, Dictionary<string, string>>>();

        public RefusingServer(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The answer to an endpoint: a check says "no", a request to act fails.</summary>
        public static string Answer(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            switch (name)
            {
                case "check-device": return "{\"success\":true,\"message\":\"设备未激活\",\"data\":{\"activated\":false}}";
                case "verify-key":
                case "verify-mac":
                case "validate-session": return "{\"success\":true,\"message\":\"验证未通过\",\"data\":{\"valid\":false}}";
                case "login": return "{\"success\":false,\"message\":\"用户名或密码错误\",\"data\":{}}";
                case "activate": return "{\"success\":false,\"message\":\"序列号无效\",\"data\":{}}";
                default: return "{\"success\":false,\"message\":\"未知请求\",\"data\":{}}";
            }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var fields = new Dictionary<string, string>();
                foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = pair.Split(new[] { '=' }, 2);
                    fields[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "";
                }
                string path = ctx.Request.Url.AbsolutePath;
                lock (Requests) Requests.Add(new KeyValuePair<string, Dictionary<string, string>>(path, fields));
                Console.WriteLine(path + " " + string.Join("&", fields.Keys));
                byte[] answer = Encoding.UTF8.GetBytes(Answer(path));
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            using (new RefusingServer(port))
            {
                Console.WriteLine($"licence server stand-in on http://127.0.0.1:{port}/ (refuses everything); Ctrl+C ends it");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
