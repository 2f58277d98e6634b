/*
 * Builds WPF pack URIs for image resources in this assembly or a referenced one. The loaded bitmap
 * is wrapped in an Image control whose width is set to the bitmap's pixel width.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace BelmeVan.Imaging {
    public static class ImageHelper {
        public static Image GetImageFromReferencedAssembly(string resource, string assembly) {
            // Leading slashes are trimmed, so "/img/a.png" and "img/a.png" give the same path
            // after ";component/".
            var path = String.Format("pack://application:,,,/{1};component/{0}", resource.TrimStart(new char[] { '/' }), assembly);
            return GetImageFromUri(new Uri(path));
        }

        public static Uri GetUriFromReferencedAssembly(string resource, string assembly) {
            var path = String.Format("pack://application:,,,/{1};component/{0}", resource.TrimStart(new char[] { '/' }), assembly);
            return new Uri(path);
        }

        public static Image GetImageFromLocalAssembly(string resource) {
            var path = String.Format("pack://application:,,,/{0}", resource.TrimStart(new char[] { '/' }));
            return GetImageFromUri(new Uri(path));
        }

        public static Image GetImageFromUri(Uri uri) {
            var image = new System.Windows.Controls.Image();
            // Any load failure is swallowed, so the caller gets an Image with no source and
            // default width instead of an exception.
            try {
                image.Source = new BitmapImage(uri);
                image.Width = (double)((BitmapImage)image.Source).PixelWidth;
            } catch (Exception) { }
            image.SnapsToDevicePixels = true;
            return image;
        }
    }
}
