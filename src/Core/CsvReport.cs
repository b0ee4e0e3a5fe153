using System.Text;

namespace ScanToTopo.Core
{
    /// <summary>Writes the ';'-separated CSV reports, UTF-8 with a BOM so that Excel reads the accents.</summary>
    public static class CsvReport
    {
        public static void Write(string path, string header, IEnumerable<IEnumerable<object>> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine(header);
            foreach (var row in rows)
                sb.AppendLine(string.Join(";", row.Select(Field)));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static string Field(object value)
        {
            string s = value is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : value?.ToString() ?? "";
            // A field holding the separator, a quote or a line break is quoted, its quotes doubled.
            return s.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }
    }
}
