using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    // علامة «الكل عند الفروع» في تعديل العميل — تربط العميل بكل الفروع عند التحليل.
    // بتتخزن في عمود tblCustSupp.AllBranch (INT DEFAULT 0).
    // قاعدة مالهاش العمود → صفر ومفيش كتابة.
    public static class CustAllBranchStore
    {
        /// <summary>
        /// Caches are keyed by connection string. A found column is remembered for the process
        /// lifetime, and a missing one for 60 seconds.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> Present = new ConcurrentDictionary<string, bool>();
        private static readonly ConcurrentDictionary<string, DateTime> AbsentAt = new ConcurrentDictionary<string, DateTime>();
        private const string ColSql = "SELECT COL_LENGTH('dbo.tblCustSupp','AllBranch')";

        // قاعدة مالهاش العمود لا بنفحصها كل استعلام — النتيجة السالبة تتخزن 60 ثانية.
        public static bool HasColumn(string cs)
        {
            if (string.IsNullOrEmpty(cs)) return false;
            bool seen;
            if (Present.TryGetValue(cs, out seen)) return true;
            DateTime at;
            // Within 60 seconds of a miss, calls return false without querying the database.
            if (AbsentAt.TryGetValue(cs, out at) && (DateTime.UtcNow - at).TotalSeconds < 60) return false;
            try
            {
                using (var cn = new SqlConnection(cs))
                {
                    cn.Open();
                    using (var chk = new SqlCommand(ColSql, cn))
                    {
                        object o = chk.ExecuteScalar();
                        if (o != null && o != DBNull.Value) { Present[cs] = true; AbsentAt.TryRemove(cs, out at); return true; }
                    }
                }
            }
            catch { }
            AbsentAt[cs] = DateTime.UtcNow;
            return false;
        }

        // شرط إضافي: أي AID لعميل عليه علامة «الكل عند الفروع» يدخل التحليل.
        public static string AccountOr(string cs, string aidExpr)
        {
            // Returns "" or a fragment starting with " OR (". The caller must wrap it together
            // with its own condition in parentheses. Only AllBranch = 1 counts.
            if (!HasColumn(cs)) return "";
            return " OR (" + aidExpr + " IN (SELECT xab.AID FROM tblCustSupp xab WHERE xab.AllBranch = 1 AND ISNULL(xab.AID,0) > 0))";
        }

        // نفس الشرط على عمود العلامة مباشرة.
        public static string CardOr(string cs, string col)
        {
            if (!HasColumn(cs)) return "";
            return " OR (ISNULL(" + col + ",0) = 1)";
        }

        // قراءة/كتابة عمود tblCustSupp.AllBranch — كل واحد على اتصال SQL جديد.
        // الكتابة بتنشئ العمود لو مش موجود.
        public static bool Get(string cs, int mid)
        {
            // Reads go through the cache, so a column added by another process may read as false
            // for up to 60 seconds.
            if (mid <= 0 || !HasColumn(cs)) return false;
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                using (var cmd = new SqlCommand(
                    "EXEC sp_executesql N'SELECT ISNULL(AllBranch,0) FROM tblCustSupp WHERE MID = @m', N'@m INT', @m = @m", cn))
                {
                    cmd.Parameters.Add("@m", SqlDbType.Int).Value = mid;
                    object o = cmd.ExecuteScalar();
                    return o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
                }
            }
        }

        /// <summary>
        /// Checks the column directly, bypassing the cache. Clearing on a database without the
        /// column is a no-op.
        /// </summary>
        public static void Set(string cs, int mid, bool on)
        {
            if (mid <= 0) return;
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                bool present;
                using (var chk = new SqlCommand(ColSql, cn))
                    present = chk.ExecuteScalar() != DBNull.Value;
                if (!present)
                {
                    if (!on) return;                      // مسح قاعدة مالهاش العمود
                    DateTime at;
                    try
                    {
                        using (var alter = new SqlCommand("IF COL_LENGTH('dbo.tblCustSupp','AllBranch') IS NULL ALTER TABLE dbo.tblCustSupp ADD AllBranch INT NOT NULL CONSTRAINT DF_tblCustSupp_AllBranch DEFAULT(0)", cn))
                            alter.ExecuteNonQuery();
                        Present[cs] = true; AbsentAt.TryRemove(cs, out at);
                    }
                    // A failed ALTER leaves the column marked absent, and the UPDATE below throws.
                    catch (SqlException) { }
                }
                using (var cmd = new SqlCommand(
                    "EXEC sp_executesql N'UPDATE tblCustSupp SET AllBranch = @v WHERE MID = @m', N'@v INT, @m INT', @v = @v, @m = @m", cn))
                {
                    cmd.Parameters.Add("@v", SqlDbType.Int).Value = on ? 1 : 0;
                    cmd.Parameters.Add("@m", SqlDbType.Int).Value = mid;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // الاستعلام على اتصال منفصل في خيط الخلفية.
        public static Task<bool> GetAsync(string cs, int mid) { return Task.Run(() => Get(cs, mid)); }
        /// <summary>
        /// Task.Run moves the blocking ADO.NET calls onto a thread-pool thread.
        /// </summary>
        public static Task SetAsync(string cs, int mid, bool on) { return Task.Run(() => Set(cs, mid, on)); }
    }
}
