/*
 * Tests the download helper against a small HTTP server on the loopback address. Serve answers
 * every request, whatever its path, with the same body. A background task keeps serving until the
 * listener is closed, which each test's using block does.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace LanraRia.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// Serves the body on a free port of 127.0.0.1, with or without "Accept-Ranges: bytes"
        /// </summary>
        static HttpListener Serve(byte[] body, bool acceptRanges)
        {
            // Port 0 lets the system pick a free port, and the probe is stopped so that the
            // HttpListener can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        // GetContext throws once the listener is stopped or disposed, and
                        // returning ends the serving task.
                        return;
                    }
                    if (acceptRanges)
                        context.Response.AddHeader("Accept-Ranges", "bytes");
                    context.Response.ContentLength64 = body.Length;
                    // A HEAD request gets the headers and Content-Length but no body.
                    if (context.Request.HttpMethod != "HEAD")
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void SimpleDownload_FetchesTheFileByteForByte()
        {
            byte[] body = new byte[50000];
            // The fixed seed gives the same 50000 bytes on every run.
            new Random(1).NextBytes(body);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

            using (HttpListener server = Serve(body, false))
            {
                Assert.True(Download.SimpleDownload(server.Prefixes.First() + "mod_data.xml", file));
            }

            // The file is compared after the server is closed, so SimpleDownload must have written
            // it completely before returning true.
            Assert.Equal(body, File.ReadAllBytes(file));
            File.Delete(file);
        }

        [Fact]
        public void Resumeable_FollowsTheAcceptRangesHeader()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".download");
            byte[] body = new byte[100];

            using (HttpListener server = Serve(body, true))
            {
                // Both servers send the same body, so only the Accept-Ranges header decides which
                // value Resumeable takes.
                Assert.True(new Download(server.Prefixes.First() + "basemod.7z", file).Resumeable);
            }
            using (HttpListener server = Serve(body, false))
            {
                Assert.False(new Download(server.Prefixes.First() + "basemod.7z", file).Resumeable);
            }
        }
    }
}
