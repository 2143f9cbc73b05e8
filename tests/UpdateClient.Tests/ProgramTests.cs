using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace BrariVia.Update.Tests
{
    /// <summary>
    /// Jobs 2, 3 and 4: install missing plugins, start the application, find a running instance.
    /// One class, so that no test's process is taken for a running instance of another's.
    /// </summary>
    public class ProgramTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// One instance serves all tests of the class, so each test picks its own folder names (10,
        /// 11, 12 and app folders) to avoid clashing in the shared root.
        /// </summary>
        private readonly ServiceFixture fixture;

        public ProgramTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Builds the XML by concatenation without escaping, so values must not contain &lt; or
        /// &amp;. run is already-built cRun XML, and an empty string gives an empty Run element.
        /// The element takes its namespace from the xmlns on the enclosing cUpdate.
        /// </summary>
        private static string Plugin(string name, string type, string pfad, string downloadPfad, string parameter, string run)
        {
            return "<cPlugin><Name>" + name + "</Name><IsInstalled><cIsInstalled><Pfad>" + pfad + "</Pfad><Type>" + type
                + "</Type></cIsInstalled></IsInstalled><DownloadPfad>" + downloadPfad + "</DownloadPfad><Run>" + run
                + "</Run><Parameter>" + parameter + "</Parameter></cPlugin>";
        }

        /// <summary>
        /// Pfad is left out, so it deserializes as null.
        /// </summary>
        private static string Run(string name, string typ, string parameter)
        {
            return "<cRun><Name>" + name + "</Name><Parameter>" + parameter + "</Parameter><Typ>" + typ + "</Typ></cRun>";
        }

        [Fact]
        public void Check_InstallsMissingPluginsAndWaitsForTheirInstallers()
        {
            string service = fixture.NewDir("10");
            string app = fixture.NewDir("app10");
            foreach (string name in new[] { "a-setup.exe", "b-setup.exe", "c-setup.exe", "d-setup.exe", "e-setup.exe" })
            {
                fixture.WriteProgram(Path.Combine(service, "plugins"), name);
            }
            // pre.exe lies in the app folder and not the service's, as plugin A's Run entry names
            // it.
            fixture.WriteProgram(app, "pre.exe");
            // an older, longer installer is overwritten whole
            File.WriteAllBytes(Path.Combine(app, "b-setup.exe"), new byte[64 * 1024]);
            // The IsInstalled paths expand %UPDATECLIENT_TESTS% to the fixture root, where no
            // .done file is ever created. Registry value 5 satisfies C's Version>3, and the
            // assertions expect C's installer not to be fetched.
            Environment.SetEnvironmentVariable("UPDATECLIENT_TESTS", fixture.Root);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\UpdateClientTests"))
            {
                key.SetValue("Version", 5);
            }
            // The service answers a GET by mapping the URL path onto its root, so
            // /10/plugins/a-setup.exe is service/plugins/a-setup.exe.
            string plugins = fixture.Url + "/10/plugins/";
            File.WriteAllText(Path.Combine(service, "update.xml"), "<cUpdate xmlns='http://tempuri.org/'><Plugin>"
                + Plugin("A", "file", @"%UPDATECLIENT_TESTS%\a.done", plugins + "a-setup.exe", "install-a", Run("pre.exe", "File", "first"))
                + Plugin("B", "dir", @"%UPDATECLIENT_TESTS%\b.done", plugins + "b-setup.exe", "", "")
                + Plugin("C", "reg", @"HKEY_CURRENT_USER\Software\UpdateClientTests#{Version>3}", plugins + "c-setup.exe", "", "")
                + Plugin("D", "file", @"%UPDATECLIENT_TESTS%\d.done", fixture.Url + "/cache/10/plugins/d-setup.exe", "", "")
                + Plugin("E", "file", @"%UPDATECLIENT_TESTS%\e.done", plugins + "e-setup.exe", "", "")
                + "</Plugin></cUpdate>"); // and no Run entries, which IgnoredPatches must take
            UpdateClient client = new UpdateClient(fixture.Url);
            // D comes through GetFile: the service has nothing at /cache for a plain GET
            client.DownloadLocations = new List<string> { fixture.Url + "/cache" };
            client.IgnoredPatches = new[] { "E" };

            Assert.True(client.Check(10, "", app, false));

            // Each program sleeps 300 ms before logging, so this order only holds if each
            // installer finishes before the next starts. B's empty parameter leaves just its name
            // after the program trims the line.
            Assert.Equal(new[] { "pre.exe first", "a-setup.exe install-a", "b-setup.exe", "d-setup.exe" },
                File.ReadAllLines(Path.Combine(app, "log.txt")));
            // The old 64 KB file is longer than the new installer, so equal bytes show no stale
            // tail is left.
            Assert.Equal(File.ReadAllBytes(Path.Combine(service, "plugins", "b-setup.exe")), File.ReadAllBytes(Path.Combine(app, "b-setup.exe")));
            Assert.False(File.Exists(Path.Combine(app, "c-setup.exe")));
            Assert.False(File.Exists(Path.Combine(app, "e-setup.exe")));
        }

        [Fact]
        public void Check_StartsTheRunEntriesWithTheirParameters()
        {
            string service = fixture.NewDir("11");
            string app = fixture.NewDir("app11");
            fixture.WriteProgram(service, "app.exe");
            fixture.WriteProgram(service, "lib.exe");
            fixture.WriteProgram(service, "noargs.exe", false);
            File.WriteAllText(Path.Combine(service, "update.xml"), "<cUpdate xmlns='http://tempuri.org/'><Run>"
                + Run("lib.exe", "Assembly", "in-process") + Run("noargs.exe", "Assembly", "") + Run("app.exe", "File", "-p") + "</Run></cUpdate>");
            UpdateClient client = new UpdateClient(fixture.Url);

            // The expected log shows the extra arguments appended only to the File entry, while
            // the Assembly entries get just their own parameter.
            Assert.True(client.Check(11, "", app, true, new[] { "extra", "args" }));

            string log = Path.Combine(app, "log.txt");
            // The two Assembly entries are already logged when Check returns, but app.exe runs as
            // its own process, so the log is polled for up to 100 × 100 ms = 10 s.
            Assert.Equal(new[] { "lib.exe in-process", "noargs.exe" }, File.ReadAllLines(log));
            for (int i = 0; i < 100 && File.ReadAllLines(log).Length < 3; i++) Thread.Sleep(100);
            Assert.Equal(new[] { "lib.exe in-process", "noargs.exe", "app.exe -p extra args" }, File.ReadAllLines(log));
        }

        [Fact]
        public void CheckInstance_FindsAnotherProcessOfTheSameName()
        {
            UpdateClient client = new UpdateClient(fixture.Url);
            Assert.False(client.CheckInstance());

            // Mono names every other managed process "mono-sgen", so the other instance is a native program
            string other = Path.Combine(fixture.NewDir("instance"), Process.GetCurrentProcess().ProcessName);
            // Relies on /bin/sleep, so this test needs a Unix system.
            File.Copy("/bin/sleep", other);
            using (Process instance = Process.Start(new ProcessStartInfo(other, "60") { UseShellExecute = false }))
            {
                try
                {
                    // The started process may not be listed at once, so this polls for up to 10 s.
                    for (int i = 0; i < 100 && UpdateClient.RunningInstance() == null; i++) Thread.Sleep(100);
                    Assert.Equal(instance.Id, UpdateClient.RunningInstance().Id);
                    Assert.True(client.CheckInstance());
                    List<string> messages = new List<string>();
                    client.OnUpdate += (sender, message) => messages.Add(message);
                    // AppId 12 has no service folder, and the single message shows Check stopped
                    // on the running instance.
                    Assert.False(client.Check(12, "", fixture.NewDir("app12"), true));
                    Assert.Equal(new[] { "Finish: Find running Instance" }, messages);
                }
                finally
                {
                    // Killing and waiting keeps the sleep copy from outliving the test and being
                    // found by the other tests.
                    instance.Kill();
                    instance.WaitForExit();
                }
            }
        }
    }
}
