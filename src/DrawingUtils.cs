using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace GarmeTor
{
    public static class DrawingUtils
    {
        /// <summary>
        /// Maximum sizes for the portal images, passed as maxWidth and maxHeight.
        /// </summary>
        public const double PORTAL_SELECTPRACTICE_IMAGE_WIDTH = 105;
        public const double PORTAL_SELECTPRACTICE_IMAGE_HEIGHT = 101;

        public const double PORTAL_PROFILE_IMAGE_WIDTH = 118;
        public const double PORTAL_PROFILE_IMAGE_HEIGHT = 142;

        //  This methods opens the file and saves a resized byte array so as not to keep the image file open
        //      to keep the file from being loaded twice I put this function here rather than use other methods 
        //      int this class
        public static byte[] GetResizedImageBytes(string filePath, double maxWidth, double maxHeight)
        {
            byte[] resizedBytes = null;
            if (File.Exists(filePath))
            {
                using (Bitmap origBitmap = new Bitmap(filePath))
                {
                    if (origBitmap.Width > maxWidth || origBitmap.Height > maxHeight)
                    {
                        //  Bitcmap is wider or taller than needed (exceeds max dimensions)
                        double maxWidthRatio = maxWidth / origBitmap.Width;
                        double maxHeightRatio = maxHeight / origBitmap.Height;
                        // The smaller ratio keeps the aspect ratio and fits both limits, e.g.
                        // 210x101 into 105x101 gives ratio 0.5 and 105x50.
                        double resizeRatio = 0;
                        if (maxHeightRatio < maxWidthRatio)
                            resizeRatio = maxHeightRatio;
                        else
                            resizeRatio = maxWidthRatio;
                        double newX = origBitmap.Width * resizeRatio;
                        double newY = origBitmap.Height * resizeRatio;
                        // Casting truncates, so a side can round down by up to one pixel and a
                        // very thin image can reach zero width or height, which the Bitmap
                        // constructor rejects.
                        using (Bitmap resizedBitmap = new Bitmap((int)newX, (int)newY))
                        {
                            using (Graphics graphicsHandle = Graphics.FromImage(resizedBitmap))
                            {
                                graphicsHandle.DrawImage(origBitmap, 0, 0, (int)newX, (int)newY);
                                // The format comes from the file extension, so an unsupported
                                // extension throws here only when a resize is needed.
                                ImageFormat imageFormat = GetImageFormat(filePath);
                                using (MemoryStream stream = new MemoryStream())
                                {
                                    resizedBitmap.Save(stream, imageFormat);
                                    resizedBytes = stream.ToArray();
                                }
                            }
                        }
                    }
                    else
                    {
                        //  I don't need to resize the image
                        resizedBytes = File.ReadAllBytes(filePath);
                    }
                }
            }
            return resizedBytes;
        }

        /// <summary>
        /// Extension matching ignores case; ".tif" is not matched and throws like any other unknown
        /// extension.
        /// </summary>
        public static ImageFormat GetImageFormat(string filePath)
        {
            string extension = Path.GetExtension(filePath);
            if (!string.IsNullOrEmpty(extension))
            {
                if (string.Equals(extension, ".jpg", System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(extension, ".jpeg", System.StringComparison.OrdinalIgnoreCase))
                {
                    return ImageFormat.Jpeg;
                }
                else if (string.Equals(extension, ".png", System.StringComparison.OrdinalIgnoreCase))
                {
                    return ImageFormat.Png;
                }
                else if (string.Equals(extension, ".bmp", System.StringComparison.OrdinalIgnoreCase))
                {
                    return ImageFormat.Bmp;
                }
                else if (string.Equals(extension, ".gif", System.StringComparison.OrdinalIgnoreCase))
                {
                    return ImageFormat.Gif;
                }
                else if (string.Equals(extension, ".tiff", System.StringComparison.OrdinalIgnoreCase))
                {
                    return ImageFormat.Tiff;
                }
                else if (string.Equals(extension, ".emf", System.StringComparison.OrdinalIgnoreCase))
                {
                    return ImageFormat.Emf;
                }
                else if (string.Equals(extension, ".exif", System.StringComparison.OrdinalIgnoreCase))
                {
                    return ImageFormat.Exif;
                }
                else if (string.Equals(extension, ".ico", System.StringComparison.OrdinalIgnoreCase))
                {
                    return ImageFormat.Icon;
                }
                else if (string.Equals(extension, ".wmf", System.StringComparison.OrdinalIgnoreCase))
                {
                    return ImageFormat.Wmf;
                }
            }

            
            throw new System.ArgumentException("Invalid file type!  Expecting image type.", "filePath");
        }
    }
}
