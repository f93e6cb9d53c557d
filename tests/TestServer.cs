/*
 * Serves as a one-endpoint HTTP server for the tests. Each request it gets is answered with the
 * current Status and Body. Before answering, it stores the request's path, its Authorization and
 * Server-Info headers and its parsed JSON body, and adds one to Calls. Tests set Status and Body
 * before calling and read the recorded fields after the call returns.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace UPmagoAPI.Tests
{
    /// <summary>HttpListener on a free 127.0.0.1 port: answers every call with Status and Body, keeps what was sent.</summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();
        public readonly String Url = "http://127.0.0.1:" + FreePort() + "/";
        public Int32 Status = 200;
        public String Body = "";
        public Int32 Calls;
        public String Path, Authorization, ServerInfo;
        public JObject Sent;

        public TestServer()
        {
            m_Listener.Prefixes.Add(Url);
            m_Listener.Start();
            Task.Run(Serve);
        }

        public static Int32 FreePort()
        {
            // Port 0 lets the OS pick a free loopback port. The probe is stopped at once so that
            // the port can be handed on.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Int32 port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                // Once Dispose closes the listener, GetContextAsync throws, and the loop ends.
                try { ctx = await m_Listener.GetContextAsync(); } catch (Exception) { return; }
                using (StreamReader reader = new StreamReader(ctx.Request.InputStream)) { Sent = JObject.Parse(reader.ReadToEnd()); }
                Path = ctx.Request.Url.AbsolutePath;
                Authorization = ctx.Request.Headers["Authorization"];
                ServerInfo = ctx.Request.Headers["Server-Info"];
                Calls++;
                ctx.Response.StatusCode = Status;
                // Body is written exactly as set, even when it is empty or is not JSON.
                ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(Body));
                ctx.Response.Close();
            }
        }

        public void Dispose() { m_Listener.Close(); }
    }
}
