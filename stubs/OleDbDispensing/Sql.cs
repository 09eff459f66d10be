// Stand-in for the maker's OLE DB dispensing libraries: shared query code (see README, "Stand-ins"). Written, not run: Mono has no System.Data.OleDb.
using Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;

namespace OleDbDispensing
{
    internal static class Sql
    {
        /// <summary>Runs sql with its "?" placeholders bound by position to values; max > 0 stops after max rows.</summary>
        public static DataTable Query(OleDbConnection conn, string sql, int max, params object[] values)
        {
            using (var cmd = new OleDbCommand(sql, conn))
            using (var adapter = new OleDbDataAdapter(cmd))
            {
                foreach (var value in values)
                {
                    cmd.Parameters.Add(new OleDbParameter { Value = value ?? DBNull.Value });
                }
                var table = new DataTable();
                adapter.Fill(0, Math.Max(max, 0), table);
                return table;
            }
        }

        public static DataRow First(DataTable table)
        {
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        /// <summary>The caller doubles quotes for inline SQL; a parameter takes the plain text.</summary>
        public static string Like(string patName)
        {
            return "%" + (patName ?? string.Empty).Replace("''", "'").Trim().ToUpper() + "%";
        }

        public static string Marks(int count)
        {
            return string.Join(", ", Enumerable.Repeat("?", count));
        }

        public static string Str(DataRow row, string column)
        {
            return Convert.ToString(row[column]).Trim();
        }

        public static long Num(DataRow row, string column)
        {
            return row[column] is DBNull ? 0 : Convert.ToInt64(row[column]);
        }

        /// <summary>
        /// Builds repeats from script rows aliased as the project's script columns. A dispensing of a
        /// repeat is a new row whose sorigrxno names the first script, so a chain's latest row (highest
        /// sdispno) carries what is left: smaxdisp - sdispno. only, when given, keeps the chains that
        /// hold one of those script numbers.
        /// </summary>
        public static RepeatManager Repeats(DataTable scripts, ICollection<long> only)
        {
            var repeats = scripts.Rows.Cast<DataRow>()
                .GroupBy(r => Num(r, "sorigrxno") > 0 ? Num(r, "sorigrxno") : Num(r, "srxno"))
                .Where(g => only == null || only.Count == 0 || only.Contains(g.Key) || g.Any(r => only.Contains(Num(r, "srxno"))))
                .Select(g =>
                {
                    var r = g.OrderByDescending(x => Num(x, "sdispno")).First();
                    return new Repeat
                    {
                        DrugCode = Str(r, "sdrugcode"),
                        GenericCode = Str(r, "sgencode"),
                        DrugName = Str(r, "sdrugdesc"),
                        Barcode = Str(r, "BARCODE"),
                        ScriptNumber = Num(r, "srxno"),
                        OriginalScriptNumber = g.Key,
                        ScriptCode = scripts.Columns.Contains("SCRIPTCODE") ? (int)Num(r, "SCRIPTCODE") : 0,
                        DateScripted = r["srxdate"] is DateTime d ? d : DateTime.MinValue,
                        ScriptStatus = Str(r, "sstatus"),
                        RepeatsLeft = (int)Math.Max(Num(r, "smaxdisp") - Num(r, "sdispno"), 0),
                        IsMedChart = r["IsMedChart"] is bool b && b,
                        RepeatCode = Str(r, "srxno")
                    };
                });
            return new RepeatManager { Repeats = repeats.ToList() };
        }
    }
}
