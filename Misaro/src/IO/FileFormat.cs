using System;
using System.IO;
using System.Linq;
using System.IO.Packaging;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Xml;

namespace Misaro.IO
{
    /// <summary>
    /// The plan file container (.ekp): a zip package holding the plan's data XML and the floors'
    /// background images as PNG parts, each stored under the key PlanLoader gives it.
    /// </summary>
    public class FileFormat
    {
        private static readonly Uri DataPartUri = PackUriHelper.CreatePartUri(new Uri("data.xml", UriKind.Relative));

        private Package _package;

        private FileFormat()
        {
        }

        /// <summary>
        /// Null when the container was opened; otherwise the exception that stopped it.
        /// </summary>
        public Exception Error { get; private set; }

        /// <summary>
        /// Opens a container for reading. The file is read into memory at once, so no handle stays
        /// open on it. A file that is no container or lacks the data XML sets Error.
        /// </summary>
        public static FileFormat Open(string filename)
        {
            var file = new FileFormat();
            try
            {
                file._package = Package.Open(new MemoryStream(File.ReadAllBytes(filename)), FileMode.Open, FileAccess.Read);
                if (!file._package.PartExists(DataPartUri))
                {
                    throw new FileFormatException(new Uri(filename, UriKind.RelativeOrAbsolute), "The container holds no plan data.");
                }
            }
            catch (Exception e)
            {
                file.Close();
                file.Error = e;
            }

            return file;
        }

        /// <summary>
        /// Creates the container, replacing an existing file. Throws when the file cannot be
        /// written.
        /// </summary>
        public static FileFormat Write(string filename)
        {
            return new FileFormat { _package = Package.Open(filename, FileMode.Create, FileAccess.ReadWrite) };
        }

        /// <summary>
        /// True when the file opens as a container with plan data, or is a .kpml file that
        /// PlanLoader.LoadPlan reads as plain XML (its first line holds the XML declaration).
        /// </summary>
        public static bool CheckValidity(string filename)
        {
            if (Path.GetExtension(filename).ToLower() == ".kpml")
            {
                string firstLine = File.ReadLines(filename).FirstOrDefault();
                if (firstLine != null && firstLine.Contains("<?xml version='1.0' encoding='UTF-8'?>"))
                {
                    return true;
                }
            }

            var file = Open(filename);
            file.Close();
            return file.Error == null;
        }

        /// <summary>
        /// Reads the data XML. A container that did not open gives an empty document.
        /// </summary>
        public XmlDocument GetDataXml()
        {
            var xml = new XmlDocument();
            if (_package != null)
            {
                using (Stream stream = _package.GetPart(DataPartUri).GetStream(FileMode.Open, FileAccess.Read))
                {
                    xml.Load(stream);
                }
            }

            return xml;
        }

        /// <summary>
        /// Returns a writer for the data XML. Closing the writer ends the data; Close then writes
        /// the container.
        /// </summary>
        public XmlTextWriter SetDataXml()
        {
            PackagePart part = _package.CreatePart(DataPartUri, "text/xml", CompressionOption.Normal);
            return new XmlTextWriter(part.GetStream(FileMode.Create, FileAccess.Write), Encoding.UTF8);
        }

        /// <summary>
        /// Stores the image's bitmap as PNG under the key and returns the key, or an empty string
        /// when the image shows no bitmap.
        /// </summary>
        public string AddBitmap(Image image, string key)
        {
            var source = image?.Source as BitmapSource;
            if (source == null)
            {
                return "";
            }

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));

            PackagePart part = _package.CreatePart(GetBitmapPartUri(key), "image/png", CompressionOption.NotCompressed);
            using (Stream stream = part.GetStream(FileMode.Create, FileAccess.Write))
            {
                encoder.Save(stream);
            }

            return key;
        }

        /// <summary>
        /// Copies the bitmap stored under the key into a new file in the temp folder and returns its
        /// path (the floor deletes it once loaded), or an empty string when there is none.
        /// </summary>
        public string GetBitmap(string key)
        {
            Uri uri = GetBitmapPartUri(key);
            if (_package == null || !_package.PartExists(uri))
            {
                return "";
            }

            string filename = Path.Combine(EnvironmentPaths.TempFolder, key + "_" + Guid.NewGuid().ToString("N") + ".png");
            using (Stream source = _package.GetPart(uri).GetStream(FileMode.Open, FileAccess.Read))
            using (FileStream target = File.Create(filename))
            {
                source.CopyTo(target);
            }

            return filename;
        }

        /// <summary>
        /// Closes the container; a written one is saved to its file here.
        /// </summary>
        public void Close()
        {
            _package?.Close();
            _package = null;
        }

        private static Uri GetBitmapPartUri(string key)
        {
            return PackUriHelper.CreatePartUri(new Uri("images/" + key + ".png", UriKind.Relative));
        }
    }
}
