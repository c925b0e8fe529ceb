using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AiMap.Common
{
    /// <summary>
    /// Reads CSV data sets: a header line of column names, then one row a line, comma-separated
    /// and unquoted. Row 1 is the first line after the header.
    /// </summary>
    public class MapUtilities
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CsvLength(string csvPath)
        {
            return ReadCsv(csvPath).Count;
        }

        /// <summary>
        /// Returns the rows in order, each keyed by column name regardless of case.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Dictionary<string, string>> ReadCsv(string csvPath)
        {
            string[] lines = File.ReadAllLines(csvPath).Where(l => l.Trim().Length > 0).ToArray();
            string[] columns = lines[0].Split(',');
            var rows = new List<Dictionary<string, string>>();
            foreach (string line in lines.Skip(1))
            {
                string[] values = line.Split(',');
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < columns.Length && i < values.Length; i++)
                {
                    row[columns[i].Trim()] = values[i].Trim();
                }

                rows.Add(row);
            }

            return rows;
        }
    }
}
