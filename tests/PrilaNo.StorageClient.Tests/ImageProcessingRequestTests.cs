/*
 * Checks the query string an image request builds from its quality, width and height strings.
 */
using PrilaNo.Data;
using Xunit;

namespace PrilaNo.Tests
{
    public class ImageProcessingRequestTests
    {
        [Theory]
        [InlineData("80", "200", null, "q=80&w=200")]
        [InlineData(null, "", null, "")]
        [InlineData("100", "wide", "50", "h=50")]
        public void GetRequestParameters_gives_the_requested_query(string q, string w, string h, string expected)
        {
            Assert.Equal(expected, new ImageProcessingRequest(q, w, h).GetRequestParameters());
        }
    }
}
