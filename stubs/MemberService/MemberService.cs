// Stand-in for the member service, a paid membership with activation and expiry (a licence server,
// not rebuilt here). It listens on 127.0.0.1 only, reads the plug-in's requests in its contract types
// and answers the member-mode query with "enabled". Everything else - sign-in, registration,
// activation, refresh, sign-out, session state and every compute request - is refused with an error
// code and message. No request, setting or date makes it grant a session.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using CadCore.Contracts;
using Newtonsoft.Json;

namespace MemberService
{
    public sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Thread worker;

        /// <summary>Starts listening on http://127.0.0.1:port/.</summary>
        public Server(int port)
        {
            Endpoint = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Endpoint);
            listener.Start();
            worker = new Thread(Serve) { IsBackground = true };
            worker.Start();
        }

        public string Endpoint { get; }

        /// <summary>A port on the loopback address that nothing listens on now.</summary>
        public static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception) { context.Response.Abort(); }
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            int status;
            object reply;
            try
            {
                var request = JsonConvert.DeserializeObject<CloudAuthRequest>(body);
                if (request?.Module == "compute")
                {
                    var compute = JsonConvert.DeserializeObject<CloudComputeRequest>(body);
                    status = 403;
                    reply = new CloudComputeResponse { Ok = false, Action = compute.Action, RequestId = compute.RequestId, Error = Refusal("MEMBER_REQUIRED", "请先使用 JLSQ 登录账号。") };
                }
                else if (request?.Action == "member_mode")
                {
                    status = 200;
                    reply = new CloudAuthResponse { Ok = true, Action = "member_mode", MembershipMode = "enabled" };
                }
                else
                {
                    status = request?.Action == null ? 400 : 403;
                    reply = new CloudAuthResponse { Ok = false, Action = request?.Action, Error = Refused(request?.Action) };
                }
            }
            catch (JsonException)
            {
                status = 400;
                reply = new CloudAuthResponse { Ok = false, Error = Refusal("BAD_REQUEST", "请求格式无效。") };
            }
            var bytes = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(reply));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static CloudError Refused(string action)
        {
            switch (action)
            {
                case "member_login": return Refusal("MEMBER_CREDENTIALS_INVALID", "账号或密码不正确。");
                case "member_register": return Refusal("MEMBER_REGISTRATION_CLOSED", "当前不开放新账号注册。");
                case "member_activate": return Refusal("MEMBER_ACTIVATION_INVALID", "激活码无效或已使用。");
                case "member_refresh":
                case "member_logout":
                case "member_session_state": return Refusal("MEMBER_INVALID_REFRESH_TOKEN", "登录已失效，请重新登录。");
                default: return Refusal("BAD_REQUEST", "请求格式无效。");
            }
        }

        private static CloudError Refusal(string code, string message) => new CloudError { Code = code, Message = message };

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>Serves on the port given, or on a free one, until stopped; prints its address first.</summary>
        public static void Main(string[] args)
        {
            using (var server = new Server(args.Length > 0 ? int.Parse(args[0]) : FreePort()))
            {
                Console.WriteLine(server.Endpoint);
                Console.Out.Flush();
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
