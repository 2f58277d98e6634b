/*
 * Collects rows of text cells in memory, renders them as semicolon-separated text with every cell
 * optionally wrapped in double quotes, and writes that text to a file. AddRow turns each value
 * into a string when it is added, and GetAsString alone decides the final layout.
 */
using System.IO;
using System.Text;

namespace Misaro.Documents
{
    public class CsvDocument
    {
        public static string DefaultFileExtension = ".csv";

        private readonly System.Collections.Generic.List<System.Collections.Generic.List<string>> _rows;

        public bool AddQuotes { get; set; }
        public int Indent { get; set; }

        public CsvDocument()
        {
            AddQuotes = true;
            _rows = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
        }

        public void AddRow(params object[] values)
        {
            var row = new System.Collections.Generic.List<string>();

            // Indent empty cells come first, so with Indent 2 the call AddRow("x") stores "", "",
            // "x".
            for (int i = 0; i < Indent; i++)
            {
                row.Add(string.Empty);
            }
            
            foreach (var value in values)
            {
                // A null value becomes the literal text NULL rather than an empty cell.
                row.Add(value != null ? value.ToString() : "NULL");
            }
            
            _rows.Add(row);
        }

        public void AddEmptyRow()
        {
            // Stores one empty cell after any indent, which renders as "" while quoting is on.
            AddRow(string.Empty);
        }

        public string GetAsString()
        {
            string returnValue = "";

            foreach (var row in _rows)
            {
                for (int j = 0; j < row.Count; j++)
                {
                    // Only the last cell has no trailing separator, so cells a and b give "a";"b"
                    // and then a newline.
                    if (AddQuotes)
                        returnValue += j == row.Count - 1 ? string.Format("\"{0}\"", row[j]) : string.Format("\"{0}\";", row[j]);
                    else
                        returnValue += j == row.Count - 1 ? string.Format("{0}", row[j]) : string.Format("{0};", row[j]);
                }

                returnValue += "\n";
            }

            return returnValue;
        }

        public bool WriteToFile(string filename)
        {
            try
            {
                File.WriteAllText(filename, GetAsString(), Encoding.UTF8);
            }
            catch
            {
                // Any exception from writing, such as an invalid path, is reported only as false.
                return false;
            }

            return true;
        }
    }
} 
