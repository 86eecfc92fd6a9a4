/*
 * Stores and applies the auditor's marks on VAT audit report rows. Save and Clear write
 * tblVatAuditReview, one row per family and row key, and Load, LoadAll and Read read it back into
 * per-family dictionaries. Annotate copies a mark onto each matching VatReviewRow and flags it
 * stale when the row's amount, rounded to cents, no longer equals the stored one. Reading never
 * creates the table: with no table, every family is simply empty, and only Save calls Ensure.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// The auditor's answers on report rows (1 reviewed, 2 justified), kept per family and row
    /// key in tblVatAuditReview, created on first save. An answer goes stale, and the row opens
    /// again, when the row's amount is no longer the amount that was marked.
    /// </summary>
    public static class VatAuditReview
    {
        /// <summary>
        /// The table name is a constant and the only text spliced into the SQL; all values go in as
        /// parameters.
        /// </summary>
        public const string Table = "tblVatAuditReview";
        /// <summary>
        /// Matches the Note column's nvarchar(500), so the note Save trims always fits.
        /// </summary>
        public const int MaxNote = 500;
        /// <summary>chk check rows, icv invoice-counter groups, ent entries, itm items, buy purchases, snp snapshot changes.</summary>
        public static readonly string[] Sources = { "chk", "icv", "ent", "itm", "buy", "snp" };

        /// <summary>
        /// An exact, case-sensitive match against Sources; null is never a source.
        /// </summary>
        public static bool IsSource(string src) { return src != null && Sources.Contains(src); }

        public static string StatusName(int status, bool stale, bool ar)
        {
            // Any status other than 1 or 2 gives an empty name, and then no stale suffix is added
            // either.
            string s = status == 1 ? (ar ? "رُوجع" : "Reviewed") : status == 2 ? (ar ? "مبرَّر" : "Justified") : "";
            if (stale && s.Length > 0) s += ar ? " (تغيّر المبلغ بعد المراجعة)" : " (amount changed since)";
            return s;
        }

        private static bool Exists(SqlConnection cn)
        {
            // OBJECT_ID with type U is NULL when no such table exists.
            using (var c = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo." + Table + "', N'U') IS NULL THEN 0 ELSE 1 END", cn))
                return Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
        }

        private static void Ensure(SqlConnection cn)
        {
            // The quick check spares running DDL on every save, and the IF inside the SQL repeats
            // the check for a table created in the meantime.
            if (Exists(cn)) return;
            try
            {
                string sql = "IF OBJECT_ID(N'dbo." + Table + "', N'U') IS NULL "
                    + "CREATE TABLE dbo." + Table + " ("
                    + "Src varchar(3) NOT NULL, RowKey nvarchar(200) NOT NULL, Status tinyint NOT NULL,"
                    + " Amount decimal(18,2) NOT NULL, Note nvarchar(500) NULL, UserName nvarchar(100) NULL, Via nvarchar(20) NULL,"
                    + " At datetime NOT NULL CONSTRAINT DF_" + Table + "_At DEFAULT (GETDATE()),"
                    + " CONSTRAINT PK_" + Table + " PRIMARY KEY (Src, RowKey))";
                using (var c = new SqlCommand(sql, cn) { CommandTimeout = 60 }) c.ExecuteNonQuery();
            }
            catch (SqlException e) when (e.Number == 2714 || e.Number == 1913 || e.Number == 2627) { }
        }

        public static Dictionary<string, VatReviewMark> Load(string cs, string src)
        {
            // Read always holds every name in Sources, so an unmarked family gives an empty
            // dictionary; a src outside Sources makes the indexer throw KeyNotFoundException.
            return Read(cs, src)[src];
        }

        /// <summary>Every family, an empty one where nothing is marked.</summary>
        public static Dictionary<string, Dictionary<string, VatReviewMark>> LoadAll(string cs)
        {
            return Read(cs, null);
        }

        private static Dictionary<string, Dictionary<string, VatReviewMark>> Read(string cs, string src)
        {
            // Keys compare ordinally, so row keys must match exactly, including case.
            var all = Sources.ToDictionary(s => s, s => new Dictionary<string, VatReviewMark>(StringComparer.Ordinal));
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                // With no table, every family stays empty instead of the query failing.
                if (!Exists(cn)) return all;
                using (var c = new SqlCommand("SELECT Src, RowKey, Status, Amount, Note, UserName, Via, At FROM dbo." + Table
                    + (src == null ? "" : " WHERE Src = @s"), cn))
                {
                    if (src != null) c.Parameters.AddWithValue("@s", src);
                    using (var r = c.ExecuteReader())
                        while (r.Read())
                        {
                            Dictionary<string, VatReviewMark> fam;
                            // Rows whose Src is not in Sources are skipped.
                            if (!all.TryGetValue(r.GetString(0), out fam)) continue;
                            fam[r.GetString(1)] = new VatReviewMark
                            {
                                Key = r.GetString(1), Status = Convert.ToInt32(r.GetValue(2), CultureInfo.InvariantCulture),
                                Amount = r.GetDecimal(3), Note = r.IsDBNull(4) ? "" : r.GetString(4),
                                User = r.IsDBNull(5) ? "" : r.GetString(5), Via = r.IsDBNull(6) ? "" : r.GetString(6), Date = r.GetDateTime(7)
                            };
                        }
                }
            }
            return all;
        }

        public static void Annotate(string cs, string src, IEnumerable<VatReviewRow> rows, bool ar)
        {
            // Loads the family's marks and then annotates the rows; src must be in Sources.
            Annotate(rows, Load(cs, src), ar);
        }

        public static void Annotate(IEnumerable<VatReviewRow> rows, Dictionary<string, VatReviewMark> marks, bool ar)
        {
            foreach (var row in rows)
            {
                VatReviewMark m = null;
                // A row with no mark has all its review fields reset, so a row annotated before
                // keeps nothing from the earlier pass.
                if (marks == null || !marks.TryGetValue(row.RvKey, out m))
                {
                    row.Rv = 0; row.RvStale = false; row.RvNote = row.RvBy = row.RvDate = row.RvText = null;
                    continue;
                }
                row.Rv = m.Status;
                // Save stores the amount rounded to 2 places; the row's amount is compared the same way.
                row.RvStale = Math.Round(row.RvAmount, 2, MidpointRounding.AwayFromZero) != m.Amount;
                row.RvNote = m.Note; row.RvBy = m.User;
                row.RvDate = m.Date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                row.RvText = StatusName(m.Status, row.RvStale, ar);
            }
        }

        /// <summary>At most max rows for display; capped tells whether any were left out.</summary>
        public static List<T> Cap<T>(IEnumerable<T> rows, int max, ref bool capped)
        {
            // E.g. 120 rows with max 100 return the first 100 and set capped; a negative max also
            // sets capped and returns no rows.
            var list = rows.ToList();
            capped = list.Count > max;
            return capped ? list.Take(Math.Max(0, max)).ToList() : list;
        }

        /// <summary>Marks each (key, amount) with the status, replacing an earlier mark. Returns how many were saved.</summary>
        public static int Save(string cs, string src, int status, string note, List<KeyValuePair<string, decimal>> items, string user, string via)
        {
            // A null note becomes empty, and a longer note is cut to MaxNote characters.
            note = (note ?? "").Trim();
            if (note.Length > MaxNote) note = note.Substring(0, MaxNote);
            int n = 0;
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                // Ensure runs before the transaction starts, so the table exists when the inserts
                // begin.
                Ensure(cn);
                using (var tx = cn.BeginTransaction())
                {
                    // Duplicate keys collapse to their last pair, so each key is written once and
                    // n counts distinct keys. The delete and insert replace any earlier mark, and
                    // the whole batch commits together or, on an error, is rolled back together.
                    foreach (var it in items.GroupBy(i => i.Key).Select(g => g.Last()))
                        using (var c = new SqlCommand("DELETE FROM dbo." + Table + " WHERE Src = @s AND RowKey = @k; "
                            + "INSERT INTO dbo." + Table + " (Src, RowKey, Status, Amount, Note, UserName, Via) VALUES (@s, @k, @st, @a, @n, @u, @v)", cn, tx))
                        {
                            c.Parameters.AddWithValue("@s", src);
                            c.Parameters.AddWithValue("@k", it.Key);
                            c.Parameters.AddWithValue("@st", status);
                            // Rounding here matches the decimal(18,2) column and the comparison
                            // that Annotate makes.
                            c.Parameters.AddWithValue("@a", Math.Round(it.Value, 2, MidpointRounding.AwayFromZero));
                            c.Parameters.AddWithValue("@n", note);
                            c.Parameters.AddWithValue("@u", user ?? "");
                            c.Parameters.AddWithValue("@v", via ?? "");
                            c.ExecuteNonQuery();
                            n++;
                        }
                    tx.Commit();
                }
            }
            return n;
        }

        /// <summary>Removes the marks of these keys. Returns how many went.</summary>
        public static int Clear(string cs, string src, string[] keys)
        {
            int n = 0;
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                // With no table there is nothing to remove.
                if (!Exists(cn)) return 0;
                // Keys are de-duplicated and a null key is sent as empty. Each delete runs on its
                // own, without a transaction, and n adds the rows actually removed, so unknown
                // keys add 0.
                foreach (var k in keys.Distinct())
                    using (var c = new SqlCommand("DELETE FROM dbo." + Table + " WHERE Src = @s AND RowKey = @k", cn))
                    {
                        c.Parameters.AddWithValue("@s", src);
                        c.Parameters.AddWithValue("@k", k ?? "");
                        n += c.ExecuteNonQuery();
                    }
            }
            return n;
        }
    }
}
