using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BrariVia.Update.Stubs;

namespace BrariVia.Update.Tests
{
    /// <summary>The stand-in update service on a free port of 127.0.0.1, serving a fresh folder.</summary>
    public sealed class ServiceFixture : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "updateclient-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        private readonly UpdateService service;

        public ServiceFixture()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Directory.CreateDirectory(Root);
            service = new UpdateService(Root, port);
            service.Start();
            Url = "http://127.0.0.1:" + port;
        }

        /// <summary>A fresh empty folder below the fixture's.</summary>
        public string NewDir(string name)
        {
            string dir = Path.Combine(Root, name);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void Write(string dir, string name, string text, DateTime lastWriteTime)
        {
            string file = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            File.SetLastWriteTime(file, lastWriteTime);
        }

        public void Dispose()
        {
            service.Stop();
            Directory.Delete(Root, true);
        }
    }
}
