// Stand-in for GWUtilities.Net (an outside library that can't be had): a small HTTP server over
// System.Net.HttpListener, with only the members PVHTTPWebServer calls.
using System;
using System.Net;
using System.Threading;

namespace GWUtilities.Net
{
    public class HttpRequestEventArgs : EventArgs
    {
        public HttpListenerContext RequestContext { get; private set; }

        public HttpRequestEventArgs(HttpListenerContext ctx)
        {
            RequestContext = ctx;
        }
    }

    public class HttpServerError : EventArgs
    {
        public Exception BaseException { get; private set; }

        public HttpServerError(Exception exc)
        {
            BaseException = exc;
        }
    }

    /// <summary>
    /// Listens on one prefix on a background thread; each request is raised as IncomingRequest on
    /// a pool thread, and a failure of the listener moves RunState to Failed and is raised as
    /// ServerException.
    /// </summary>
    public class WebServer : IDisposable
    {
        public enum State { Starting, Running, Stopping, Stopped, Failed }

        public event EventHandler<HttpRequestEventArgs> IncomingRequest;
        public event EventHandler<HttpServerError> ServerException;

        public State RunState { get; private set; }

        private readonly HttpListener listener = new HttpListener();
        private Thread thrListen = null;

        public WebServer(string sPrefix)
        {
            listener.Prefixes.Add(sPrefix);
            RunState = State.Stopped;
        }

        public void Start()
        {
            if (RunState != State.Stopped)
                return;

            RunState = State.Starting;
            thrListen = new Thread(Listen) { IsBackground = true, Name = "WebServer" };
            thrListen.Start();
        }

        public void Stop()
        {
            if (RunState != State.Starting && RunState != State.Running)
                return;

            RunState = State.Stopping;
            try
            {
                listener.Stop();
            }
            catch (ObjectDisposedException)
            {
            }
            if (thrListen != null && thrListen != Thread.CurrentThread)
                thrListen.Join(5000);
            RunState = State.Stopped;
        }

        public void Dispose()
        {
            Stop();
            listener.Close();
        }

        private void Listen()
        {
            try
            {
                listener.Start();
                RunState = State.Running;

                while (RunState == State.Running)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(Dispatch, ctx);
                }
            }
            catch (Exception exc)
            {
                if (RunState == State.Stopping || RunState == State.Stopped)
                    return;

                // The error is handed on before the state changes, so a reader that sees Failed finds it.
                if (ServerException != null)
                    ServerException(this, new HttpServerError(exc));
                RunState = State.Failed;
            }
        }

        private void Dispatch(object oContext)
        {
            HttpListenerContext ctx = (HttpListenerContext)oContext;

            try
            {
                if (IncomingRequest != null)
                    IncomingRequest(this, new HttpRequestEventArgs(ctx));
            }
            catch (Exception)
            {
                // A handler that throws leaves its response unfinished: drop the connection.
                ctx.Response.Abort();
            }
        }
    }
}
