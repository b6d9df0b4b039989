// Stand-in for the HttpServer library that PlayEngine's loopback channel uses.
// Only the members that Program.cs calls; the HTTP work is done by .NET's System.Net.HttpListener.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace HttpServer
{
    public class HttpListener
    {
        private readonly System.Net.HttpListener listener = new System.Net.HttpListener();

        public event EventHandler<RequestEventArgs> RequestReceived;

        public bool IsStarted
        {
            get { return listener.IsListening; }
        }

        private HttpListener(IPAddress address, int port)
        {
            listener.Prefixes.Add(string.Format("http://{0}:{1}/", address, port));
        }

        public static HttpListener Create(IPAddress address, int port)
        {
            return new HttpListener(address, port);
        }

        // backlog: 同時に受け付ける要求の数（その数だけ受付スレッドを立てる）
        public void Start(int backlog)
        {
            listener.Start();
            for (int i = 0; i < backlog; i++)
            {
                new Thread(Accept) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Accept()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch
                {
                    return;
                }
                RequestEventArgs args = new RequestEventArgs(context.Request.Url);
                try
                {
                    if (RequestReceived != null) RequestReceived(this, args);
                    context.Response.StatusCode = (int)args.Response.Status;
                    context.Response.ContentType = args.Response.ContentType.Value;
                    byte[] body = args.Response.Body.ToArray();
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch
                {
                    context.Response.Abort();
                }
            }
        }
    }

    public class RequestEventArgs : EventArgs
    {
        public Request Request { get; }
        public Response Response { get; } = new Response();

        public RequestEventArgs(Uri uri)
        {
            Request = new Request(uri);
        }
    }

    public class Request
    {
        public Uri Uri { get; }

        public Request(Uri uri)
        {
            Uri = uri;
        }
    }

    public class Response
    {
        public ContentTypeHeader ContentType { get; } = new ContentTypeHeader();
        public MemoryStream Body { get; } = new MemoryStream();
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
    }

    public class ContentTypeHeader
    {
        public string Value { get; set; } = "text/html";
    }
}
