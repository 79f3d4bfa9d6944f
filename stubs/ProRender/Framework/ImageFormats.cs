// Stand-in for the ProRender framework's image formats (LANLETRA.ProRender.Framework.Data): the formats that renders can be saved in.
using System.Collections.Generic;
using System.Linq;

namespace LANLETRA.ProRender.Framework.Data
{
    public enum ImageFormat
    {
        Png,
        Jpeg,
        Bmp,
        Tiff
    }

    public enum ImageFileWriter
    {
        Png,
        Bmp,
        Jpg,
        Tiff
    }

    /// <summary>A format: its long name, file extension (without the dot), writer, and whether it keeps 16 bits per channel.</summary>
    public class ImageFormatInfo
    {
        public ImageFormatInfo(ImageFormat format, string longName, string extension, ImageFileWriter fileWriter, bool isHdr)
        {
            Format = format;
            LongName = longName;
            Extension = extension;
            FileWriter = fileWriter;
            IsHDR = isHdr;
        }

        public ImageFormat Format { get; }
        public string LongName { get; }
        public string Extension { get; }
        public ImageFileWriter FileWriter { get; }
        public bool IsHDR { get; }
    }

    public class ImageFormatsInfo
    {
        private readonly List<ImageFormatInfo> _formats = new List<ImageFormatInfo>
        {
            new ImageFormatInfo(ImageFormat.Png, "Portable Network Graphics", "png", ImageFileWriter.Png, false),
            new ImageFormatInfo(ImageFormat.Jpeg, "JPEG", "jpg", ImageFileWriter.Jpg, false),
            new ImageFormatInfo(ImageFormat.Bmp, "Windows Bitmap", "bmp", ImageFileWriter.Bmp, false),
            new ImageFormatInfo(ImageFormat.Tiff, "Tagged Image File Format", "tif", ImageFileWriter.Tiff, true)
        };

        public IEnumerable<ImageFormatInfo> Formats => _formats;

        public ImageFormatInfo GetFormatInfo(ImageFormat format)
        {
            return _formats.FirstOrDefault(f => f.Format == format);
        }
    }
}
