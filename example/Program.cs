/*
 * Runs a console demo. It sets Application's platform and page URL from the first two arguments
 * and prints what WebPlatformService detects. It then starts a loopback echo server and sends
 * every remaining argument through EchoClient as a request, and then again as raw frames through
 * NativeTcpTransport. All work stays on the calling thread, because WaitFor pumps each Update
 * while it polls. The server must start before NewConfig, which takes the port the server bound.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Threading;
using GameServer;
using Google.Protobuf;
using log4net;
using log4net.Config;
using org.ElvoMex.Core.Settings;
using org.ElvoMex.Internal.Transports;
using org.ElvoMex.Tools.Internal;
using org.ElvoMex.ToolsWebGL;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // args[0] must be the exact name of a RuntimePlatform member or Enum.Parse throws, and
            // fewer than two arguments throws IndexOutOfRangeException.
            Application.platform = Enum.Parse<RuntimePlatform>(args[0]);
            Application.absoluteURL = args[1];
            WebPlatformService platform = StartPlatformService();
            Console.WriteLine($"platform: {platform.CurrentPlatform}, mobile {platform.IsMobile()}, GlobalModel IsMobile {GlobalModel.Get<bool>("IsMobile")}, " +
                              $"type {platform.GetMobileType()}, PWA {WebPlatformService.IsPlatformPWA()}, browser {platform.GetBrowserName()}, screen {platform.GetScreenSize()}");

            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            EchoServer server = new EchoServer();
            server.Start();
            TcpConfig config = NewConfig(server.Port);
            // With exactly two arguments this is empty, so both loops do nothing and the frame
            // wait below is met at once.
            string[] texts = args[2..];

            EchoClient client = new EchoClient();
            client.Init(config, LogManager.GetLogger(typeof(EchoClient)));
            foreach (string text in texts)
            {
                string result = null;
                EchoRequest request = new EchoRequest { Trx = ByteString.CopyFrom(Guid.NewGuid().ToByteArray()), Text = text };
                // result stays null until a callback sets it; if WaitFor times out after 5 s, the
                // line prints nothing after the colon.
                client.ObservableSend(request).Subscribe(response => result = response.Text, error => result = $"error {error.Message}");
                WaitFor(() => result != null, client.Update);
                Console.WriteLine($"ClientRequester: {result}");
            }
            client.Dispose();

            ConcurrentQueue<byte[]> frames = new ConcurrentQueue<byte[]>();
            NativeTcpTransport transport = new NativeTcpTransport();
            transport.Init(config, null, null, frames.Enqueue);
            WaitFor(transport.IsConnected, transport.Update);
            foreach (string text in texts)
                transport.Send(Encoding.UTF8.GetBytes(text));
            // Expects each text back as exactly one frame; otherwise the wait gives up after 5 s
            // and prints only what arrived.
            WaitFor(() => frames.Count == texts.Length, transport.Update);
            foreach (byte[] frame in frames)
                Console.WriteLine($"NativeTcpTransport: {Encoding.UTF8.GetString(frame)}");
            transport.Dispose();

            server.Stop();
            return 0;
        }

        public static WebPlatformService StartPlatformService()
        {
            WebPlatformService service = new WebPlatformService();
            foreach (string step in new[] { "Awake", "Start" })
                typeof(WebPlatformService).GetMethod(step, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);
            return service;
        }

        public static TcpConfig NewConfig(int port)
        {
            return new TcpConfig
            {
                Host = "127.0.0.1",
                Port = port,
                ReconnectDelayMls = 100,
                SendTimeoutMs = 1000,
                ReadTimeoutMs = 1000,
                Compression = true,
                CompressionFromSize = 64
            };
        }

        /// <summary>
        /// Checks done once more after the loop, so a condition met during the last update still
        /// returns true; a 5000 ms budget allows roughly 500 rounds of update and a 10 ms sleep.
        /// </summary>
        public static bool WaitFor(Func<bool> done, Action update, int timeoutMs = 5000)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!done() && DateTime.UtcNow < deadline)
            {
                update();
                Thread.Sleep(10);
            }

            return done();
        }
    }
}
