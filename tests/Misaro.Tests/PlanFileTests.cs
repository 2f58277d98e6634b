/*
 * Tests the plan container (FileFormat, built on System.IO.Packaging), the .kpml check and the
 * backup naming. The tests write real files in the temp folder. The first test writes a container
 * the way saving does: it adds a floor image part, reopens the file and reads back the XML and the
 * extracted image. Other tests expect failures to show up in Error instead of as exceptions,
 * expect CheckValidity to reject non-containers, and check how a backup file name turns into its
 * display text.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Xml;
using Misaro.IO;
using Misaro.Properties;
using Misaro.Utils;
using Xunit;

namespace Misaro.Tests
{
    public class PlanFileTests
    {
        private static string TempFile(string extension)
        {
            // A fresh GUID in "N" form (32 hex digits, no hyphens) gives each call its own file
            // name, so tests that run at the same time do not share a file.
            return Path.Combine(Path.GetTempPath(), "PlanFileTests_" + Guid.NewGuid().ToString("N") + extension);
        }

        [Fact]
        public void FileFormat_WrittenAsSavePlanFileDoes_OpensAgainWithItsDataAndFloorBitmap()
        {
            string filename = TempFile(Settings.Default.DefaultMisaroFileExtension);
            string extracted = null;
            // These bytes are compared unchanged after extraction; they only have to survive the
            // round trip.
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
            try
            {
                // SavePlanFile: Write, SetDataXml, the header of CreateDefaultXmlHeader, the
                // floor background's key as CDATA, then closing the writer and the file.
                FileFormat file = FileFormat.Write(filename);
                XmlTextWriter w = file.SetDataXml();
                w.WriteProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
                w.Formatting = Formatting.Indented;
                w.WriteStartElement("ACPlan");
                w.WriteStartElement("Floor");
                w.WriteAttributeString("Uid", "7");
                w.WriteStartElement("FloorBackground");
                w.WriteCData("floor_7");
                w.WriteEndElement();
                w.WriteElementString("FloorDescription", "Erdgeschoss");
                w.WriteEndElement();
                w.WriteEndElement();
                // Closing the writer flushes its buffered XML into the data part before the
                // container itself is closed on the next line.
                w.Close();
                file.Close();

                // AddBitmap needs a WPF Image (not under Mono): the PNG part it writes for key
                // "floor_7" is put into the written container here.
                using (Package package = Package.Open(filename, FileMode.Open, FileAccess.ReadWrite))
                {
                    // The part name "/images/<key>.png" is where GetBitmap is expected to look for
                    // a key, here "floor_7".
                    PackagePart part = package.CreatePart(new Uri("/images/floor_7.png", UriKind.Relative), "image/png");
                    using (Stream stream = part.GetStream())
                    {
                        stream.Write(png, 0, png.Length);
                    }
                }

                Assert.True(FileFormat.CheckValidity(filename));

                // LoadPlan: Open, check Error, GetDataXml, and GetBitmap with the floor's key.
                FileFormat opened = FileFormat.Open(filename);
                Assert.Null(opened.Error);
                XmlDocument xml = opened.GetDataXml();
                Assert.Equal("ACPlan", xml.DocumentElement.Name);
                Assert.Equal("Erdgeschoss", xml.SelectSingleNode("ACPlan/Floor/FloorDescription").InnerText);
                Assert.Equal("floor_7", xml.SelectSingleNode("ACPlan/Floor/FloorBackground").InnerText);

                extracted = opened.GetBitmap("floor_7");
                // The image is extracted into the application's temp folder. The name starts with
                // the key and "_" and has a varying suffix, so only the prefix is checked.
                Assert.StartsWith(EnvironmentPaths.TempFolder, extracted, StringComparison.Ordinal);
                Assert.StartsWith("floor_7_", Path.GetFileName(extracted), StringComparison.Ordinal);
                Assert.Equal(png, File.ReadAllBytes(extracted));
                // An unknown key gives an empty string, not null.
                Assert.Equal("", opened.GetBitmap("floor_8"));
                opened.Close();
            }
            finally
            {
                // File.Delete does not throw when the file is absent, so cleanup also works after
                // an early failure.
                File.Delete(filename);
                if (extracted != null)
                {
                    File.Delete(extracted);
                }
            }
        }

        [Fact]
        public void FileFormat_FileThatIsNoPlanContainer_GivesErrorAndCheckValidityFalse()
        {
            string text = TempFile(".ekp");
            string noData = TempFile(".ekp");
            try
            {
                // A plain-XML plan under the container's extension.
                File.WriteAllText(text, "<?xml version='1.0' encoding='UTF-8'?><ACPlan/>");
                // Open does not throw for a file that is not a container. It records the exception
                // in Error and leaves an empty document and no images.
                FileFormat file = FileFormat.Open(text);
                Assert.NotNull(file.Error);
                Assert.Null(file.GetDataXml().DocumentElement);
                Assert.Equal("", file.GetBitmap("floor_1"));
                file.Close();
                Assert.False(FileFormat.CheckValidity(text));

                // A container without the plan data.
                Package.Open(noData, FileMode.Create).Close();
                // A valid package that lacks the plan data part is reported as
                // FileFormatException.
                Assert.IsType<FileFormatException>(FileFormat.Open(noData).Error);
                Assert.False(FileFormat.CheckValidity(noData));

                // A path that was never created reports FileNotFoundException in Error, so there
                // is nothing to clean up.
                Assert.IsType<FileNotFoundException>(FileFormat.Open(TempFile(".ekp")).Error);
            }
            finally
            {
                File.Delete(text);
                File.Delete(noData);
            }
        }

        [Fact]
        public void CheckValidity_KpmlAcceptedOnlyWithThePlainXmlHeaderThatLoadPlanLooksFor()
        {
            // Upper case is used to show that the extension is matched without regard to case.
            string plain = TempFile(".KPML");
            string other = TempFile(".kpml");
            try
            {
                // LoadStartupPlan: a .kpml that LoadPlan reads as plain XML is no corrupt file.
                File.WriteAllText(plain, "<?xml version='1.0' encoding='UTF-8'?>" + Environment.NewLine + "<ACPlan/>");
                Assert.True(FileFormat.CheckValidity(plain));

                // Any other first line makes LoadPlan open it as a container, which it is not.
                File.WriteAllText(other, "<?xml version=\"1.0\"?><ACPlan/>");
                Assert.False(FileFormat.CheckValidity(other));
            }
            finally
            {
                File.Delete(plain);
                File.Delete(other);
            }
        }

        [Fact]
        public void BackupFileItem_ShowsTheProjectNameOfABackupNamedAsTheTimerNamesIt()
        {
            // Before Init there is no backup folder, and nothing is listed or deleted.
            Assert.Empty(BackupManager.GetBackupFiles());
            BackupManager.DeleteBackupFiles();

            // BackupManager.OnTimer: "<project name, made valid with '0', without '_'>_<file
            // time><backup extension>".
            string cleaned = FileHelper.MakeValidFilename("Büro: Nord_2", '0').Replace("_", "");
            string filename = Path.Combine(Path.GetTempPath(), string.Format("{0}_{1}{2}",
                cleaned, DateTime.Now.ToFileTime(), Settings.Default.DefaultMisaroBackupFileExtension));
            try
            {
                File.WriteAllText(filename, "");
                var info = new FileInfo(filename);

                // The display text is the file's creation time, "  -  ", and then the part of the
                // name before the underscore.
                Assert.Equal($"{info.CreationTime}  -  Büro0 Nord2", new BackupFileItem(info).DisplayName);
                // A null FileInfo gives an empty display name instead of throwing.
                Assert.Equal("", new BackupFileItem(null).DisplayName);
            }
            finally
            {
                File.Delete(filename);
            }
        }
    }
}
