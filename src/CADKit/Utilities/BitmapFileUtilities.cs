/*
 * Encodes a WPF BitmapSource as PNG, JPEG, BMP or TIFF and writes it to a file path. Each method
 * wraps the source in a single BitmapFrame, adds it to a fresh encoder, and saves it to a stream
 * from File.Create, which replaces any existing file.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace LANLETRA.ProRender.CADKit.Utilities
{
    public class BitmapFileUtilities
    {

        public static void PNGWriteFile(BitmapSource bitmapsource, String outputpath)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            // PNG output is written non-interlaced.
            encoder.Interlace = PngInterlaceOption.Off;
            BitmapFrame frame = BitmapFrame.Create(bitmapsource);
            encoder.Frames.Add(frame);
            // The using block disposes the stream, which flushes and closes the file even if Save
            // throws.
            using (FileStream stream = File.Create(outputpath))
            {
                encoder.Save(stream);
            }
        }

        public static void JpegWriteFile(BitmapSource bitmapsource, String outputpath, int quality)
        {
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            // WPF accepts JPEG quality levels from 1 to 100.
            encoder.QualityLevel = quality;
            BitmapFrame frame = BitmapFrame.Create(bitmapsource);
            encoder.Frames.Add(frame);
            using (FileStream stream = File.Create(outputpath))
            {
                encoder.Save(stream);
            }
        }

        /// <summary>
        /// This uses the BMP encoder's default settings.
        /// </summary>
        public static void BmpWriteFile(BitmapSource bitmapsource, string outputpath)
        {
            BmpBitmapEncoder encoder = new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapsource));
            using (FileStream stream = File.Create(outputpath))
            {
                encoder.Save(stream);
            }
        }

        /// <summary>
        /// This uses the TIFF encoder's default settings and writes one frame, so the result is a
        /// single-page TIFF.
        /// </summary>
        public static void TiffWriteFile(BitmapSource bitmapsource, string outputpath)
        {
            TiffBitmapEncoder encoder = new TiffBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapsource));
            using (FileStream stream = File.Create(outputpath))
            {
                encoder.Save(stream);
            }
        }
    }
}
