/*
 * Prepares photos for upload. FixForWebAsync reads the EXIF orientation, redraws the pixels
 * upright with SkiaSharp and re-encodes them as JPEG. It then shrinks the result so its longer
 * side fits within 1200 pixels. Each step catches its own errors, logs them to the console and
 * hands back its input. A failure at any stage therefore gives a less-processed image rather than
 * an exception.
 */
using ExifLib;
using Microsoft.Maui.Graphics.Platform;
using SkiaSharp;

namespace LantaNia.AppServices;

public static class ImageOrientationService
{  
   public static async Task<Stream> FixForWebAsync(Stream sourceStream) {
        try {
            // Disposing the oriented stream is fine here because ResizeImage copies it into its
            // own buffer before it returns.
            using (Stream fixStream = await ImageOrientationService.FixOrientationAsync(sourceStream)) {
                return await ImageOrientationService.ResizeImage(fixStream, 1200);
            }
        }
        catch (Exception ex){
            Console.WriteLine("Error fixing image for web: " + ex.Message);
            return sourceStream;
        }

    }


   public static async Task<Stream> FixOrientationAsync(Stream imageStream) {
        try
        {
            int orientation = await ImageOrientationService.GetExifOrientationAsync(imageStream);
            // Reading the tag consumed the stream, so it is rewound before the same bytes are
            // decoded.
            imageStream.Position = 0;
            return ImageOrientationService.ApplyRotation(imageStream, orientation);
        }catch(Exception ex){
            Console.WriteLine("Error fixing image orientation: " + ex.Message);
            return imageStream;
        }
     }

    public static async Task<int> GetExifOrientationAsync(Stream stream) {

        try
        {
            // Copying into memory gives the EXIF reader its own seekable buffer, and it leaves the
            // caller's stream at its end.
            MemoryStream ms = new MemoryStream();
            stream.CopyTo(ms);
            ms.Position = 0;

            using (ExifReader reader = new ExifReader(ms)) {
                if (reader.GetTagValue<ushort>(ExifTags.Orientation, out var value))
                    return value;
            }
            await Task.Run(() => { return true; });
        }catch (Exception ex){
            Console.WriteLine("Error reading EXIF orientation: " + ex.Message);
        }
        // Falls back to 1, the EXIF value for an upright image, when the tag is absent or reading
        // fails, so no rotation is applied.
        return 1;
    }

    public static Stream ApplyRotation(Stream stream, int orientation) {
        try
        {
            using (var managedStream = new SKManagedStream(stream))
            using (SKBitmap originalBitmap = SKBitmap.Decode(managedStream)) {
                // EXIF 6, 3 and 8 become clockwise turns of 90, 180 and 270 degrees. Other values,
                // mirrored ones included, get a plain copy so both bitmaps can be disposed
                // separately.
                SKBitmap? correctedBitmap = orientation switch {
                    6 => ImageOrientationService.RotateBitmap(originalBitmap, 90),
                    3 => ImageOrientationService.RotateBitmap(originalBitmap, 180),
                    8 => ImageOrientationService.RotateBitmap(originalBitmap, 270),
                    _ => originalBitmap.Copy()
                };
                using (correctedBitmap) {
                    using var img = SKImage.FromBitmap(correctedBitmap);
                    using var outStream = img.Encode(SKEncodedImageFormat.Jpeg, 100);
                    MemoryStream result = new MemoryStream();
                    outStream.SaveTo(result);
                    result.Position = 0;
                    return result;
                }
            }
        }catch(Exception ex) { 
                Console.WriteLine(ex.Message);
                return stream;
        }
    }
    
    
    public static SKBitmap RotateBitmap(SKBitmap original, float degrees) {

        try
        {
            // Quarter turns swap the sides: a 400×300 bitmap becomes 300×400 for 90 or 270
            // degrees.
            SKBitmap rotated = degrees == 180
                ? new SKBitmap(original.Width, original.Height)
                : new SKBitmap(original.Height, original.Width);
            using (var canvas = new SKCanvas(rotated)) {
                // For 90 degrees on that 300-wide canvas, source point (x, y) lands at (300 − y,
                // x), so the image fills the canvas exactly.
                if (degrees == 90)
                    canvas.Translate(rotated.Width, 0);
                else if (degrees == 180)
                    canvas.Translate(rotated.Width, rotated.Height);
                else if (degrees == 270)
                    canvas.Translate(0, rotated.Height);
                canvas.RotateDegrees(degrees);
                canvas.DrawBitmap(original, 0, 0);
            }
            return rotated;
        }catch(Exception ex) {
            Console.WriteLine("Error rotating bitmap: " + ex.Message);
            return original;
        }
    }

    public static async Task<Stream?> ResizeImage(Stream imageStream, int wh = 1200) {
        Stream? resultStream = null;
        // The image is read into memory first, so a failed resize can still give it back.
        MemoryStream original = new MemoryStream();
        try
        {
            await Task.Run(() => { return true; });
            imageStream.CopyTo(original);
            original.Position = 0;
            PlatformImage orgImage = (PlatformImage)PlatformImage.FromStream(original);
            // Scales proportionally so the longer side is at most wh: a 4000×3000 photo with 1200
            // becomes 1200×900.
            PlatformImage scImage = (PlatformImage)orgImage.Downsize(wh, true);
            return scImage.AsStream();
        }catch (Exception ex){
            Console.WriteLine("Error resizing image: " + ex.Message);
            // Like the other helpers, a failure gives back the input image, unresized (the loader
            // may have closed the copy it was given, whose bytes stay readable).
            resultStream = new MemoryStream(original.ToArray());
            return resultStream;
        }

    }
}
