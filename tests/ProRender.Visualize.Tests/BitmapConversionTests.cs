using LANLETRA.ProRender.CADKit.Utilities;
using Xunit;

namespace ProRender.Visualize.Tests
{
    public class BitmapConversionTests
    {
        [Fact]
        public void FloatFramesBecomeOpaqueBgraBytesAndRgbaShortsAfterDividingByAlpha()
        {
            Assert.Equal(new byte[] { 255, 63, 127, 255 }, BitmapConversionUtilities.FloatRGBAToUByteRGBA(new[] { 0.25f, 0.125f, 0.5f, 0.5f }, 1, 1));
            Assert.Equal(new ushort[] { 32767, 16383, 65535, 65535 }, BitmapConversionUtilities.FloatRGBAToUShortRGBA(new[] { 0.5f, 0.25f, 1f, 1f }, 1, 1));
        }

        [Fact]
        public void AttenuationScalesEveryChannelBeforeClampingToTheShortRange()
        {
            Assert.Equal(new ushort[] { 65535, 65535, 65535, 65535 },
                BitmapConversionUtilities.AttenuateFloatRGBAToUShortRGBA(new[] { 0.9f, 0.9f, 0.9f, 1f }, 1, 1, 1.5f, 1.5f, 1.5f));
            Assert.Equal(new ushort[] { 16383, 16383, 16383, 65535 },
                BitmapConversionUtilities.AttenuateFloatRGBAToUShortRGBA(new[] { 0.5f, 0.5f, 0.5f, 1f }, 1, 1, 0.5f, 0.5f, 0.5f));
        }

        [Fact]
        public void LevelsLiftBlackToTheBlackLevelAndLeaveAlphaAlone()
        {
            Assert.Equal(new byte[] { 25, 25, 25, 7 }, BitmapConversionUtilities.LevelUByteRGBAToUByteRGBA(new byte[] { 0, 0, 0, 7 }, 1, 1, 0.1f, 0.9f));
        }
    }
}
