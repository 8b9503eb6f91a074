// Stand-in for Windows Management Instrumentation: answers "SELECT a, b FROM Class [WHERE Prop = value]"
// from <Class>.tsv in the folder named by WMI_REPOSITORY (tab-separated, first line the property names,
// one instance a line). A class with no table fails as WMI does for a class it does not know.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        /// <summary>
        /// Returns a List built from the table, where System.Management returns a
        /// ManagementObjectCollection; a bad query or unknown class raises
        /// InvalidOperationException here instead of the ManagementException the real library
        /// throws.
        /// </summary>
        public List<ManagementObject> Get()
        {
            string upper = query.ToUpperInvariant();
            int from = upper.IndexOf(" FROM ", StringComparison.Ordinal);
            int where = upper.IndexOf(" WHERE ", StringComparison.Ordinal);
            if (!upper.StartsWith("SELECT ", StringComparison.Ordinal) || from < 0)
            {
                throw new InvalidOperationException("Invalid query");
            }

            string[] selected = query.Substring(7, from - 7).Split(',');
            string className = (where < 0 ? query.Substring(from + 6) : query.Substring(from + 6, where - from - 6)).Trim();
            string table = Path.Combine(Environment.GetEnvironmentVariable("WMI_REPOSITORY") ?? string.Empty, className + ".tsv");
            if (className.Length == 0 || !File.Exists(table))
            {
                throw new InvalidOperationException("Invalid class " + className);
            }

            string[] lines = File.ReadAllLines(table);
            string[] columns = lines.Length == 0 ? new string[0] : lines[0].Split('\t');
            int filterColumn = -1;
            string filterValue = null;
            if (where >= 0)
            {
                string[] condition = query.Substring(where + 7).Split('=');
                filterColumn = condition.Length == 2 ? ColumnIndex(columns, condition[0].Trim()) : -1;
                if (filterColumn < 0)
                {
                    throw new InvalidOperationException("Invalid query");
                }
                filterValue = condition[1].Trim().Trim('\'', '"');
            }

            int[] selectedColumns = new int[selected.Length];
            for (int i = 0; i < selected.Length; i++)
            {
                selectedColumns[i] = ColumnIndex(columns, selected[i].Trim());
                if (selectedColumns[i] < 0)
                {
                    throw new InvalidOperationException("Invalid query");
                }
            }

            List<ManagementObject> results = new List<ManagementObject>();
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;
                string[] cells = lines[i].Split('\t');
                if (filterColumn >= 0 && Cell(cells, filterColumn) != filterValue) continue;
                Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (int column in selectedColumns)
                {
                    // Each value is the cell's text, or null for an empty or missing cell, whereas
                    // real WMI properties carry their CIM types such as integers and booleans.
                    properties[columns[column]] = Cell(cells, column);
                }
                results.Add(new ManagementObject(properties));
            }
            return results;
        }

        public void Dispose()
        {
        }

        private static int ColumnIndex(string[] columns, string name)
        {
            for (int i = 0; i < columns.Length; i++)
            {
                if (String.Equals(columns[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        private static string Cell(string[] cells, int column)
        {
            return column < cells.Length && cells[column].Length > 0 ? cells[column] : null;
        }
    }
}
