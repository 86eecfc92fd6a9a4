/*
 * Keeps an editable list of customer statuses in tblCustStatus and a per-customer status code in
 * the CustStatus column of tblCustSupp. The table is created and seeded on demand, but the column
 * is only added on the first non-zero write. Every method opens its own SqlConnection and checks
 * for the table or column first; a read that finds nothing returns an empty or zero result.
 * SaveListAsync replaces the whole list in one transaction, clearing customers off deleted
 * statuses before deleting them, then rereads it through ListAsync. AidFilterSql and the two map
 * methods let analysis queries filter or colour accounts by status.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    // حالة العميل على شكل قائمة قابلة للتعديل (الإدارة > حالات العملاء).
    // القائمة في الجدول tblCustStatus — الكود رقم واحد في tblCustSupp.CustStatus.
    //   • لو الجدول مش موجود → بننشئه بقائمة افتراضية.
    //   • العمود CustStatus بننشئه وقت أول حفظ، مش قبل كده.
    //   • حذف حالة ماشية عليها عملاء بنصفّر حالتهم قبل ما نحذفها.
    public static class CustStatusStore
    {
        /// <summary>
        /// Fallback for any colour that fails CleanColor; it is the same value as the table's
        /// column default and the first seeded row.
        /// </summary>
        public const string DefaultColor = "#c62828";
        private static readonly Regex Hex = new Regex("^#[0-9a-fA-F]{6}$");

        /// <summary>
        /// One row of tblCustStatus: Id is its SID and Ord its position. On save, an Id of zero, or
        /// one no longer in the table, is inserted as a new row and gets a fresh SID.
        /// </summary>
        public sealed class Item
        {
            public int    Id    { get; set; }
            public string ANa   { get; set; }
            public string ENa   { get; set; }
            public string Color { get; set; }
            public int    Ord   { get; set; }
        }

        /// <summary>
        /// Normalises a colour to lowercase "#rrggbb". For example "  #C62828 " is trimmed and
        /// becomes "#c62828", while null, "red" or "#fff" fall back to DefaultColor.
        /// </summary>
        public static string CleanColor(string c)
        {
            c = (c ?? "").Trim();
            return c.Length == 7 && Hex.IsMatch(c) ? c.ToLowerInvariant() : DefaultColor;
        }

        // ننشئ الجدول بس لو مفيش.
        private static async Task EnsureTableAsync(SqlConnection cn)
        {
            // OBJECT_ID yields NULL, read as DBNull, when the table is absent, so any other value
            // means it exists and nothing is written.
            using (var chk = new SqlCommand("SELECT OBJECT_ID('dbo.tblCustStatus','U')", cn))
                if ((await chk.ExecuteScalarAsync().ConfigureAwait(false)) != DBNull.Value) return;
            try
            {
                // The IF inside the batch repeats the check, so a table created by someone else
                // between the two commands is not created twice. A SqlException here is ignored,
                // and the caller's next query runs against whatever table exists.
                using (var chk = new SqlCommand(
                    "IF OBJECT_ID('dbo.tblCustStatus','U') IS NULL BEGIN " +
                    "CREATE TABLE dbo.tblCustStatus (SID INT IDENTITY(1,1) NOT NULL PRIMARY KEY, ANa NVARCHAR(100) NOT NULL, ENa NVARCHAR(100) NULL, Color VARCHAR(9) NOT NULL CONSTRAINT DF_tblCustStatus_Color DEFAULT('#c62828'), Ord INT NOT NULL CONSTRAINT DF_tblCustStatus_Ord DEFAULT(0)); " +
                    "INSERT INTO dbo.tblCustStatus (ANa, ENa, Color, Ord) VALUES (N'عليه قضية', N'Has a lawsuit', '#c62828', 1), (N'عميل لا يلتزم بالسداد', N'Does not pay on time', '#ef6c00', 2); END",
                    cn))
                    await chk.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            catch (SqlException) { }
        }

        public static async Task<bool> HasColumnAsync(SqlConnection cn)
        {
            // COL_LENGTH returns NULL when either the table or the column is missing, so the
            // result is false in both cases.
            using (var chk = new SqlCommand("SELECT COL_LENGTH('dbo.tblCustSupp','CustStatus')", cn))
                return (await chk.ExecuteScalarAsync().ConfigureAwait(false)) != DBNull.Value;
        }

        /// <summary>
        /// Defaults to ensure=true, so even a plain read may create and seed the table.
        /// </summary>
        public static Task<List<Item>> ListAsync(string connStr)
        {
            return ListAsync(connStr, true);
        }

        // ensure=false → لا كتابة؛ لو الجدول مش موجود ترجع قائمة فاضية
        public static async Task<List<Item>> ListAsync(string connStr, bool ensure)
        {
            var list = new List<Item>();
            using (var cn = new SqlConnection(connStr))
            {
                await cn.OpenAsync().ConfigureAwait(false);
                if (ensure) await EnsureTableAsync(cn).ConfigureAwait(false);
                else
                {
                    // Same existence test as EnsureTableAsync but read-only, so callers that must
                    // not write get an empty list instead.
                    using (var chk = new SqlCommand("SELECT OBJECT_ID('dbo.tblCustStatus','U')", cn))
                        if ((await chk.ExecuteScalarAsync().ConfigureAwait(false)) == DBNull.Value) return list;
                }
                // Ordered by Ord then SID, so entries with equal Ord keep insertion order. Names
                // are trimmed and colours cleaned, so a stored bad colour is returned as
                // DefaultColor.
                using (var cmd = new SqlCommand(
                    "SELECT SID, ISNULL(ANa,''), ISNULL(ENa,''), ISNULL(Color,''), ISNULL(Ord,0) FROM dbo.tblCustStatus ORDER BY Ord, SID", cn))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                        list.Add(new Item
                        {
                            Id    = Convert.ToInt32(r[0]),
                            ANa   = Convert.ToString(r[1]).Trim(),
                            ENa   = Convert.ToString(r[2]).Trim(),
                            Color = CleanColor(Convert.ToString(r[3])),
                            Ord   = Convert.ToInt32(r[4]),
                        });
            }
            return list;
        }

        // حفظ القائمة كلها دفعة واحدة: يضيف/يعدل/يحذف، والحالة المحذوفة
        // بيتفرّغ ما عليها من عملاء قبل حذفها.
        public static async Task<List<Item>> SaveListAsync(string connStr, IEnumerable<Item> items)
        {
            // Null items and items with both names blank are dropped first. They are not saved,
            // and any existing row they pointed at ends up deleted.
            var src = (items ?? Enumerable.Empty<Item>()).Where(i => i != null && !(string.IsNullOrWhiteSpace(i.ANa) && string.IsNullOrWhiteSpace(i.ENa))).ToList();
            using (var cn = new SqlConnection(connStr))
            {
                await cn.OpenAsync().ConfigureAwait(false);
                await EnsureTableAsync(cn).ConfigureAwait(false);

                var existing = new HashSet<int>();
                using (var cmd = new SqlCommand("SELECT SID FROM dbo.tblCustStatus", cn))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false)) existing.Add(Convert.ToInt32(r[0]));

                // keep holds only positive Ids that already exist, and gone is every existing SID
                // not in keep. Example: table SIDs {1,2,3} and items with Ids [3,0,9] give keep
                // {3} and gone {1,2}; 3 is updated while 0 and 9 are inserted. Duplicate Ids both
                // update the same SID, and the later one wins.
                var keep = new HashSet<int>(src.Where(i => i.Id > 0 && existing.Contains(i.Id)).Select(i => i.Id));
                var gone = existing.Where(id => !keep.Contains(id)).ToList();
                // Read once before the transaction; when the column is missing there are no
                // customer codes to clear.
                bool hasCol = await HasColumnAsync(cn).ConfigureAwait(false);

                using (var tx = cn.BeginTransaction())
                {
                    try
                    {
                        // Deletes run before the upserts inside one transaction, so a failure
                        // anywhere rolls back both the customer resets and the list changes.
                        foreach (int id in gone)
                        {
                            // تفريغ حالة العملاء اللي عليها قبل الحذف
                            if (hasCol)
                                using (var cmd = new SqlCommand("UPDATE tblCustSupp SET CustStatus = 0 WHERE CustStatus = @id", cn, tx))
                                { cmd.Parameters.Add("@id", SqlDbType.Int).Value = id; await cmd.ExecuteNonQueryAsync().ConfigureAwait(false); }
                            using (var cmd = new SqlCommand("DELETE FROM dbo.tblCustStatus WHERE SID = @id", cn, tx))
                            { cmd.Parameters.Add("@id", SqlDbType.Int).Value = id; await cmd.ExecuteNonQueryAsync().ConfigureAwait(false); }
                        }

                        // Ord is rewritten as 1..n in the order of the filtered input, and the Ord
                        // values passed in are discarded.
                        int ord = 0;
                        foreach (var it in src)
                        {
                            ord++;
                            // A missing name is copied from the other language, then both are cut
                            // to 100 characters to fit the NVARCHAR(100) columns.
                            string a = (it.ANa ?? "").Trim(), e = (it.ENa ?? "").Trim();
                            if (a == "") a = e;
                            if (e == "") e = a;
                            if (a.Length > 100) a = a.Substring(0, 100);
                            if (e.Length > 100) e = e.Substring(0, 100);
                            string sql = keep.Contains(it.Id)
                                ? "UPDATE dbo.tblCustStatus SET ANa = @a, ENa = @e, Color = @c, Ord = @o WHERE SID = @id"
                                : "INSERT INTO dbo.tblCustStatus (ANa, ENa, Color, Ord) VALUES (@a, @e, @c, @o)";
                            using (var cmd = new SqlCommand(sql, cn, tx))
                            {
                                cmd.Parameters.Add("@a", SqlDbType.NVarChar, 100).Value = a;
                                cmd.Parameters.Add("@e", SqlDbType.NVarChar, 100).Value = e;
                                cmd.Parameters.Add("@c", SqlDbType.VarChar, 9).Value = CleanColor(it.Color);
                                cmd.Parameters.Add("@o", SqlDbType.Int).Value = ord;
                                // @id is added for both statements; the INSERT ignores it and lets
                                // the identity assign the SID.
                                cmd.Parameters.Add("@id", SqlDbType.Int).Value = it.Id;
                                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                            }
                        }
                        tx.Commit();
                    }
                    catch { try { tx.Rollback(); } catch { } throw; }
                }
            }
            // Reread after the connection is disposed, so the caller gets the stored ids, order
            // and cleaned colours, including the SIDs of new rows.
            return await ListAsync(connStr).ConfigureAwait(false);
        }

        // قراءة/كتابة عمود tblCustSupp.CustStatus
        public static async Task<int> GetAsync(string connStr, int mid)
        {
            // A non-positive MID, a missing column and a missing customer row all read as 0,
            // meaning no status.
            if (mid <= 0) return 0;
            using (var cn = new SqlConnection(connStr))
            {
                await cn.OpenAsync().ConfigureAwait(false);
                if (!await HasColumnAsync(cn).ConfigureAwait(false)) return 0;
                using (var cmd = new SqlCommand("SELECT ISNULL(CustStatus,0) FROM tblCustSupp WHERE MID = @m", cn))
                {
                    cmd.Parameters.Add("@m", SqlDbType.Int).Value = mid;
                    object v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    return (v == null || v == DBNull.Value) ? 0 : Convert.ToInt32(v);
                }
            }
        }

        public static async Task SetAsync(string connStr, int mid, int status)
        {
            if (mid <= 0) return;
            // Negative codes are clamped to 0, which clears the status.
            if (status < 0) status = 0;
            using (var cn = new SqlConnection(connStr))
            {
                await cn.OpenAsync().ConfigureAwait(false);
                bool has = await HasColumnAsync(cn).ConfigureAwait(false);
                // Clearing on a database without the column does nothing, so the column is only
                // added when a real status is first set.
                if (!has && status == 0) return;          // إزالة حالة من قاعدة مالهاش عمود → مفيش داعي
                // The ALTER repeats the COL_LENGTH check in case the column appeared since
                // HasColumnAsync. The new column is nullable, which the readers cover with ISNULL.
                if (!has)
                    using (var alter = new SqlCommand("IF COL_LENGTH('dbo.tblCustSupp','CustStatus') IS NULL ALTER TABLE dbo.tblCustSupp ADD CustStatus INT NULL", cn))
                        await alter.ExecuteNonQueryAsync().ConfigureAwait(false);
                // A MID with no matching row updates nothing and raises no error.
                using (var cmd = new SqlCommand("UPDATE tblCustSupp SET CustStatus = @v WHERE MID = @m", cn))
                {
                    cmd.Parameters.Add("@v", SqlDbType.Int).Value = status;
                    cmd.Parameters.Add("@m", SqlDbType.Int).Value = mid;
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }

        // خريطة {MID: كود} للعملاء اللي عليهم حالة
        public static async Task<Dictionary<int, int>> MapAsync(string connStr)
        {
            var map = new Dictionary<int, int>();
            using (var cn = new SqlConnection(connStr))
            {
                await cn.OpenAsync().ConfigureAwait(false);
                if (!await HasColumnAsync(cn).ConfigureAwait(false)) return map;
                // Only positive codes are returned, so customers without a status are simply
                // absent from the map.
                using (var cmd = new SqlCommand("SELECT MID, CustStatus FROM tblCustSupp WHERE ISNULL(CustStatus,0) > 0", cn))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                        map[Convert.ToInt32(r[0])] = Convert.ToInt32(r[1]);
            }
            return map;
        }

        // خريطة بالأرصدة {AID: كود حالة}: الرصيد بيتلوّن ولو فيه سجل واحد
        // بس عليه حالة.
        public static async Task<Dictionary<int, int>> MapByAidAsync(string connStr)
        {
            var map = new Dictionary<int, int>();
            using (var cn = new SqlConnection(connStr))
            {
                await cn.OpenAsync().ConfigureAwait(false);
                if (!await HasColumnAsync(cn).ConfigureAwait(false)) return map;
                // Rows come in descending MID order and each one overwrites the map entry, so when
                // several customer rows share an AID the row with the smallest MID sets the code.
                // Example: MID 8 (code 2) and MID 5 (code 1) on AID 40 give 40 → 1.
                using (var cmd = new SqlCommand(
                    "SELECT AID, CustStatus FROM tblCustSupp WHERE ISNULL(CustStatus,0) > 0 AND ISNULL(AID,0) > 0 ORDER BY MID DESC", cn))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                        map[Convert.ToInt32(r[0])] = Convert.ToInt32(r[1]);
            }
            return map;
        }

        // جزء شرط للاستعلامات: عملاء/فروع حسب الحالة، -1 = الكل بدون شرط.
        // 0 = من غير حالة (أو من قاعدة مالهاش عمود الحالة أصلاً).
        public static string AidFilterSql(string aidExpr, int status, bool hasColumn)
        {
            // Returns a bare predicate with no leading AND; an empty string means no filter.
            // aidExpr is inserted into the SQL as written.
            if (status < 0) return "";
            // Without the column nobody has a status. Status 0 therefore matches everything, and
            // any positive code becomes the always-false (1 = 0), so no rows pass.
            if (!hasColumn) return status == 0 ? "" : "(1 = 0)";
            // Status 0 excludes an AID if any of its customer rows has a positive code; a positive
            // code includes it if any row has exactly that code. Example: aidExpr "a.AID" with
            // status 2 gives EXISTS (... csx.AID = a.AID AND csx.CustStatus = 2).
            return status == 0
                ? "NOT EXISTS (SELECT 1 FROM tblCustSupp csx WHERE csx.AID = " + aidExpr + " AND ISNULL(csx.CustStatus,0) > 0)"
                : "EXISTS (SELECT 1 FROM tblCustSupp csx WHERE csx.AID = " + aidExpr + " AND csx.CustStatus = " + status.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
        }
    }
}
