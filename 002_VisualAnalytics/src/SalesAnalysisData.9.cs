/*
 * Helpers for drill-down sales queries: they resolve a category's group, load matching material or
 * invoice IDs into session temp tables, and return JOIN fragments that filter an outer query
 * aliased m by those tables. Because # temp tables belong to the SQL Server session, the returned
 * JOIN text only works on the same connection that built the table. The remaining helpers
 * normalise time text, format whole numbers and round a drill result before output.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
namespace Visual.Analytics
{
    public static partial class SalesAnalysisData
    {
        // ====================== HELPERS ======================
        // walks down from a category while it has exactly one child
        private static int GroupParentOf(System.Collections.Generic.Dictionary<int, int> parent, int cat)
        {
            // The loop is capped at ten steps, so a cycle in the parent map cannot hang it. With
            // zero children or several children it stops and returns the category reached so far.
            int gp = cat;
            for (int g = 0; g < 10; g++)
            {
                System.Collections.Generic.List<int> up = parent.Where(kv => kv.Value == gp && kv.Key != gp).Select(kv => kv.Key).ToList();
                if (up.Count != 1) break;
                gp = up[0];
            }
            return gp;
        }
        private static int GroupIdOf(System.Collections.Generic.Dictionary<int, int> parent, int cat, int catId)
        {
            int gRoot = GroupParentOf(parent, cat);
            // full chain of catId from root downwards, return the child just BELOW gRoot
            List<int> ch = ChainOf(parent, catId); ch.Reverse();   // root-first
            // For example, with the root-first chain [1,5,9] and gRoot 5, the result is 9. If
            // gRoot is the last link, or is missing and not 0, the result is 0. If gRoot is 0 and
            // not in the chain, the result is the chain's first entry.
            int gIx = ch.IndexOf(gRoot);
            return (gIx >= 0 && gIx + 1 < ch.Count) ? ch[gIx + 1] : (gRoot == 0 && ch.Count > 0) ? ch[0] : 0;
        }
        private static async Task<string> GroupJoinAsync(SqlConnection conn, SalesAnalysisData.Ctx c, Dictionary<int, int> parent, Dictionary<int, int> matCat, int groupId, int i)
        {
            // This keeps every material whose category falls under groupId. If none match, the
            // table stays empty and the inner JOIN removes all rows.
            List<int> mids = matCat.Where(kv => GroupIdOf(parent, c.Cat, kv.Value) == groupId).Select(kv => kv.Key).ToList();
            // The index i makes the table name unique, so several group filters can be joined into
            // one query.
            string t = "#gmids" + i.ToString(CultureInfo.InvariantCulture);
            using (SqlCommand cmd = new SqlCommand("IF OBJECT_ID('tempdb.." + t + "') IS NOT NULL DROP TABLE " + t + "; CREATE TABLE " + t + " (MID int PRIMARY KEY);", conn)) await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            await InsertIdsAsync(conn, t, "MID", mids).ConfigureAwait(false);
            return " JOIN " + t + " g" + i.ToString(CultureInfo.InvariantCulture) + " ON g" + i.ToString(CultureInfo.InvariantCulture) + ".MID = m.MID";
        }

        private static async Task<string> HourJoinAsync(SqlConnection conn, SalesAnalysisData.Ctx c, HashSet<int> hours)
        {
            List<int> ids = new List<int>();
            // The date range runs from c.PrevFrom up to but excluding c.To1. Hours are filtered in
            // C# through ParseHour rather than in SQL.
            using (SqlCommand cmd = new SqlCommand("SELECT s.IID, " + c.ST("Itime") + " AS Itime FROM tblSaleInvoice s WHERE ISNULL(s.IsDelete,0) = 0 AND " + c.SaleFull("s") + " AND s.IDate >= @pf AND s.IDate < @t1" + (c.Branch > 0 ? " AND ISNULL(s.BranchID,0) = @b" : ""), conn) { CommandTimeout = 180 })
            {
                cmd.Parameters.Add("@pf", SqlDbType.DateTime).Value = c.PrevFrom;
                cmd.Parameters.Add("@t1", SqlDbType.DateTime).Value = c.To1;
                // @b is always supplied, but the SQL only refers to it when a branch is selected.
                cmd.Parameters.Add("@b", SqlDbType.Int).Value = c.Branch;
                using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                        if (hours.Contains(ParseHour(S(r, "Itime")))) ids.Add(I(r, "IID"));
            }
            // The fixed name #hids means only one hour filter can exist per connection at a time.
            // Dropping it first lets a repeated call on the same session rebuild it.
            using (SqlCommand cmd = new SqlCommand("IF OBJECT_ID('tempdb..#hids') IS NOT NULL DROP TABLE #hids; CREATE TABLE #hids (IID int PRIMARY KEY);", conn)) await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            await InsertIdsAsync(conn, "#hids", "IID", ids).ConfigureAwait(false);
            return " JOIN #hids hh ON hh.IID = m.IID AND " + c.Sale("m");
        }
        private static async Task InsertIdsAsync(SqlConnection conn, string table, string col, List<int> ids)
        {
            // IDs are sent in batches of DrillInvTop rows per INSERT, because SQL Server accepts
            // at most 1000 rows in one VALUES list. For example, with a batch size of 500, 1200
            // IDs produce inserts of 500, 500 and 200. An empty list sends nothing.
            for (int off = 0; off < ids.Count; off += DrillInvTop)
            {
                StringBuilder sb = new StringBuilder("INSERT INTO " + table + " (" + col + ") VALUES ");
                List<int> chunk = ids.Skip(off).Take(DrillInvTop).ToList();
                for (int k = 0; k < chunk.Count; k++) sb.Append(k > 0 ? ",(" : "(").Append(chunk[k].ToString(CultureInfo.InvariantCulture)).Append(')');
                using (SqlCommand cmd = new SqlCommand(sb.ToString(), conn)) await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        // time column may be varchar ('9:5 ', '4:30 ') or smalldatetime → normalise to HH:mm
        private static string TimeOnly(string t)
        {
            // Null input becomes "". Repeated inner spaces are collapsed before parsing.
            t = (t ?? "").Trim();
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            DateTime dt;
            // The exact TimeFormats are tried first, then a general en-US parse. For example,
            // "4:30" parses to "04:30".
            if (DateTime.TryParseExact(t, TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt)
                || DateTime.TryParse(t, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.AllowWhiteSpaces, out dt))
                return dt.ToString("HH:mm", CultureInfo.InvariantCulture);
            // Text that cannot be parsed is returned as it stands if it is at most 8 characters,
            // otherwise it is dropped.
            return t.Length > 8 ? "" : t;
        }
        // JS-side toLocaleString("he-IL"): thousands + rest
        private static string N0(int v) { return v.ToString("#,##0", CultureInfo.InvariantCulture); }

        /// <summary>
        /// The result is rounded in place. Percentages (TrendPct, DiscPct, Margin) get one decimal
        /// through R1, while quantities, prices and money get two through R2, on the result and on
        /// each invoice and line.
        /// </summary>
        private static void RoundDrill(LormetroAnaDrillResult res)
        {
            res.Qty = R2(res.Qty);
            res.Gross = R2(res.Gross); res.Discount = R2(res.Discount); res.Net = R2(res.Net);
            res.Profit = R2(res.Profit); res.PrevNet = R2(res.PrevNet); res.PrevProfit = R2(res.PrevProfit); res.TrendPct = R1(res.TrendPct);
            foreach (LormetroAnaDrillInv iv in res.Invoices) { iv.Qty = R2(iv.Qty); iv.Gross = R2(iv.Gross); iv.Discount = R2(iv.Discount); iv.DiscPct = R1(iv.DiscPct); iv.Net = R2(iv.Net); iv.Profit = R2(iv.Profit); iv.Margin = R1(iv.Margin); }
            foreach (LormetroAnaDrillLine ln in res.Lines) { ln.Qty = R2(ln.Qty); ln.Price = R2(ln.Price); ln.ListPrice = R2(ln.ListPrice); ln.DiscPct = R1(ln.DiscPct); ln.Gross = R2(ln.Gross); ln.Net = R2(ln.Net); ln.Cost = R2(ln.Cost); ln.Profit = R2(ln.Profit); ln.Margin = R1(ln.Margin); }
        }

    }
}
