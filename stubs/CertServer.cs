// Stand-in for the provider's certificate server, which no machine here reaches: an HttpListener
// on 127.0.0.1 (a free port) that serves ca.crt, copied beside the tests, at /ca.crt, and 404 to any other path.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CertInstaller.Tests
{
    class CertServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly byte[] cert = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ca.crt"));
        public string Prefix { get; }
        public string CertUrl => Prefix + "ca.crt";

        public CertServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var response = context.Response;
                if (context.Request.Url.AbsolutePath == "/ca.crt")
                {
                    response.OutputStream.Write(cert, 0, cert.Length);
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
