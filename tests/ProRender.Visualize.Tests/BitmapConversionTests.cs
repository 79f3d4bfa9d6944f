/*
 * Checks the float-to-integer pixel converters on one-pixel images: colour divided by alpha,
 * channel order, scaling with clamping, and black and white levels.
 */
using LANLETRA.ProRender.CADKit.Utilities;
using Xunit;

namespace ProRender.Visualize.Tests
{
    public class BitmapConversionTests
    {
        [Fact]
        public void FloatFramesBecomeOpaqueBgraBytesAndRgbaShortsAfterDividingByAlpha()
        {
            // (0.25, 0.125, 0.5) over alpha 0.5 gives (0.5, 0.25, 1). The bytes come out blue
            // first and truncated (0.5 × 255 = 127.5 → 127), with alpha forced to 255.
            Assert.Equal(new byte[] { 255, 63, 127, 255 }, BitmapConversionUtilities.FloatRGBAToUByteRGBA(new[] { 0.25f, 0.125f, 0.5f, 0.5f }, 1, 1));
            // Shorts keep RGBA order. Alpha 1 leaves colour unchanged, and 0.5 × 65535 = 32767.5
            // truncates to 32767.
            Assert.Equal(new ushort[] { 32767, 16383, 65535, 65535 }, BitmapConversionUtilities.FloatRGBAToUShortRGBA(new[] { 0.5f, 0.25f, 1f, 1f }, 1, 1));
        }

        [Fact]
        public void AttenuationScalesEveryChannelBeforeClampingToTheShortRange()
        {
            // 0.9 × 1.5 = 1.35 overshoots, so it is clamped to 65535.
            Assert.Equal(new ushort[] { 65535, 65535, 65535, 65535 },
                BitmapConversionUtilities.AttenuateFloatRGBAToUShortRGBA(new[] { 0.9f, 0.9f, 0.9f, 1f }, 1, 1, 1.5f, 1.5f, 1.5f));
            // 0.5 × 0.5 = 0.25, which is 16383.75 of 65535 and truncates to 16383.
            Assert.Equal(new ushort[] { 16383, 16383, 16383, 65535 },
                BitmapConversionUtilities.AttenuateFloatRGBAToUShortRGBA(new[] { 0.5f, 0.5f, 0.5f, 1f }, 1, 1, 0.5f, 0.5f, 0.5f));
        }

        [Fact]
        public void LevelsLiftBlackToTheBlackLevelSaturateBrightPixelsAndLeaveAlphaAlone()
        {
            // Black 0 is lifted to 0.1 of 255, which truncates to 25, and alpha 7 passes through
            // untouched.
            Assert.Equal(new byte[] { 25, 25, 25, 7 }, BitmapConversionUtilities.LevelUByteRGBAToUByteRGBA(new byte[] { 0, 0, 0, 7 }, 1, 1, 0.1f, 0.9f));

            // A bright float pixel saturates once the black level is added: it does not wrap past the range.
            Assert.Equal(new ushort[] { 65535, 6553, 36044, 65535 }, BitmapConversionUtilities.LevelFloatRGBAToUShortRGBA(new[] { 2f, 0f, 0.5f, 1f }, 1, 1, 0.1f, 1f));
            // The byte form writes blue first: blue 2 saturates at 255, and red 0.5 lands at 0.55
            // of 255 (140), the black level plus half the span up to white.
            Assert.Equal(new byte[] { 255, 25, 140, 255 }, BitmapConversionUtilities.LevelFloatRGBAToUByteRGBA(new[] { 0.5f, 0f, 2f, 1f }, 1, 1, 0.1f, 1f));
        }
    }
}
