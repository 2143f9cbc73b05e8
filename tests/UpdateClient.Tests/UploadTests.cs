using System;
using System.Collections.Generic;
using System.IO;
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
            byte[] big = new byte[250 * 1024];
            new Random(2).NextBytes(big);
            File.WriteAllBytes(Path.Combine(dir, "data.bin"), big);
            File.WriteAllText(Path.Combine(dir, "note.txt"), "note");
            string[] tempsBefore = Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp");
            UpdateClient client = new UpdateClient(fixture.Url);
            List<double> percents = new List<double>();
            client.OnUploadFile += (sender, percent) => percents.Add(percent);

            Assert.True(client.UploadFile("7", "42", new[] { Path.Combine(dir, "data.bin"), Path.Combine(dir, "note.txt") }, true));

            Assert.True(percents.Count > 1);
            Assert.Equal(100, percents[percents.Count - 1]);
            Assert.Equal(tempsBefore, Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp"));
            string zip = Assert.Single(Directory.GetFiles(Path.Combine(fixture.Root, "uploads", "7", "42")));
            using (ZipFile file = new ZipFile(zip))
            {
                Assert.Equal(2, file.Count);
                Assert.Equal(big, Read(file, "data.bin"));
                Assert.Equal("note", System.Text.Encoding.UTF8.GetString(Read(file, "note.txt")));
            }
        }

        private static byte[] Read(ZipFile file, string name)
        {
            MemoryStream content = new MemoryStream();
            file.GetInputStream(file.GetEntry(name)).CopyTo(content);
            return content.ToArray();
        }
    }
}
