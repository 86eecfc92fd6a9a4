/*
 * Keeps a derived table, dbo.tblVatAuditIdx, with one row per tblVatInfo record: values parsed
 * from its signed XML plus an acceptance flag, so later queries skip XML parsing. Status only
 * reads counts. Step returns early when the archive table is absent, then takes a session
 * application lock, runs Ensure, deletes index rows whose archive row is gone, and indexes
 * unindexed ids in ascending batches until its time budget ends. It then refreshes the counts.
 * IndexIds fills a DataTable shaped by NewTable and bulk-copies it in one transaction. Callers
 * repeat Step until Done; Reset empties the index for rebuilding.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// فهرست الأرشيف tblVatAuditIdx: جدول مشتقّ يُبنى من tblVatInfo ليُغني عن تفكيك XML في كل مرة.
    /// يُحدَّث بدفعات صغيرة محددة بالزمن. لا يُكتب في الأرشيف أبداً.
    ///
    /// ضمانات:
    /// - بنية الفهرست لا تُنشأ إلا إذا كانت غائبة.
    /// - مصدر النجاح حالة الإرسال InvSendStatus في الأرشيف.
    /// - المحاكاة (ApiTest) لا تُعدّ نجاحاً.
    /// - قفل تطبيقي يمنع تداخل البنّائين.
    /// </summary>
    public static class VatAuditIndex
    {
        /// <summary>
        /// Name of the index table; the SQL text in this class writes dbo.tblVatAuditIdx out in
        /// full.
        /// </summary>
        public const string Table = "tblVatAuditIdx";
        /// <summary>
        /// SQL list literal of the two accepted statuses; AcceptedSql and IndexIds write the same
        /// two values inline.
        /// </summary>
        public const string OkStatuses = "('CLEARED','REPORTED')";

        // بنية الفهرست.
        public const string Ddl = @"
IF OBJECT_ID(N'dbo.tblVatAuditIdx', N'U') IS NULL
BEGIN
CREATE TABLE dbo.tblVatAuditIdx(
    VatInfoId   int            NOT NULL CONSTRAINT PK_tblVatAuditIdx PRIMARY KEY,
    InvId       int            NULL,
    InvTp       int            NULL,
    InvNum      nvarchar(60)   NULL,
    SendStatus  nvarchar(40)   NULL,
    SendDate    smalldatetime  NULL,
    Accepted    bit            NOT NULL CONSTRAINT DF_tblVatAuditIdx_Acc DEFAULT 0,
    Uuid        varchar(40)    NULL,
    XmlId       nvarchar(80)   NULL,
    IssueDate   date           NULL,
    IssueTime   varchar(16)    NULL,
    TypeCode    varchar(4)     NULL,
    TypeName    varchar(10)    NULL,
    Icv         bigint         NULL,
    SellerTrn   varchar(20)    NULL,
    BuyerTrn    varchar(20)    NULL,
    Currency    varchar(3)     NULL,
    NetAmount   decimal(19,4)  NULL,
    VatAmount   decimal(19,4)  NULL,
    TotalAmount decimal(19,4)  NULL,
    BillingRef  nvarchar(80)   NULL,
    ParseOk     bit            NOT NULL CONSTRAINT DF_tblVatAuditIdx_Ok DEFAULT 0,
    ParseErr    nvarchar(200)  NULL,
    IndexedAt   datetime       NOT NULL CONSTRAINT DF_tblVatAuditIdx_At DEFAULT GETDATE(),
    ApiTest     int            NULL);
CREATE INDEX IX_tblVatAuditIdx_Uuid ON dbo.tblVatAuditIdx(Uuid);
CREATE INDEX IX_tblVatAuditIdx_Inv ON dbo.tblVatAuditIdx(InvId, InvNum);
CREATE INDEX IX_tblVatAuditIdx_Issue ON dbo.tblVatAuditIdx(IssueDate);
END
-- فهرس بُني قبل عمود المحاكاة: يُضاف العمود ويُفرَّغ الفهرس ليُعاد بناؤه (جدول مشتق، الأرشيف لا يُمسّ)
IF COL_LENGTH('dbo.tblVatAuditIdx', 'ApiTest') IS NULL
BEGIN
    ALTER TABLE dbo.tblVatAuditIdx ADD ApiTest int NULL;
    TRUNCATE TABLE dbo.tblVatAuditIdx;
END";

        /// <summary>معيار النجاح، مع استبعاد المحاكاة إن وُجد عمودها.</summary>
        public static string AcceptedSql(bool hasApiTest)
        {
            // Expects the archive aliased as v and returns a WHERE fragment with no leading AND. A
            // status counts when it is CLEARED or REPORTED, or contains SUCCESSFULLY_EARLIER; the
            // brackets make the underscore literal, since a bare _ in LIKE matches any single
            // character. With hasApiTest, rows with a non-zero ApiTest are excluded and NULL
            // counts as 0.
            return "(v.InvSendStatus IN ('CLEARED','REPORTED') OR v.InvSendStatus LIKE '%SUCCESSFULLY[_]EARLIER%')"
                + (hasApiTest ? " AND ISNULL(v.ApiTest, 0) = 0" : "");
        }

        /// <summary>سبق تبليغها: تم تبليغها مسبقاً (الحالة تأتي في عدة صيغ).</summary>
        public static bool IsEarlier(string status)
        {
            // Case-insensitive substring test, so any status containing EARLIER matches, not only
            // the SUCCESSFULLY_EARLIER form used in AcceptedSql; null is treated as empty and
            // gives false.
            return (status ?? "").IndexOf("EARLIER", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>صنف الحالة الرسمي من منصة الرفع: المجازة أولاً ثم المُبلّغ عنها.</summary>
        public static string HeaderCode(string status)
        {
            // Only a trimmed status starting with CLEARED, in any case, maps to CLEARED;
            // everything else, including null and empty, maps to REPORTED. Example: " cleared"
            // gives CLEARED, "EARLIER" gives REPORTED.
            return (status ?? "").Trim().StartsWith("CLEARED", StringComparison.OrdinalIgnoreCase)
                ? "CLEARED" : "REPORTED";
        }

        // اسم القفل التطبيقي: لا شغلان يبنيان معاً.
        const string LockName = "VatAuditIdx";

        /// <summary>
        /// OBJECT_ID yields NULL for a missing user table, which arrives as DBNull; any id means
        /// tblVatInfo exists.
        /// </summary>
        public static bool ArchiveExists(SqlConnection cn)
        {
            using (var c = new SqlCommand("SELECT OBJECT_ID(N'dbo.tblVatInfo', N'U')", cn))
            {
                object o = c.ExecuteScalar();
                return o != null && o != DBNull.Value;
            }
        }

        /// <summary>
        /// Same test as ArchiveExists, applied to the index table.
        /// </summary>
        public static bool IndexExists(SqlConnection cn)
        {
            using (var c = new SqlCommand("SELECT OBJECT_ID(N'dbo.tblVatAuditIdx', N'U')", cn))
            {
                object o = c.ExecuteScalar();
                return o != null && o != DBNull.Value;
            }
        }

        /// <summary>
        /// The CREATE block runs only when the table is missing. A table without ApiTest gets the
        /// column and is truncated, so every row is rebuilt with the new value. On a current table
        /// the batch changes nothing.
        /// </summary>
        public static void Ensure(SqlConnection cn)
        {
            using (var c = new SqlCommand(Ddl, cn) { CommandTimeout = 120 }) c.ExecuteNonQuery();
        }

        /// <summary>
        /// Result of Status and Step. Total counts archive rows, Indexed counts index rows, and
        /// Remaining counts archive rows with no index row. Added and Removed are this call's
        /// inserts and deletes. NoArchive marks a database without tblVatInfo; Done is then true
        /// and the counts stay zero.
        /// </summary>
        public sealed class StepResult
        {
            public int Total { get; set; }
            public int Indexed { get; set; }
            public int Added { get; set; }
            public int Removed { get; set; }
            public int Remaining { get; set; }
            public int ParseErrors { get; set; }
            public bool Done { get; set; }
            public bool NoArchive { get; set; }
            /// <summary>
            /// Latest IndexedAt in the index; null when the index is empty.
            /// </summary>
            public DateTime? LastIndexedAt { get; set; }
        }

        /// <summary>حالة القاعدة والفهرست دون أي كتابة.</summary>
        public static StepResult Status(string cs)
        {
            // Read-only path: Ensure is never called, so a missing index reports every archive row
            // as remaining, and Done is then true only for an empty archive.
            var r = new StepResult();
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!ArchiveExists(cn)) { r.NoArchive = true; r.Done = true; return r; }
                r.Total = Scalar(cn, "SELECT COUNT(*) FROM dbo.tblVatInfo");
                if (!IndexExists(cn)) { r.Remaining = r.Total; r.Done = r.Total == 0; return r; }
                FillCounts(cn, r);
            }
            return r;
        }

        static void FillCounts(SqlConnection cn, StepResult r)
        {
            // Two result sets in one round trip: index totals, then archive rows with no matching
            // VatInfoId. SUM over an empty table is NULL, hence the IsDBNull checks. Total is not
            // set here, so both callers fill it before calling.
            using (var c = new SqlCommand(
                "SELECT COUNT(*), SUM(CASE WHEN ParseOk = 0 THEN 1 ELSE 0 END), MAX(IndexedAt) "
                + "FROM dbo.tblVatAuditIdx;"
                + "SELECT COUNT(*) FROM dbo.tblVatInfo v WHERE NOT EXISTS "
                + "(SELECT 1 FROM dbo.tblVatAuditIdx x WHERE x.VatInfoId = v.Id)", cn)
            { CommandTimeout = 300 })
            using (var d = c.ExecuteReader())
            {
                if (d.Read())
                {
                    r.Indexed = d.IsDBNull(0) ? 0 : d.GetInt32(0);
                    r.ParseErrors = d.IsDBNull(1) ? 0 : d.GetInt32(1);
                    r.LastIndexedAt = d.IsDBNull(2) ? (DateTime?)null : d.GetDateTime(2);
                }
                // NextResult moves to the second SELECT; if it yields no row, Remaining keeps its
                // current value.
                if (d.NextResult() && d.Read()) r.Remaining = d.IsDBNull(0) ? 0 : d.GetInt32(0);
            }
            r.Done = r.Remaining == 0;
        }

        /// <summary>
        /// دفعة واحدة محددة بالزمن: تبني الفهرست إن غاب، وتزيله إن زال الأصل،
        /// وتفهرس دفعة من غير المفهرسين. نداء متكرر يكمل حتى Done.
        /// </summary>
        public static StepResult Step(string cs, int maxSeconds = 8, int batch = 300)
        {
            // Defaults are 8 seconds and 300 ids per batch. The stopwatch starts before the
            // connection opens, so connect, lock and cleanup time all count against maxSeconds.
            var r = new StepResult();
            var sw = Stopwatch.StartNew();
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!ArchiveExists(cn)) { r.NoArchive = true; r.Done = true; return r; }
                // The lock wait is maxSeconds + 30 seconds, e.g. 38 with the default. If another
                // session still holds it after that, this call writes nothing.
                if (!AppLock(cn, maxSeconds + 30))
                {
                    // مشتغل آخر يبني الآن: نبلّغ بالحالة فقط
                    r.Total = Scalar(cn, "SELECT COUNT(*) FROM dbo.tblVatInfo");
                    if (IndexExists(cn)) FillCounts(cn, r);
                    else { r.Remaining = r.Total; r.Done = r.Total == 0; }
                    return r;
                }
                try
                {
                    // Ensure runs only while the lock is held, so two builders cannot create or
                    // truncate the table at the same time.
                    Ensure(cn);
                    // Decides whether IndexIds reads v.ApiTest or a constant 0; without the column
                    // no row is treated as simulated.
                    bool hasTest = VatAuditStats.HasColumn(cn, "tblVatInfo", "ApiTest");

                    // إسقاط ظلال أُزيلت من الأرشيف
                    using (var c = new SqlCommand(
                        "DELETE x FROM dbo.tblVatAuditIdx x WHERE NOT EXISTS"
                        + " (SELECT 1 FROM dbo.tblVatInfo v WHERE v.Id = x.VatInfoId)", cn)
                    { CommandTimeout = 300 })
                        r.Removed = c.ExecuteNonQuery();

                    // The deadline is checked only between batches, so a batch that starts just
                    // before it can run past maxSeconds. Each inserted batch drops out of the NOT
                    // EXISTS on the next pass, which advances the loop without a cursor.
                    while (sw.Elapsed.TotalSeconds < maxSeconds)
                    {
                        var ids = new List<int>();
                        using (var c = new SqlCommand(
                            "SELECT TOP (@n) v.Id FROM dbo.tblVatInfo v WHERE NOT EXISTS"
                            + " (SELECT 1 FROM dbo.tblVatAuditIdx x WHERE x.VatInfoId = v.Id)"
                            + " ORDER BY v.Id", cn) { CommandTimeout = 300 })
                        {
                            c.Parameters.AddWithValue("@n", batch);
                            using (var d = c.ExecuteReader())
                                while (d.Read()) ids.Add(d.GetInt32(0));
                        }
                        // No unindexed ids are left, so the loop ends before the deadline and
                        // Remaining will be zero.
                        if (ids.Count == 0) break;
                        r.Added += IndexIds(cn, ids, hasTest);
                    }
                }
                finally { AppUnlock(cn); }
                // Counts are read after the lock is released, so they include any change made
                // since the loop stopped.
                r.Total = Scalar(cn, "SELECT COUNT(*) FROM dbo.tblVatInfo");
                FillCounts(cn, r);
            }
            return r;
        }

        // قفل تطبيقي في SQL Server على مستوى الجلسة
        static bool AppLock(SqlConnection cn, int timeoutSeconds)
        {
            // sp_getapplock returns 0 or 1 when the lock is granted and a negative code on
            // timeout, cancel, deadlock or error, hence the >= 0 test. With Session as owner, the
            // lock is tied to this connection rather than a transaction. CommandTimeout is 30
            // seconds longer than the lock wait, so the server answers before the client gives up.
            using (var c = new SqlCommand(
                "DECLARE @r int; EXEC @r = sp_getapplock @Resource = @n, @LockMode = 'Exclusive',"
                + " @LockOwner = 'Session', @LockTimeout = @t; SELECT @r;", cn)
            { CommandTimeout = timeoutSeconds + 30 })
            {
                c.Parameters.AddWithValue("@n", LockName);
                // @LockTimeout is in milliseconds, so seconds are multiplied by 1000.
                c.Parameters.AddWithValue("@t", timeoutSeconds * 1000);
                return Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture) >= 0;
            }
        }

        static void AppUnlock(SqlConnection cn)
        {
            // A SqlException from the release is swallowed, so it cannot replace an exception
            // already leaving Step's try block.
            try
            {
                using (var c = new SqlCommand(
                    "EXEC sp_releaseapplock @Resource = @n, @LockOwner = 'Session';", cn) { CommandTimeout = 30 })
                { c.Parameters.AddWithValue("@n", LockName); c.ExecuteNonQuery(); }
            }
            catch (SqlException) { }
        }

        /// <summary>
        /// Batch ids are ints, formatted with the invariant culture and inlined into an IN list, so
        /// batch size bounds the statement length. The XML column is converted to varchar(max) and
        /// parsed in memory. All rows are buffered in a DataTable and written by one SqlBulkCopy
        /// under a transaction, so a batch is stored whole or not at all. Returns the buffered row
        /// count.
        /// </summary>
        static int IndexIds(SqlConnection cn, List<int> ids, bool hasApiTest)
        {
            var t = NewTable();
            // Column 7 is ApiTest with NULL as 0, or a literal 0 when the archive has no such
            // column.
            string sql = "SELECT v.Id, v.InvId, v.InvTp, v.InvNum, v.InvSendStatus, v.InvSendDate, "
                         + "CONVERT(varchar(max), v.InvXmlSign) AS X, "
                         + (hasApiTest ? "ISNULL(v.ApiTest, 0)" : "0") + " "
                         + "FROM dbo.tblVatInfo v WHERE v.Id IN (" + string.Join(",",
                             ids.Select(i => i.ToString(CultureInfo.InvariantCulture))) + ")";
            using (var c = new SqlCommand(sql, cn) { CommandTimeout = 300 })
            using (var r = c.ExecuteReader())
            {
                while (r.Read())
                {
                    var row = t.NewRow();
                    // A NULL status becomes an empty string, which fails every acceptance test
                    // below.
                    string send = r.IsDBNull(4) ? "" : Convert.ToString(r.GetValue(4)).Trim();
                    row["VatInfoId"] = r.GetInt32(0);
                    row["InvId"] = r.IsDBNull(1) ? (object)DBNull.Value : Convert.ToInt32(r.GetValue(1));
                    row["InvTp"] = r.IsDBNull(2) ? (object)DBNull.Value : Convert.ToInt32(r.GetValue(2));
                    // The limits given to VatUbl.Cut match the column widths in Ddl: 60 here, 40
                    // for SendStatus, and so on.
                    row["InvNum"] = r.IsDBNull(3) ? (object)DBNull.Value : VatUbl.Cut(Convert.ToString(r.GetValue(3)).Trim(), 60);
                    row["SendStatus"] = VatUbl.Cut(send, 40);
                    row["SendDate"] = r.IsDBNull(5) ? (object)DBNull.Value : r.GetValue(5);
                    // Example: status "reported" with ApiTest 0 gives Accepted true; the same
                    // status with ApiTest 1 gives false. Any status containing EARLIER also
                    // counts.
                    int apiTest = r.IsDBNull(7) ? 0 : Convert.ToInt32(r.GetValue(7));
                    row["ApiTest"] = apiTest;
                    // مصدر النجاح = منصة الفوترة؛ المحاكاة لا تُعدّ نجاحاً
                    row["Accepted"] = apiTest == 0
                        && (send.Equals("CLEARED", StringComparison.OrdinalIgnoreCase)
                            || send.Equals("REPORTED", StringComparison.OrdinalIgnoreCase)
                            || IsEarlier(send));
                    // A NULL XML column is passed as null. Each parsed text field goes through Db,
                    // so null or empty values are stored as NULL.
                    var u = VatUbl.Parse(r.IsDBNull(6) ? null : r.GetString(6), true);
                    row["Uuid"] = Db(VatUbl.Cut(u.Uuid, 40));
                    row["XmlId"] = Db(VatUbl.Cut(u.Id, 80));
                    DateTime d;
                    // Only an exact yyyy-MM-dd value is kept. A value with a time part, or any
                    // other form, becomes NULL instead of failing the row.
                    row["IssueDate"] = DateTime.TryParseExact(
                        u.IssueDate ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out d) ? (object)d : DBNull.Value;
                    row["IssueTime"] = Db(VatUbl.Cut(u.IssueTime, 16));
                    row["TypeCode"] = Db(VatUbl.Cut(u.TypeCode, 4));
                    row["TypeName"] = Db(VatUbl.Cut(u.TypeName, 10));
                    row["Icv"] = u.Icv.HasValue ? (object)u.Icv.Value : DBNull.Value;
                    row["SellerTrn"] = Db(VatUbl.Cut(u.SellerTrn, 20));
                    row["BuyerTrn"] = Db(VatUbl.Cut(u.BuyerTrn, 20));
                    row["Currency"] = Db(VatUbl.Cut(u.Currency, 3));
                    // The three amounts are written only when the parse reports Ok; otherwise all
                    // are NULL while other parsed fields may still be filled.
                    row["NetAmount"] = u.Ok ? (object)u.Net : DBNull.Value;
                    row["VatAmount"] = u.Ok ? (object)u.Vat : DBNull.Value;
                    row["TotalAmount"] = u.Ok ? (object)u.Total : DBNull.Value;
                    row["BillingRef"] = Db(VatUbl.Cut(u.BillingRef, 80));
                    row["ParseOk"] = u.Ok;
                    row["ParseErr"] = Db(u.Error);
                    // Set from the application's local clock, so the column's GETDATE default is
                    // never used.
                    row["IndexedAt"] = DateTime.Now;
                    t.Rows.Add(row);
                }
            }
            // The connection has an open transaction, so SqlBulkCopy must be handed the same
            // transaction object.
            using (var tx = cn.BeginTransaction())
            {
                using (var bulk = new SqlBulkCopy(cn, SqlBulkCopyOptions.Default, tx)
                { DestinationTableName = "dbo.tblVatAuditIdx", BulkCopyTimeout = 300 })
                {
                    // Mapping by name lets the DataTable order differ from the table; every
                    // DataTable column must exist in the destination.
                    foreach (DataColumn col in t.Columns) bulk.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                    bulk.WriteToServer(t);
                }
                tx.Commit();
            }
            return t.Rows.Count;
        }

        /// <summary>
        /// Null and empty strings both become DBNull.
        /// </summary>
        static object Db(string s) { return string.IsNullOrEmpty(s) ? (object)DBNull.Value : s; }

        /// <summary>
        /// Names and CLR types mirror the Ddl columns. A new column needs an entry here, in Ddl,
        /// and a value set in IndexIds.
        /// </summary>
        static DataTable NewTable()
        {
            return new DataTable
            {
                Columns =
                {
                    { "VatInfoId", typeof(int) },
                    { "InvId", typeof(int) },
                    { "InvTp", typeof(int) },
                    { "InvNum", typeof(string) },
                    { "SendStatus", typeof(string) },
                    { "SendDate", typeof(DateTime) },
                    { "Accepted", typeof(bool) },
                    { "Uuid", typeof(string) },
                    { "XmlId", typeof(string) },
                    { "IssueDate", typeof(DateTime) },
                    { "IssueTime", typeof(string) },
                    { "TypeCode", typeof(string) },
                    { "TypeName", typeof(string) },
                    { "Icv", typeof(long) },
                    { "SellerTrn", typeof(string) },
                    { "BuyerTrn", typeof(string) },
                    { "Currency", typeof(string) },
                    { "NetAmount", typeof(decimal) },
                    { "VatAmount", typeof(decimal) },
                    { "TotalAmount", typeof(decimal) },
                    { "BillingRef", typeof(string) },
                    { "ParseOk", typeof(bool) },
                    { "ParseErr", typeof(string) },
                    { "IndexedAt", typeof(DateTime) },
                    { "ApiTest", typeof(int) },
                }
            };
        }

        /// <summary>يفرّغ الفهرست (الأرشيف لا يُمسّ). يعاد بناؤه من النداء التالي.</summary>
        public static void Reset(string cs)
        {
            // Does nothing when the index table is absent. TRUNCATE empties it, and the next Step
            // refills it from the archive.
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!IndexExists(cn)) return;
                using (var c = new SqlCommand("TRUNCATE TABLE dbo.tblVatAuditIdx", cn) { CommandTimeout = 300 })
                    c.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A query that yields no row or NULL returns 0.
        /// </summary>
        internal static int Scalar(SqlConnection cn, string sql)
        {
            using (var c = new SqlCommand(sql, cn) { CommandTimeout = 300 })
            {
                object o = c.ExecuteScalar();
                return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
            }
        }

        /// <summary>عدد مستندات الفهرست لكل رقم ضريبي للبائع.</summary>
        public static Dictionary<string, int> SellerTrnCounts(SqlConnection cn)
        {
            // Keys compare ordinally, so numbers differing in case or spacing are counted
            // separately. NULL and empty sellers are filtered in SQL. A missing index gives an
            // empty map.
            var map = new Dictionary<string, int>(StringComparer.Ordinal);
            if (!IndexExists(cn)) return map;
            using (var c = new SqlCommand(
                "SELECT SellerTrn, COUNT(*) FROM dbo.tblVatAuditIdx WHERE ISNULL(SellerTrn,'') <> '' GROUP BY SellerTrn",
                cn) { CommandTimeout = 300 })
            using (var r = c.ExecuteReader())
                while (r.Read()) map[r.GetString(0)] = r.GetInt32(1);
            return map;
        }

        /// <summary>الرقم الضريبي للبائع في أحدث فاتورة مجازة (مرجع للدلالة فقط).</summary>
        public static string LatestSellerTrn(SqlConnection cn)
        {
            // Parses the XML of the highest Id whose status is exactly CLEARED or REPORTED.
            // Returns an empty string when there is no archive, no such row, or no seller number.
            if (!ArchiveExists(cn)) return "";
            using (var c = new SqlCommand(
                "SELECT CONVERT(varchar(max), InvXmlSign) FROM dbo.tblVatInfo WHERE Id = "
                + "(SELECT MAX(Id) FROM dbo.tblVatInfo WHERE InvSendStatus IN ('CLEARED','REPORTED'))", cn)
            { CommandTimeout = 120 })
            {
                object o = c.ExecuteScalar();
                if (o == null || o == DBNull.Value) return "";
                return VatUbl.Parse(Convert.ToString(o), true).SellerTrn ?? "";
            }
        }
    }
}
