using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

namespace BrariVia.Update.Tests
{
    /// <summary>Job 6: trust a URL in the code access security policy.</summary>
    public class SecurityTests
    {
        [Fact]
        public void SecSetter_SavesTheGroupInTheMachinePolicy()
        {
            // Mono keeps its machine policy beside machine.config; it is put back as it was, since Mono
            // cannot read a policy with a URL group again
            string policy = Path.Combine(Path.GetDirectoryName(RuntimeEnvironment.SystemConfigurationFile), "security.config");
            byte[] before = File.ReadAllBytes(policy);
            try
            {
                UpdateClient client = new UpdateClient();

                Assert.True(client.SecSetter("UpdateClientTests", "old", "FullTrust", "http://127.0.0.1/old/*"));
                Assert.True(client.SecSetter("UpdateClientTests", "set by the tests", "Nothing", "http://127.0.0.1/*"));
                Assert.False(client.SecSetter("UpdateClientTests", "unknown set", "NoSuchSet", "http://127.0.0.1/*"));

                string saved = File.ReadAllText(policy);
                Match group = Regex.Match(saved, "<CodeGroup[^>]*Name=\"UpdateClientTests\".*?</CodeGroup>", RegexOptions.Singleline);
                Assert.True(group.Success);
                Assert.Contains("Description=\"set by the tests\"", group.Value);
                Assert.Contains("Url=\"http://127.0.0.1/*\"", group.Value);
                Assert.Contains("Name=\"Nothing\"", group.Value);
                Assert.Single(Regex.Matches(saved, "Name=\"UpdateClientTests\""));
            }
            finally
            {
                File.WriteAllBytes(policy, before);
            }
        }
    }
}
