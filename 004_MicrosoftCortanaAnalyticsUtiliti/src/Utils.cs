/*
 * Turns a string dictionary into a single-row DataTable, with one column per key.
 */
using System.Collections.Generic;
using System.Data;
namespace Microsoft.CortanaAnalyticsUtilities
{
    public class Utils
    {
        public static System.Data.DataTable DictToDataTable(Dictionary<string, string> dict)
        {
            DataTable tbl = new DataTable();
            foreach (var k in dict.Keys)
            {
                tbl.Columns.Add(k);
            }
            // An empty dictionary still yields one row with zero columns.
            var row = tbl.NewRow();
            foreach (var kv in dict)
            {
                row[kv.Key] = dict[kv.Key];
            }
            tbl.Rows.Add(row);
            return tbl;
        }
    }
}
