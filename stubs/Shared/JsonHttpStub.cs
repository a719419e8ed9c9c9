// Shared by the HTTP stand-ins in stubs/: a JSON server on a loopback port (HttpListener).
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Stubs
{
    public abstract class JsonHttpStub : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public int Port { get; private set; }

        /// <summary>
        /// Starts listening on 127.0.0.1; port 0 takes a free port.
        /// </summary>
        public void Start(int port)
        {
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// Answers one request: the status code and the object written as JSON (none when null).
        /// </summary>
        protected abstract (int Status, object Body) Handle(string method, string path, NameValueCollection headers, JsonNode body);

        protected static JsonObject Message(string key, string message)
        {
            return new JsonObject { [key] = message };
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            (int Status, object Body) reply;
            try
            {
                string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                JsonNode body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
                lock (this)
                    reply = Handle(context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Headers, body);
            }
            catch (Exception ex)
            {
                reply = (400, Message("message", ex.Message));
            }
            context.Response.StatusCode = reply.Status;
            if (reply.Body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Body is JsonNode node ? node.ToJsonString() : JsonSerializer.Serialize(reply.Body));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }
    }
}
