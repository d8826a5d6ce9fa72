// Stands for ExifLib: reads EXIF tags of an image through MetadataExtractor.
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace ExifLib
{
    public enum ExifTags
    {
        Orientation = ExifDirectoryBase.TagOrientation
    }

    /// <summary>
    /// Reads the image's metadata once; a tag is looked up in its first-image (IFD0) directory.
    /// </summary>
    public class ExifReader : IDisposable
    {
        readonly ExifIfd0Directory ifd0;

        public ExifReader(Stream stream)
        {
            ifd0 = ImageMetadataReader.ReadMetadata(stream).OfType<ExifIfd0Directory>().FirstOrDefault();
        }

        public bool GetTagValue<T>(ExifTags tag, out T value)
        {
            object raw = ifd0?.GetObject((int)tag);
            if (raw == null)
            {
                value = default;
                return false;
            }
            value = (T)Convert.ChangeType(raw, typeof(T));
            return true;
        }

        public void Dispose()
        {
        }
    }
}
