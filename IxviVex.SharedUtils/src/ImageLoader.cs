using System;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace SharedUtils
{
    /// <summary>
    /// Loads images embedded as manifest resources in this assembly and returns null rather than
    /// throwing when a resource is missing or cannot be decoded.
    /// </summary>
    public static class ImageLoader
    {
        public static BitmapImage? Load(string relativePath)
        {
            try
            {
                // Decodes at 32 by 32 pixels, so the image is scaled to that size as it is read.
                return Load(relativePath, 32, 32);
            }
            catch
            {
                return null;
            }
        }
        public static BitmapImage? LoadOriginalSize(string relativePath)
        {
            try
            {
                // Null sizes leave the decode width and height unset, so the image keeps its
                // stored pixel size.
                return Load(relativePath, null, null);
            }
            catch
            {
                return null;
            }
        }

        private static BitmapImage? Load(string relativePath, int? decodePixelWidth, int? decodePixelHeight)
        {
            try
            {
                var assembly = typeof(ImageLoader).Assembly;
                // Resource names use dots for folders, so "Icons/app.png" becomes "Icons.app.png"
                // and, for an assembly named Tools, "Tools.Icons.app.png".
                var resourcePath = relativePath.Replace("/", ".").Replace("\\", ".");
                var fullResourceName = $"{assembly.GetName().Name}.{resourcePath}";

                var stream = assembly.GetManifestResourceStream(fullResourceName);
                if (stream == null)
                {
                    // Falls back to the first resource name ending with the dotted path, ignoring
                    // case; Find yields null when none matches.
                    var found = Array.Find(assembly.GetManifestResourceNames(),
                        n => n.EndsWith(resourcePath, StringComparison.OrdinalIgnoreCase));
                    if (found != null)
                    {
                        stream = assembly.GetManifestResourceStream(found);
                    }
                }
                if (stream == null)
                {
                    return null;
                }

                using (stream)
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.StreamSource = stream;
                    // OnLoad reads all pixels during EndInit, so disposing the stream afterwards
                    // leaves the bitmap usable.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    if (decodePixelWidth.HasValue)
                    {
                        bitmap.DecodePixelWidth = decodePixelWidth.Value;
                    }
                    if (decodePixelHeight.HasValue)
                    {
                        bitmap.DecodePixelHeight = decodePixelHeight.Value;
                    }
                    bitmap.EndInit();
                    // A frozen bitmap is read-only and can be used from threads other than the one
                    // that created it.
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
