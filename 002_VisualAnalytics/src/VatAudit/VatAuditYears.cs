/*
 * Keeps a small table linking a slug to a store name, TRN, linking user and time. Add creates the
 * table through Ensure and upserts by slug. List reads all rows in insertion order, Get searches
 * that list in memory, and Remove deletes by slug. List and Remove check for the table first and
 * return an empty list or false when it is absent, so reads never create it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;

namespace Visual.Analytics.VatAudit
{
    // Links a year file's slug to a readable store name and TRN; the table is created on
    // first use.
    public sealed class YearLink
    {
        public string Slug { get; set; }
        public string StoreName { get; set; }
        public string Trn { get; set; }
        public string LinkedBy { get; set; }
        public string LinkedAt { get; set; }
    }

    public static class VatAuditYears
    {
        public const string Table = "tblVatAuditYear";
        // most links a new slug may be added to
        public const int MaxLinks = 20;

        /// <summary>
        /// DBNull reads as an empty string, so an absent store name or TRN comes back as "" and
        /// never as null.
        /// </summary>
        private static string S(SqlDataReader r, int i) { return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture); }

        private static string Cut(string s, int max)
        {
            // Null becomes empty and whitespace is trimmed before cutting, so Cut("  abcdef ", 3)
            // gives "abc".
            s = (s ?? "").Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        private static bool Exists(SqlConnection cn)
        {
            using (SqlCommand c = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.tblVatAuditYear', N'U') IS NULL THEN 0 ELSE 1 END", cn))
                return Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
        }

        // Best-effort create; errors from a concurrent create (2714/1913/2627) are ignored.
        public static void Ensure(SqlConnection cn)
        {
            // The SQL repeats the OBJECT_ID test so that a table created between the two checks is
            // not created a second time.
            if (Exists(cn)) return;
            try
            {
                string sql = "IF OBJECT_ID(N'dbo.tblVatAuditYear', N'U') IS NULL "
                    + "CREATE TABLE dbo.tblVatAuditYear ("
                    + "Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_tblVatAuditYear PRIMARY KEY,"
                    + " Slug nvarchar(100) NOT NULL CONSTRAINT UQ_tblVatAuditYear_Slug UNIQUE,"
                    + " StoreName nvarchar(200) NULL,"
                    + " Trn nvarchar(20) NULL,"
                    + " LinkedBy nvarchar(100) NULL,"
                    + " LinkedAt datetime NOT NULL CONSTRAINT DF_tblVatAuditYear_LinkedAt DEFAULT (GETDATE()))";
                using (SqlCommand c = new SqlCommand(sql, cn) { CommandTimeout = 60 })
                    c.ExecuteNonQuery();
            }
            catch (SqlException e) when (e.Number == 2714 || e.Number == 1913 || e.Number == 2627) { }
        }

        public static List<YearLink> List(string cs)
        {
            List<YearLink> list = new List<YearLink>();
            using (SqlConnection cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!Exists(cn)) return list;
                // Style 120 cut to 16 characters gives LinkedAt as yyyy-mm-dd hh:mi, and ordering
                // by Id returns the links in insertion order.
                using (SqlCommand c = new SqlCommand("SELECT Slug, StoreName, Trn, LinkedBy, CONVERT(varchar(16), LinkedAt, 120) FROM dbo.tblVatAuditYear ORDER BY Id", cn))
                using (SqlDataReader r = c.ExecuteReader())
                    while (r.Read())
                        list.Add(new YearLink { Slug = S(r, 0), StoreName = S(r, 1), Trn = S(r, 2),
                            LinkedBy = S(r, 3), LinkedAt = S(r, 4) });
            }
            return list;
        }

        // case-insensitive match on the trimmed slug
        public static YearLink Get(string cs, string slug)
        {
            // A blank or null slug returns null without touching the database; otherwise every
            // link is read and compared in memory.
            if (string.IsNullOrWhiteSpace(slug)) return null;
            foreach (YearLink l in List(cs))
                if (string.Equals(l.Slug, slug.Trim(), StringComparison.OrdinalIgnoreCase)) return l;
            return null;
        }

        // upsert by slug, refusing only a NEW slug once MaxLinks already holds
        public static bool Add(string cs, string slug, string storeName, string trn, string user)
        {
            using (SqlConnection cn = new SqlConnection(cs))
            {
                cn.Open();
                Ensure(cn);
                // A slug already present is updated whatever the count, so editing still works at
                // the limit. A new slug is inserted only while fewer than MaxLinks rows exist;
                // otherwise the batch selects -1.
                string sql = "IF EXISTS (SELECT 1 FROM dbo." + Table + " WHERE Slug = @s) "
                    + "UPDATE dbo." + Table + " SET StoreName = @n, Trn = @t, LinkedBy = @u, LinkedAt = GETDATE() WHERE Slug = @s "
                    + "ELSE IF (SELECT COUNT(*) FROM dbo." + Table + ") < @max "
                    + "INSERT dbo." + Table + " (Slug, StoreName, Trn, LinkedBy) VALUES (@s, @n, @t, @u) "
                    + "ELSE SELECT -1";
                using (SqlCommand c = new SqlCommand(sql, cn))
                {
                    // Values are trimmed and cut to the column widths; the TRN is cut to MaxLinks,
                    // which is 20 characters, the width of Trn.
                    c.Parameters.AddWithValue("@s", Cut(slug, 100)); c.Parameters.AddWithValue("@n", Cut(storeName, 200));
                    c.Parameters.AddWithValue("@t", Cut(trn, MaxLinks)); c.Parameters.AddWithValue("@u", Cut(user, 100));
                    c.Parameters.AddWithValue("@max", MaxLinks);
                    object o = c.ExecuteScalar();
                    // UPDATE and INSERT return no result set, so ExecuteScalar yields null and the
                    // call reports true; only the refused case reads -1 and returns false.
                    return !(o != null && o != DBNull.Value && Convert.ToInt32(o, CultureInfo.InvariantCulture) == -1);
                }
            }
        }

        public static bool Remove(string cs, string slug)
        {
            using (SqlConnection cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!Exists(cn)) return false;
                using (SqlCommand c = new SqlCommand("DELETE dbo." + Table + " WHERE Slug = @s", cn))
                {
                    // The slug is trimmed but not cut; false means either the table is missing or
                    // no row has that slug.
                    c.Parameters.AddWithValue("@s", (slug ?? "").Trim());
                    return c.ExecuteNonQuery() > 0;
                }
            }
        }
    }
}
