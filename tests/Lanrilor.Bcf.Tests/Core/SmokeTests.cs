using Lanrilor.Bcf.Core;
using Xunit;

namespace Lanrilor.Bcf.Tests.Core
{
    public class SmokeTests
    {
        [Fact]
        public void Smoke() { Assert.Equal("image/png", BcfCommentFiles.ContentType("a.PNG")); }
    }
}
