using System.IO;
using Xunit;

namespace BradeVan.Tests
{
    [Collection("mod")]
    public class StartTests
    {
        readonly ModHost host = ModHost.Instance;

        [Fact]
        public void Ping_answers_without_token()
        {
            var (code, body) = host.Get("/ping", token: false);
            Assert.Equal(200, code);
            Assert.Contains("\"ok\":true", body);
        }
    }
}
