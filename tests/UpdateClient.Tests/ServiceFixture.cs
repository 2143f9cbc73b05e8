using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BrariVia.Update.Stubs;
using Microsoft.CSharp;
using Xunit;

namespace BrariVia.Update.Tests
{
    /// <summary>The stand-in update service on a free port of 127.0.0.1, serving a fresh folder.</summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// The GUID gives each fixture instance its own root, so runs never share files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "updateclient-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        private readonly UpdateService service;

        public ServiceFixture()
        {
            // Port 0 lets the system pick a free port. The probe reads it and releases it so the
            // service can bind it.
            int port = FreePort();
            Directory.CreateDirectory(Root);
            service = new UpdateService(Root, port);
            service.Start();
            // Url has no trailing slash, so tests append paths such as "/10/plugins/".
            Url = "http://127.0.0.1:" + port;
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>A fresh empty folder below the fixture's.</summary>
        public string NewDir(string name)
        {
            string dir = Path.Combine(Root, name);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Writes a small program that waits a moment, then appends its file
        /// name and arguments as a line to log.txt beside it. Its Main takes the arguments, or none.
        /// </summary>
        public void WriteProgram(string dir, string name, bool takesArgs = true)
        {
            // Each variant is compiled once per fixture and cached in Root, and later calls only
            // copy it. The copy finds its folder through Assembly.Location, so each copy logs
            // beside itself.
            string program = Path.Combine(Root, takesArgs ? "program.exe" : "program-noargs.exe");
            if (!File.Exists(program))
            {
                // Trim drops the trailing space when there are no arguments, so noargs.exe logs
                // just "noargs.exe".
                CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(
                    new CompilerParameters { GenerateExecutable = true, OutputAssembly = program },
                    "using System.IO; class Program { "
                    + (takesArgs ? "static void Main(string[] args) { args = args ?? new string[0];" : "static void Main() { string[] args = new string[0];")
                    + " System.Threading.Thread.Sleep(300);"
                    + " string exe = typeof(Program).Assembly.Location;"
                    + " File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), \"log.txt\"), (Path.GetFileName(exe) + \" \" + string.Join(\" \", args)).Trim() + \"\\n\"); } }");
                // A compile error fails the calling test here, before any copy is made.
                Assert.Empty(results.Errors);
            }
            Directory.CreateDirectory(dir);
            // File.Copy does not overwrite, so each name may be written only once per folder.
            File.Copy(program, Path.Combine(dir, name));
        }

        public static void Write(string dir, string name, string text, DateTime lastWriteTime)
        {
            string file = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            // The time is set after writing, since writing the text would otherwise leave it at
            // the current time.
            File.SetLastWriteTime(file, lastWriteTime);
        }

        public void Dispose()
        {
            service.Stop();
            Directory.Delete(Root, true);
        }
    }
}
