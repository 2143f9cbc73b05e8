/*
 * Runs UpdateClient.Check against the update service that ServiceFixture hosts. Each test makes a
 * service folder and an application folder through the fixture. It calls Check with the same
 * number used to name its service folder, then checks the application folder and the events the
 * client raised. The tests share one fixture, so each test gives its folders different names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace BrariVia.Update.Tests
{
    /// <summary>Job 1: update an application's files from the update service.</summary>
    public class UpdateTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// One fixed write time is used on both sides, so files that should count as equal have
        /// exactly the same time.
        /// </summary>
        private static readonly DateTime Time = new DateTime(2024, 5, 6, 7, 8, 9);
        private readonly ServiceFixture fixture;

        public UpdateTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Check_FetchesMissingAndChangedFilesAndSkipsTheRest()
        {
            string service = fixture.NewDir("1");
            string app = fixture.NewDir("app1");
            // The random content is seeded, so every run writes the same bytes.
            byte[] big = new byte[50000];
            new Random(1).NextBytes(big);
            File.WriteAllBytes(Path.Combine(service, "new.bin"), big);
            File.SetLastWriteTime(Path.Combine(service, "new.bin"), Time);
            ServiceFixture.Write(service, "sub/deep.txt", "deep", Time);
            ServiceFixture.Write(service, "changed.txt", "server", Time);
            // changed.txt differs only in content, stale.txt only in write time and equal.txt in
            // neither.
            ServiceFixture.Write(app, "changed.txt", "client", Time);
            ServiceFixture.Write(service, "stale.txt", "same", Time);
            ServiceFixture.Write(app, "stale.txt", "same", Time.AddDays(-1));
            ServiceFixture.Write(service, "equal.txt", "equal", Time);
            ServiceFixture.Write(app, "equal.txt", "equal", Time);
            ServiceFixture.Write(service, "ignored.txt", "x", Time);
            ServiceFixture.Write(service, "notwanted.txt", "x", Time);
            // a name that reaches outside the target folder; the service would refuse to send it
            File.WriteAllText(Path.Combine(service, "update.xml"), "<cUpdate xmlns='http://tempuri.org/'><Files><cFile>"
                + "<Name>..\\outside.txt</Name><MD5HASH>0</MD5HASH><LastWriteTime>2024-01-01T00:00:00</LastWriteTime></cFile></Files></cUpdate>");

            UpdateClient client = new UpdateClient(fixture.Url);
            // The names are given in a different case from the service files, so these checks pass
            // only if the client matches names without regard to case.
            client.IgnoreFiles = new[] { "IGNORED.txt" };
            client.AddNotToDownload("NotWanted.txt");
            // Starting at -1 makes the count assertion fail if OnFinishFiles is never raised.
            int updated = -1;
            client.OnFinishFiles += (sender, count) => updated = count;
            List<double> percents = new List<double>();
            // Only answers larger than new.bin itself can carry it, so this drops the progress of
            // the smaller answers.
            client.OnDownloadFile += (sender, percent, totalSize) => { if (totalSize > big.Length) percents.Add(percent); };

            Assert.True(client.Check(1, "", app, false));

            // The four counted files are new.bin, sub/deep.txt, changed.txt and stale.txt.
            // equal.txt, ignored.txt and notwanted.txt are not counted.
            Assert.Equal(4, updated);
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(app, "new.bin")));
            Assert.Equal("deep", File.ReadAllText(Path.Combine(app, "sub", "deep.txt")));
            Assert.Equal("server", File.ReadAllText(Path.Combine(app, "changed.txt")));
            // stale.txt is included to show that the local time, a day earlier, is replaced by the
            // service's time.
            foreach (string name in new[] { "new.bin", "changed.txt", "stale.txt", "equal.txt" })
            {
                Assert.Equal(Time, File.GetLastWriteTime(Path.Combine(app, name)));
            }
            Assert.False(File.Exists(Path.Combine(app, "ignored.txt")));
            Assert.False(File.Exists(Path.Combine(app, "notwanted.txt")));
            // The "..\" name would resolve to the fixture root, one level above the application
            // folder.
            Assert.False(File.Exists(Path.Combine(fixture.Root, "outside.txt")));
            Assert.False(File.Exists(Path.Combine(app, "update.xml")));
            // the answer with the big file arrives in several parts, reported against its full size
            Assert.True(percents.Count > 1);
            Assert.True(percents[0] < 100);
            Assert.Equal(100, percents[percents.Count - 1]);
        }

        [Fact]
        public void Check_MakeCopyOfUpdatesFiles_MovesReplacedFilesIntoADatedFolder()
        {
            string service = fixture.NewDir("2");
            string app = fixture.NewDir("app2");
            ServiceFixture.Write(service, "a.txt", "new", Time);
            ServiceFixture.Write(app, "a.txt", "old", Time);
            UpdateClient client = new UpdateClient(fixture.Url);
            // With copying on, the file being replaced goes into a folder named after today's
            // date, yyMMdd.
            client._MakeCopyOfUpdatesFiles = true;
            List<string> created = new List<string>();
            client.OnUpdateDirCreated += (sender, dir) => created.Add(dir);

            Assert.True(client.Check(2, "", app, false));
            // Changing the local file gives the second Check something to replace again. That
            // day's folder already exists, so the client must fall back to the name with "01"
            // appended.
            ServiceFixture.Write(app, "a.txt", "older", Time);
            Assert.True(client.Check(2, "", app, false));

            string day = Path.Combine(app, DateTime.Now.ToString("yyMMdd"));
            // Both sides are made full paths, so the comparison does not depend on how the client
            // writes the folder path.
            Assert.Equal(new[] { day, day + "01" }, created.ConvertAll(Path.GetFullPath));
            Assert.Equal("old", File.ReadAllText(Path.Combine(day, "a.txt")));
            Assert.Equal("older", File.ReadAllText(Path.Combine(day + "01", "a.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "a.txt")));
        }

        [Fact]
        public void Check_ReturnsFalseAndFetchesNothingOnceCanceled()
        {
            string service = fixture.NewDir("3");
            string app = fixture.NewDir("app3");
            ServiceFixture.Write(service, "a.txt", "new", Time);
            UpdateClient client = new UpdateClient(fixture.Url);
            // Cancels on the first download report.
            client.OnDownloadFile += (sender, percent, totalSize) => client.CancelAction();

            Assert.False(client.Check(3, "", app, false));

            // CanceledAction is still set after Check returns.
            Assert.True(client.CanceledAction);
            Assert.False(File.Exists(Path.Combine(app, "a.txt")));

            // canceled while the files are fetched
            client = new UpdateClient(fixture.Url);
            // This time the cancel comes from OnDownload, which is raised while the files are
            // being fetched.
            client.OnDownload += (sender, max, pos) => client.CancelAction();
            Assert.False(client.Check(3, "", app, false));
            Assert.False(File.Exists(Path.Combine(app, "a.txt")));
        }
    }
}
