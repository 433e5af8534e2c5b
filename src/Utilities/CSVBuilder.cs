/*
 * Writes lists of numbers, one list per column, to a CSV file, and splits one delimited text line
 * into its fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;
using System.Windows.Resources;

namespace GURU2.Utilities
{
    public static class CSVBuilder
    {
        public static void WriteCSV(List<string> ColumnHeadings, List<List<double>> Values, string FileName)
        {
            StringBuilder sb = new StringBuilder();
            // Every heading and every value is followed by a comma, so each row ends with a
            // trailing comma before its \n.
            foreach (string s in ColumnHeadings) sb.Append(s + ",");
            sb.Append("\n");

            // The row count comes from the first column: an empty Values list throws, and a
            // shorter later column throws an index error.
            for(int i = 0; i < Values[0].Count; i++)
            {
                // The invariant culture keeps '.' as the decimal point whatever the machine's
                // locale.
                foreach (List<double> d in Values) sb.Append(d[i].ToString(CultureInfo.InvariantCulture) + ",");
                sb.Append("\n");
            }
            StreamWriter winWriter = new StreamWriter(FileName);
            winWriter.Write(sb.ToString());
            winWriter.Close();
        }
        /// <summary>
        /// Example: a,"b,c",d yields a, b,c and d. A trailing delimiter, as in "a,", adds no empty
        /// last field.
        /// </summary>
        public static string[] ParseDelimitedLine(string line, char StringDelimiter = '\"', char ItemDelimiter = ',')
        {
            List<string> items = new List<string>();
            int PointingTo = 0;

            while (PointingTo < line.Length)
            {
                if (line[PointingTo] == StringDelimiter)
                {
                    int ClosingStringDelimiter = line.IndexOf(StringDelimiter, PointingTo + 1);
                    if (ClosingStringDelimiter == -1) throw new Exception("Missing closing string delimeter.");
                    // Only double-quote characters are removed here, whatever StringDelimiter is.
                    items.Add(line.Substring(PointingTo + 1, ClosingStringDelimiter - (PointingTo + 1)).Replace("\"", ""));
                    // Skipping two characters assumes an item delimiter follows the closing quote
                    // directly.
                    PointingTo = ClosingStringDelimiter + 2;
                }
                else
                {
                    int ClosingItemDelimiter = line.IndexOf(ItemDelimiter, PointingTo);
                    if (ClosingItemDelimiter == -1)
                    {
                        items.Add(line.Substring(PointingTo));
                        PointingTo = line.Length;
                    }
                    else
                    {
                        items.Add(line.Substring(PointingTo, ClosingItemDelimiter - PointingTo));
                        PointingTo = ClosingItemDelimiter + 1;
                    }
                }
            }
            return items.ToArray();
        }
    }
}
