/*
 * Runs UpdateClient.UploadFile against the fixture's service and reads the stored zip back with
 * SharpZipLib. The first test checks three things: two files go up as one zip in more than one
 * block, progress reaches 100, and no temporary file is left behind. The second test puts an
 * HttpListener proxy between client and service. The proxy passes every call on but drops the
 * answer to the second block, and the test expects the client to send that block again. Either
 * way, exactly one whole zip must end up under uploads/<first id>/<second id>.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace BrariVia.Update.Tests
{
    /// <summary>Job 5: send files to the service.</summary>
    public class UploadTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture fixture;

        public UploadTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void UploadFile_SendsOneZipInBlocksThatTheServiceStores()
        {
            string dir = fixture.NewDir("upload-source");
            // 250 KiB of seeded random data is large enough that more than one progress report is
            // expected.
            byte[] big = new byte[250 * 1024];
            new Random(2).NextBytes(big);
            File.WriteAllBytes(Path.Combine(dir, "data.bin"), big);
            File.WriteAllText(Path.Combine(dir, "note.txt"), "note");
            // These are names in the pattern Path.GetTempFileName produces. If any such file is
            // left after the upload, the later comparison fails.
            string[] tempsBefore = Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp");
            UpdateClient client = new UpdateClient(fixture.Url);
            List<double> percents = new List<double>();
            client.OnUploadFile += (sender, percent) => percents.Add(percent);

            Assert.True(client.UploadFile("7", "42", new[] { Path.Combine(dir, "data.bin"), Path.Combine(dir, "note.txt") }, true));

            Assert.True(percents.Count > 1);
            Assert.Equal(100, percents[percents.Count - 1]);
            Assert.Equal(tempsBefore, Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp"));
            // Assert.Single also fails if the upload left more than one file in the folder.
            string zip = Assert.Single(Directory.GetFiles(Path.Combine(fixture.Root, "uploads", "7", "42")));
            using (ZipFile file = new ZipFile(zip))
            {
                Assert.Equal(2, file.Count);
                Assert.Equal(big, Read(file, "data.bin"));
                Assert.Equal("note", System.Text.Encoding.UTF8.GetString(Read(file, "note.txt")));
            }
        }

        [Fact]
        public void UploadFile_SendsABlockAgainUnderItsIndexWhenItsAnswerIsLost()
        {
            string file = Path.Combine(fixture.NewDir("upload-retry"), "data.bin");
            byte[] big = new byte[250 * 1024];
            new Random(3).NextBytes(big);
            File.WriteAllBytes(file, big);
            // between client and service: the service stores the second block, but its answer is lost
            string url = "http://127.0.0.1:" + ServiceFixture.FreePort();
            HttpListener between = new HttpListener();
            between.Prefixes.Add(url + "/");
            between.Start();
            int blocks = 0;
            // The thread runs in the background so it cannot keep the test process alive. When
            // between.Stop() runs, GetContext throws and the catch ends the loop.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = between.GetContext();
                        // The body is buffered whole so it can be forwarded and also searched for
                        // "<UploadData".
                        MemoryStream body = new MemoryStream();
                        context.Request.InputStream.CopyTo(body);
                        HttpWebRequest forward = (HttpWebRequest)WebRequest.Create(fixture.Url + context.Request.RawUrl);
                        forward.Method = "POST";
                        forward.ContentType = context.Request.ContentType;
                        // SOAPAction and the cookie are copied so the service sees the same call
                        // and the same session as a direct request.
                        forward.Headers["SOAPAction"] = context.Request.Headers["SOAPAction"];
                        if (context.Request.Headers["Cookie"] != null) forward.Headers["Cookie"] = context.Request.Headers["Cookie"];
                        using (Stream stream = forward.GetRequestStream()) body.WriteTo(stream);
                        // The request is always forwarded before the answer is judged, so the
                        // service stores the second block even though its answer is then replaced.
                        using (HttpWebResponse answer = (HttpWebResponse)forward.GetResponse())
                        {
                            // Only upload calls are counted. The second one gets a bare 500
                            // instead of the service's answer, so the client has to resend it.
                            if (Encoding.UTF8.GetString(body.ToArray()).Contains("<UploadData") && ++blocks == 2)
                            {
                                context.Response.StatusCode = 500;
                                context.Response.Close();
                                continue;
                            }
                            context.Response.ContentType = answer.ContentType;
                            // The service's session cookie is passed back so that later calls from
                            // the client carry it.
                            if (answer.Headers["Set-Cookie"] != null) context.Response.AppendHeader("Set-Cookie", answer.Headers["Set-Cookie"]);
                            MemoryStream content = new MemoryStream();
                            answer.GetResponseStream().CopyTo(content);
                            // The buffered answer is sent in full before the connection closes,
                            // because the second argument is false.
                            context.Response.Close(content.ToArray(), false);
                        }
                    }
                }
                catch (Exception) { } // stopped
            }) { IsBackground = true }.Start();
            try
            {
                Assert.True(new UpdateClient(url).UploadFile("8", "42", file, false));
            }
            finally
            {
                // The listener is stopped even when the upload throws, which also ends the proxy
                // thread.
                between.Stop();
            }

            // Four upload calls reached the proxy, and one of them repeats the block whose answer
            // was dropped.
            Assert.Equal(4, blocks);
            string zip = Assert.Single(Directory.GetFiles(Path.Combine(fixture.Root, "uploads", "8", "42")));
            using (ZipFile zipFile = new ZipFile(zip))
            {
                Assert.Equal(big, Read(zipFile, "data.bin"));
            }
        }

        /// <summary>
        /// Copies the content of the entry with the given name into memory for a byte comparison.
        /// </summary>
        private static byte[] Read(ZipFile file, string name)
        {
            MemoryStream content = new MemoryStream();
            file.GetInputStream(file.GetEntry(name)).CopyTo(content);
            return content.ToArray();
        }
    }
}
