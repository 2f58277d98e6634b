using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Misaro.Documents;
using Misaro.G50.Data;
using Xunit;

namespace Misaro.Tests
{
    /// <summary>
    /// The CSV and RTF export. PartListBuilder and ExportDocument do not load under
    /// Mono (Brush fields, ControlSystem's static constructor), so the CSV is checked through
    /// CsvDocument, which ExportDocument fills row by row and writes.
    /// </summary>
    public class DocumentTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "MisaroDocumentTests_" + Guid.NewGuid().ToString("N"));

        public DocumentTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string WriteFile(string name, string content)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void CsvDocument_WritesQuotedSemicolonRows_NullAsNULL_AsUtf8WithBom()
        {
            var csv = new CsvDocument();
            csv.AddRow("VBK-S8", 2, "1234567");
            csv.AddRow("a;b", null, "");
            csv.AddEmptyRow();

            var file = Path.Combine(_dir, "list.csv");
            Assert.True(csv.WriteToFile(file));

            var bytes = File.ReadAllBytes(file);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
            Assert.Equal("\"VBK-S8\";\"2\";\"1234567\"\n\"a;b\";\"NULL\";\"\"\n\"\"\n",
                Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));

            // A file that cannot be written gives false instead of an exception.
            Assert.False(csv.WriteToFile(Path.Combine(_dir, "missing", "list.csv")));
        }

        [Fact]
        public void CsvDocument_IndentIsTakenWhenTheRowIsAdded_AndQuotesCanBeTurnedOff()
        {
            var csv = new CsvDocument { AddQuotes = false, Indent = 1 };
            csv.AddRow("Kreislauf 1");
            csv.Indent = 2;
            csv.AddRow("FB-K1", 3);
            csv.Indent = 0;
            csv.AddEmptyRow();

            Assert.Equal(";Kreislauf 1\n;;FB-K1;3\n\n", csv.GetAsString());
        }

        [Fact]
        public void RtfExport_Merge_PutsTheSecondBodyBeforeTheFirstFilesClosingBrace_AfterAPageBreak()
        {
            var first = WriteFile("a.rtf", @"{\rtf1\ansi\pard Erste\par}");
            var second = WriteFile("b.rtf", @"{\rtf1\ansi\pard Zweite\par}");
            var output = Path.Combine(_dir, "out.rtf");

            Assert.True(RtfExport.Merge(new[] { first, second }, output));

            // The second body runs from its "\pard" to just before its last "\par", which is put back
            // after it; "\pard" turns into "\page\par\par".
            Assert.Equal(@"{\rtf1\ansi\pard Erste\par\page\par\par Zweite\par}", File.ReadAllText(output));
        }

        [Fact]
        public void RtfExport_Merge_FalseForNoFiles_CopiesASingleFile_AndStopsOrSkipsOnBadParts()
        {
            var output = Path.Combine(_dir, "out.rtf");
            Assert.False(RtfExport.Merge(null, output));
            Assert.False(RtfExport.Merge(new string[0], output));

            var only = WriteFile("only.rtf", @"{\rtf1\pard Nur\par}");
            Assert.True(RtfExport.Merge(new[] { only }, output));
            Assert.Equal(@"{\rtf1\pard Nur\par}", File.ReadAllText(output));
            // The single-file copy does not overwrite, and its exception reaches the caller.
            Assert.Throws<IOException>(() => RtfExport.Merge(new[] { only }, output));

            // The last file is the base: without any \par there is no body, nothing is written.
            var noPar = WriteFile("nopar.rtf", @"{\rtf1 Text}");
            var output2 = Path.Combine(_dir, "out2.rtf");
            Assert.False(RtfExport.Merge(new[] { only, noPar }, output2));
            Assert.False(File.Exists(output2));

            // An earlier file without a closing brace is left out; the base is written unchanged.
            var noBrace = WriteFile("nobrace.rtf", @"{\rtf1\pard Kaputt\par");
            Assert.True(RtfExport.Merge(new[] { noBrace, only }, output2));
            Assert.Equal(@"{\rtf1\pard Nur\par}", File.ReadAllText(output2));
        }

        [Fact]
        public void RtfExport_Merge_OfThreeShippedDescriptions_KeepsEachNameAndDescription()
        {
            // The descriptions the build copies to the output folder (the test's, as Misaro's).
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, KlimaConfig.Settings.PathToDescriptions);
            var files = new[] { "FB-K1", "ZS-50", "FB-IR1" }.Select(n => Path.Combine(dir, n + RtfExport.DefaultFileExtension)).ToList();
            var output = Path.Combine(_dir, "out.rtf");

            Assert.True(RtfExport.Merge(files, output));

            // One document with the first file's header; each later product follows a page break.
            Assert.Equal(@"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0 Arial;}}\pard\f0\fs20 {\b FB-K1}\par Kabelfernbedienung\par"
                + @"\page\par\par\f0\fs20 {\b ZS-50}\par Zentrale Steuerung f\'fcr 50 Ger\'e4te\par"
                + @"\page\par\par\f0\fs20 {\b FB-IR1}\par Infrarotfernbedienung\par}" + "\n", File.ReadAllText(output));
        }

        [Fact]
        public void G50DataProvider_ReadsTheEmbeddedItems_AndEachCodeIsAProductCodeInUnitsXml()
        {
            var codes = G50DataProvider.CodesAll;

            Assert.Equal(new[] { "200001", "200002", "200101", "400001", "500001", "600101",
                                 "600201", "600301", "700101", "700201", "700301" }, codes);

            // UnitDataProvider (VerifyCodes) does not load under Mono, so the embedded Units.xml
            // it reads is searched directly.
            var units = new XmlDocument { XmlResolver = null };
            using (var stream = typeof(G50DataProvider).Assembly.GetManifestResourceStream("Misaro.Units.xml"))
            {
                Assert.NotNull(stream);
                units.Load(stream);
            }
            var unitCodes = units.SelectNodes("//@productCode").Cast<XmlAttribute>().Select(a => a.Value).ToList();
            Assert.All(codes, code => Assert.Contains(code, unitCodes));
        }
    }
}
