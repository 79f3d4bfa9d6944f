/*
 * Turns RGBA float pixel buffers into 16-bit or 8-bit integer buffers, and adjusts 8-bit buffers
 * in place. Each float converter divides colour by the pixel's alpha, scales to the integer range,
 * clamps only the upper end, and writes a fully opaque alpha. The 8-bit variants write the source
 * blue channel into byte 0 and red into byte 2, giving B,G,R,A order. Attenuate variants multiply
 * each channel by its own factor, and Level variants remap into a black-to-white range.
 */
using System;
using LANLETRA.ProRender.Engine.FrameBuffers;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.CADKit.Utilities
{

    public class BitmapConversionUtilities
    {

        /// <summary>
        /// given an RGBA float buffer, convert it to an RGBA unsigned short format that can then be
        /// converted to a 16 bits per channel bitmap
        /// </summary>
        /// <param name="floatpixels"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static ushort[] FloatRGBAToUShortRGBA(float[] floatpixels, int width, int height)
        {
            // This counts array elements (four per pixel), not bytes; floatpixels must hold at
            // least this many values.
            int numBytes = (width * height) * 4;
            ushort [] shortpixels = new ushort[numBytes];

            for (int index = 0; index < numBytes; index += 4)
            {
                 // Dividing by alpha undoes premultiplication. For R=0.25 and A=0.5 the result is
                 // 0.5*65535 = 32767.5, which is truncated to 32767 by the cast.
                 float alpha= floatpixels[index + 3];
                
                // convert R
                shortpixels[index] = (ushort)(Math.Min(65535, floatpixels[index] / alpha * 65535.0f));
                // convert G
                shortpixels[index + 1] = (ushort)(Math.Min(65535, floatpixels[index + 1] / alpha * 65535.0f));
                // convert B
                shortpixels[index + 2] = (ushort)(Math.Min(65535, floatpixels[index + 2] / alpha * 65535.0f));
                // convert A
                shortpixels[index + 3] = 65535; // fully opaque
            }

            // Output channels stay in R,G,B,A order, unlike the 8-bit converters.
            return shortpixels;
        }

        /// <summary>
        /// This is the 8-bit counterpart of FloatRGBAToUShortRGBA, but it reverses the colour
        /// channel order.
        /// </summary>
        public static byte[] FloatRGBAToUByteRGBA(float[] floatpixels, int width, int height)
        {
            int numBytes = (width * height) * 4;
            byte[] bytepixels = new byte[numBytes];

            for (int index = 0; index < numBytes; index += 4)
            {
                // convert R

                float alpha = floatpixels[index + 3];


                // Source channel 2 goes to byte 0 and source channel 0 goes to byte 2, so each
                // pixel is stored as B,G,R,A.
                bytepixels[index] = (byte)Math.Min(255.0f, floatpixels[index + 2] / alpha * 255.0f);
                // convert G
                bytepixels[index + 1] = (byte)Math.Min(255.0f, floatpixels[index + 1] / alpha * 255.0f);
                // convert B
                bytepixels[index + 2] = (byte)Math.Min(255.0f, floatpixels[index] / alpha * 255.0f);
                // convert A
                bytepixels[index + 3] = 255; // fully opaque
            }

            return bytepixels;
        }

        /// <summary>
        /// Each channel is scaled by its own factor after the alpha divide; a factor of 1 matches
        /// FloatRGBAToUShortRGBA.
        /// </summary>
        public static ushort[] AttenuateFloatRGBAToUShortRGBA(float[] floatpixels, int width, int height, float redattenuation, float greenattenuation, float blueattenuation)
        {
            int numBytes = (width * height) * 4;
            ushort[] shortpixels = new ushort[numBytes];

            for (int index = 0; index < numBytes; index += 4)
            {
                float alpha = floatpixels[index + 3];

                // convert R
                shortpixels[index] = (ushort)(Math.Min(65535, floatpixels[index] / alpha * 65535.0f * redattenuation));
                // convert G
                shortpixels[index + 1] = (ushort)(Math.Min(65535, floatpixels[index + 1] / alpha * 65535.0f * greenattenuation));
                // convert B
                shortpixels[index + 2] = (ushort)(Math.Min(65535, floatpixels[index + 2] / alpha * 65535.0f * blueattenuation));
                // convert A
                shortpixels[index + 3] = 65535; // fully opaque
            }

            return shortpixels;
        }

        /// <summary>
        /// The factors follow the same swapped layout, so blueattenuation scales output byte 0 and
        /// redattenuation scales byte 2.
        /// </summary>
        public static byte[] AttenuateFloatRGBAToUByteRGBA(float[] floatpixels, int width, int height, float redattenuation, float greenattenuation, float blueattenuation)
        {
            int numBytes = (width * height) * 4;
            byte[] bytepixels = new byte[numBytes];

            for (int index = 0; index < numBytes; index += 4)
            {
                // convert R

                float alpha = floatpixels[index + 3];


                bytepixels[index] =   (byte)Math.Min(255.0f, floatpixels[index + 2] / alpha * 255.0f * blueattenuation);
                // convert G
                bytepixels[index + 1] = (byte)Math.Min(255.0f, floatpixels[index + 1] / alpha * 255.0f * greenattenuation);
                // convert B
                bytepixels[index + 2] = (byte)Math.Min(255.0f, floatpixels[index] / alpha * 255.0f * redattenuation);
                // convert A
                bytepixels[index + 3] = 255; // fully opaque
            }

            return bytepixels;
        }

        /// <summary>
        /// Maps 0..1 onto blacklevel..whitelevel before scaling to 16 bits.
        /// </summary>
        public static ushort[] LevelFloatRGBAToUShortRGBA(float[] floatpixels, int width, int height, float blacklevel, float whitelevel)
        {
            int numBytes = (width * height) * 4;
            // With black 0.1 and white 0.9 the range is 0.8, so an input of 0.5 at alpha 1 gives
            // 0.5*65535*0.8 + 6553.5 = 32767.5, truncated to 32767.
            float levelrange = (whitelevel - blacklevel);
            ushort[] shortpixels = new ushort[numBytes];

            for (int index = 0; index < numBytes; index += 4)
            {
                float alpha = floatpixels[index + 3];

                // convert R
                shortpixels[index] = (ushort)Math.Min(65535, floatpixels[index] / alpha * 65535.0f * levelrange + (blacklevel * 65535.0f));
                // convert G
                shortpixels[index + 1] = (ushort)Math.Min(65535, floatpixels[index + 1] / alpha * 65535.0f * levelrange + (blacklevel * 65535.0f));
                // convert B
                shortpixels[index + 2] = (ushort)Math.Min(65535, floatpixels[index + 2] / alpha * 65535.0f * levelrange + (blacklevel * 65535.0f));
                // convert A
                shortpixels[index + 3] = 65535; // fully opaque
            }

            return shortpixels;
        }

        /// <summary>
        /// This is the 8-bit counterpart of the level mapping, with the same B,G,R,A output order
        /// as FloatRGBAToUByteRGBA.
        /// </summary>
        public static byte[] LevelFloatRGBAToUByteRGBA(float[] floatpixels, int width, int height, float blacklevel, float whitelevel)
        {
            int numBytes = (width * height) * 4;
            float levelrange = (whitelevel - blacklevel);
            byte[] bytepixels = new byte[numBytes];

            for (int index = 0; index < numBytes; index += 4)
            {
                // convert R

                float alpha = floatpixels[index + 3];


                bytepixels[index] = (byte)Math.Min(255.0f, floatpixels[index + 2] / alpha * 255.0f * levelrange + (blacklevel * 255.0f));
                // convert G
                bytepixels[index + 1] = (byte)Math.Min(255.0f, floatpixels[index + 1] / alpha * 255.0f * levelrange + (blacklevel * 255.0f)); 
                // convert B
                bytepixels[index + 2] = (byte)Math.Min(255.0f, floatpixels[index] / alpha * 255.0f * levelrange + (blacklevel * 255.0f));
                // convert A
                bytepixels[index + 3] = 255; // fully opaque
            }

            return bytepixels;
        }

        /// <summary>
        /// Modifies the caller's array in place and returns that same array. Byte 0 is scaled by
        /// blueattenuation to match the B,G,R,A layout.
        /// </summary>
        public static byte[] AttenuateUByteRGBAToUByteRGBA(byte[] pixels, int width, int height,float redattenuation, float greenattenuation, float blueattenuation)
        {
            int numBytes = (width * height) * 4;
            for (int index = 0; index < numBytes; index += 4)
            {
                // convert R

                pixels[index] = (byte)Math.Min(255.0f, pixels[index] * blueattenuation);
                // convert G
                pixels[index + 1] = (byte)Math.Min(255.0f, pixels[index + 1] * greenattenuation);
                // convert B
                pixels[index + 2] = (byte)Math.Min(255.0f, pixels[index + 2] * redattenuation);
                // A we leave alone
            }

            return pixels;

        }
        /// <summary>
        /// Works in place like AttenuateUByteRGBAToUByteRGBA. Input bytes are already 0..255, so
        /// levelrange scales them directly while blacklevel is still multiplied by 255.
        /// </summary>
        public static byte[] LevelUByteRGBAToUByteRGBA(byte[] pixels, int width, int height, float blacklevel, float whitelevel)
        {
            int numBytes = (width * height) * 4;
            float levelrange = (whitelevel - blacklevel);
            // With black 0.2 and white 1.0, an input of 100 becomes 100*0.8 + 51 = 131.
            for (int index = 0; index < numBytes; index += 4)
            {
                // convert R

                pixels[index] = (byte)Math.Min(255.0f, pixels[index] * levelrange + (blacklevel*255.0f));
                // convert G
                pixels[index + 1] = (byte)Math.Min(255.0f, pixels[index + 1] * levelrange + (blacklevel*255.0f));
                // convert B
                pixels[index + 2] = (byte)Math.Min(255.0f, pixels[index + 2] * levelrange + (blacklevel*255.0f));
                // A we leave alone
            }

            return pixels;

        }


    }
}
