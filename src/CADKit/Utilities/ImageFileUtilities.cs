using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LANLETRA.ProRender.Engine.FrameBuffers;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.CADKit.Utilities
{
    internal class ImageFileUtilities
    {
        /// <summary>
        /// Extensions keep their dot, which is the form GenerateFilterByExtArray needs to build
        /// "*.png;*.jpg".
        /// </summary>
        public static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".dds", ".tga", ".tif", ".tiff", ".bmp" };

        private ImageFormatsInfo _formats;
        private string _dialogFilter;
        public String DialogFilter
        {
            get { return _dialogFilter; }
        } 

        public ImageFileUtilities()
        {       

            _formats = new ImageFormatsInfo();

            // Each format adds "LongName (*.ext)|*.ext|". The trailing '|' is trimmed afterwards
            // so the string holds only description and pattern pairs.
            _dialogFilter = "";
            foreach (var f in _formats.Formats)
            {
                _dialogFilter += f.LongName + " (*." + f.Extension + ")|*." + f.Extension + "|";
            }
            _dialogFilter = _dialogFilter.TrimEnd(new char[] { '|' });
        }
        /// <summary>
        /// a little convenience function for making a Windows SaveFileDialog filter string
        /// from an array of file extensions
        /// </summary>
        /// <param name="text"></param>
        /// <param name="extensions"></param>
        /// <returns></returns>
        public static string GenerateFilterByExtArray(string text, string[] extensions)
        {
            if (extensions.Length == 0)
            {
                // An empty list falls back to all files. This branch puts no space before "(*.*)".
                return text + "(*.*)|*.*";
            }
            string allfiles = "";
            // The ';' is left off after the last extension: { ".png", ".jpg" } gives "text
            // (*.png;*.jpg)|*.png;*.jpg".
            string lastEntry = extensions[extensions.Length - 1];
            foreach (var extension in extensions)
            {
                allfiles = allfiles + "*" + extension;
                if (!lastEntry.Equals(extension))
                {
                    allfiles = allfiles + ";";
                }
            }
            return text + " (" + allfiles + ")|" + allfiles;
        }



        /// <summary>
        /// depending on the selected format, write a bitmapsource to the named output path
        /// Generally the bitmap source will already be converted to an approriate 8, 16 or 32 bit
        /// per channel image.   
        /// </summary>
        /// <param name="bitmapsource"></param>
        /// <param name="outputpath"></param>
        /// <param name="format"></param>
        public void WriteBitmapSource(BitmapSource bitmapsource, String outputpath, ImageFormatInfo format)
        {

            // Only the writers listed here are handled, and any other ImageFileWriter throws
            // ArgumentException. JPEG is always written with the fixed value 90.
            switch (format.FileWriter)
            {
                case ImageFileWriter.Png:
                    BitmapFileUtilities.PNGWriteFile(bitmapsource, outputpath);
                    break;
                case ImageFileWriter.Bmp:
                    BitmapFileUtilities.BmpWriteFile(bitmapsource, outputpath);
                    break;
                case ImageFileWriter.Jpg:
                    BitmapFileUtilities.JpegWriteFile(bitmapsource, outputpath, 90);
                    break;
                case ImageFileWriter.Tiff:
                    BitmapFileUtilities.TiffWriteFile(bitmapsource, outputpath);
                    break;
                default:
                    throw new ArgumentException(
                        String.Format("ImageFormatsInfo::WriteBitmapSource(): Unsupported format '{0}'.", format));
            }
        }

        /// <summary>
        /// Creates a WPF bitmapsource from an RPR Framebuffer, it will convert it to either an 8 or 16 bit 
        /// per channel format, depending on what's appropriate but without loosing bit depth.    
        /// </summary>
        /// <param name="frameBuffer"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public BitmapSource CreateBitmapSource(RprFrameBufferData128 frameBuffer, ImageFormatInfo format)
        {
            BitmapSource source = null;

            // HDR formats keep 16 bits per channel. All other formats drop to 8 bits and lose
            // alpha.
            if (format.IsHDR)
            {
                // convert to 16 bit RGBA 
                ushort[] pixels = BitmapConversionUtilities.FloatRGBAToUShortRGBA(frameBuffer.Pixels, frameBuffer.Width, frameBuffer.Height);
                // The stride is Width * 8: four channels of two bytes each.
                source = BitmapSource.Create(frameBuffer.Width, frameBuffer.Height, 96, 96, PixelFormats.Rgba64, null, pixels, frameBuffer.Width * 8);
            }
            else
            {
                byte[] pixels =BitmapConversionUtilities.FloatRGBAToUByteRGBA(frameBuffer.Pixels, frameBuffer.Width, frameBuffer.Height);
                // Bgr32 ignores the fourth byte of each pixel, so the buffer must be in BGRA
                // order, which FloatRGBAToUByteRGBA writes. The stride is four bytes per pixel.
                source = BitmapSource.Create(frameBuffer.Width, frameBuffer.Height, 96, 96, PixelFormats.Bgr32, null, pixels, frameBuffer.Width * 4);
            }

            return source;
        }

    }

}
