// Stand-in for the maker's Common library (see README, "Stand-ins").
using System;
using System.Data;
using System.IO;
using System.Xml.Linq;

namespace Common
{
    public static class CommUtils
    {
        public static bool ToBool(string value)
        {
            var v = (value ?? string.Empty).Trim().ToLowerInvariant();
            return v == "true" || v == "1" || v == "yes";
        }

        public static long ToI(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return 0;
            decimal d;
            return decimal.TryParse(Convert.ToString(row[column], System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d) ? (long)d : 0;
        }

        /// <summary>Reads connectionString from dbconfig.xml beside the exe (else beside the app base, as under a test host); a relative path is made absolute against that folder.</summary>
        public static string GetSQLConnectionString(string startupPath)
        {
            if (!File.Exists(Path.Combine(startupPath, "dbconfig.xml")))
                startupPath = AppDomain.CurrentDomain.BaseDirectory;
            var value = ((string)XDocument.Load(Path.Combine(startupPath, "dbconfig.xml")).Root.Element("connectionString") ?? string.Empty).Trim();
            return Path.IsPathRooted(value) ? value : Path.GetFullPath(Path.Combine(startupPath, value));
        }
    }
}
