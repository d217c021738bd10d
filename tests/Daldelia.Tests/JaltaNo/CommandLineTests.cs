using Daldelia.Tests.Lib;
using Utility.Video;
using Xunit;

namespace Daldelia.Tests.JaltaNo
{
    public class CommandLineTests
    {
        [Fact]
        public void ArgumentsBindToActionsThroughNConsoler()
        {
            var video = ChecksumTests.MakeFile(5 * 1024 * 1024 + 1, 9);

            var result = JaltaNoRunner.Run("CalculateHash \"" + video + "\"");
            Assert.True(result.ExitCode == 0, result.Error);
            Assert.Equal(Checksum.Compute(video), result.Output.Trim());

            result = JaltaNoRunner.Run("download \"" + video + "\" /username:someone");
            Assert.Equal(255, result.ExitCode);
            Assert.Equal("Missing required parameter 'languages'", result.Error.Trim());

            result = JaltaNoRunner.Run("detect Title \"" + video + "\" /showOnlyErrors /showOnlyErrors");
            Assert.Equal("Parameter 'showOnlyErrors' is set more than once", result.Error.Trim());

            result = JaltaNoRunner.Run("watch /tmp \"*.avi\" en /-recursive");
            Assert.Equal("Missing parameter: username", result.Error.Trim());

            result = JaltaNoRunner.Run("help download");
            Assert.Contains("usage: JaltaNo download file languages [/priority:value]", result.Output);
        }
    }
}
