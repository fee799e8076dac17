// A replacement of the maker's framework (ZenmeVio) written for this project: a DataTable as CSV (';' separated, German number format, header line).
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZenmeVio
{
    public class CU_DB2CSV
    {
        private const string Sep = ";";
        private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

        private static string Field(object o)
        {
            string s;
            if (o == null || o == DBNull.Value)
                s = "";
            else if (o is DateTime)
                s = ((DateTime)o).TimeOfDay == TimeSpan.Zero ? ((DateTime)o).ToString("dd.MM.yyyy") : ((DateTime)o).ToString("dd.MM.yyyy HH:mm:ss");
            else
                s = Convert.ToString(o, De);
            if (s.IndexOfAny(new char[] { ';', '"', '\r', '\n' }) >= 0)
                s = "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        /// <summary>
        /// The table as CSV text: a header line with the column names, then one line per row.
        /// </summary>
        public string WriteDataTable2CSV(DataTable dt)
        {
            StringBuilder sb = new StringBuilder();
            string[] f = new string[dt.Columns.Count];
            for (int i = 0; i < f.Length; i++)
                f[i] = Field(dt.Columns[i].ColumnName);
            sb.Append(string.Join(Sep, f)).Append("\r\n");
            foreach (DataRow r in dt.Rows)
            {
                for (int i = 0; i < f.Length; i++)
                    f[i] = Field(r[i]);
                sb.Append(string.Join(Sep, f)).Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the table as CSV (header line when header is true) to path in UTF-8 and returns
        /// the number of data rows written.
        /// </summary>
        public int WriteDataTable2Csv(string path, DataTable dt, bool header)
        {
            string csv = WriteDataTable2CSV(dt);
            if (!header)
                csv = csv.Substring(csv.IndexOf("\r\n") + 2);
            File.WriteAllText(path, csv, Encoding.UTF8);
            return dt.Rows.Count;
        }
    }
}
