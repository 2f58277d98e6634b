using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelmeVan.Forms;
using Misaro.Core;
using Misaro.Data;

namespace Misaro.Documents
{
	public class RtfExport
	{
		public const string DefaultFileExtension = ".rtf";
		private readonly string _basePath;

		public RtfExport()
		{
			// Plain string concatenation, so PathToDescriptions must carry its own leading
			// separator.
			_basePath = KlimaConfig.ApplicationBaseDir + KlimaConfig.Settings.PathToDescriptions;
		}

		/// <summary>
		/// Returns false for null or empty input. The single-file copy sits outside the try, so its
		/// exceptions reach the caller, and File.Copy fails if fileOut exists.
		/// </summary>
		public static bool Merge(IList<string> filesToMerge, string fileOut)
		{
			if (filesToMerge == null || !filesToMerge.Any())
			{
				return false;
			}

			// if there is only one file to be merged just copy it.

			if (filesToMerge.Count == 1)
			{
				File.Copy(filesToMerge[0], fileOut);
				return true;
			}

			try
			{
				// The last file is the base, and each earlier file receives the merged body before
				// its final brace. For A, B, C this gives C, then B+C, then A+B+C, so the order is
				// kept and A's header is used.
				var files = filesToMerge.Reverse().ToArray();     // invert order of filestomerge to have index 0 = 1, 1 = 0 etc.
				using (var sr = File.OpenText(files[0]))						// first file as base file.
				{
					var content = sr.ReadToEnd();

					for (var i = 1; i < files.Length; i++)
					{
						using (var srIn = File.OpenText(files[i]))
						{
							// extract \par....\par content of current content
							var indexStart = content.IndexOf(@"\par");
							// The body runs from the first \par up to the character before the
							// last \par; anything from the last \par on is dropped, and the \par
							// is put back after the inserted body.
							var indexEnd = content.LastIndexOf(@"\par") - 1;
							if (indexStart < 0 || indexEnd < 0)
							{
								return false;
							}

							// content of next file
							var newContent = srIn.ReadToEnd();

							// find position in newContent for insert
							var indexIns = newContent.LastIndexOf("}");
							// A file with no closing brace is left out and the accumulated content
							// carries on unchanged.
							if (indexIns < 0)
							{
								continue;
							}
							srIn.Close();

							var part = content.Substring(indexStart, indexEnd - indexStart + 1);
							if (part.StartsWith(@"\pard"))
							{
								// Replaces the 5-character \pard with a page break and two empty
								// paragraphs.
								part = @"\page\par\par" + part.Remove(0, 5);  // add some whitespaces between.
							}

							// create new string and add to content
							newContent = newContent.Insert(indexIns, part + @"\par");
							content = newContent;
						}
					}
					// write to target file
					File.WriteAllText(fileOut, content);

					return true;
				}
			}
			catch
			{
				return false;
			}
		}

		public void Export(string outputFile)
		{
			var files = GetRtfFileNames();
			if (files.Count > 0 && !Merge(files, outputFile))
			{
				MsgBox.ShowError(Properties.Resources.Error_writeFile);
			}
		}

		private IList<string> GetRtfFileNames()
		{
			var result = new List<string>();

			// Keyed by file name without extension; ToDictionary throws if two files differ only
			// in extension.
			var dictFiles = new DirectoryInfo(_basePath).GetFiles()
				.ToDictionary(f => f.Name.Substring(0, f.Name.Length - f.Extension.Length), f => f.FullName);

			// Distinct so that each description is merged once, in order of first appearance.
			foreach (var data in (from c in CoolingCycle.CoolingCycles
								  from p in c.PlotElements
								  where p.Data != null
								  select p.Data).Distinct())
			{
				var fileShortName = data.FullName;
				if (dictFiles.TryGetValue(fileShortName, out var name))
				{
					result.Add(name);
					continue;
				}

				// try again without an -A or -E suffix
				if (!fileShortName.EndsWith("-A") && !fileShortName.EndsWith("-E"))
				{
					continue;
				}

				fileShortName = fileShortName.Substring(0, fileShortName.Length - 2);
				if (dictFiles.TryGetValue(fileShortName, out name))
				{
					result.Add(name);
				}
			}

			return result;
		}
	}
}
