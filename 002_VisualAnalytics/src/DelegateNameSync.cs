/*
 * Copies a delegate's current name from tblEmpProf into the name copies kept on invoices, orders
 * and customers. SyncAsync reads the new Arabic and English names once, then runs three UPDATEs in
 * order on one open connection through ExecAsync. None of them runs inside a transaction, so
 * earlier updates stay in place when a later one fails. A SqlException from any statement is
 * logged in Result.Error and counted as zero rows, and the remaining statements still run.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    // لمّا يتعدل اسم مندوب، بنحدّث الأسماء المخزّنة معاه في:
    //   - tblInfoInvoice.DName للفواتير اللي مندوبها (DelegateID) هو X
    //   - tblOrders.DName WHERE DelegateID = X
    //   - tblCustSupp.Delegate للعملاء المربوطين بالمندوب (أو بالاسم القديم)
    // لو الجدول/العمود مش موجود في القاعدة دي بنسجل الخطأ ونكمل في البقية.
    public static class DelegateNameSync
    {
        /// <summary>
        /// Holds the row count ExecuteNonQuery reports for each table. Name is the Arabic name
        /// used, or the English one when the Arabic is empty, and Error joins messages with " | ".
        /// </summary>
        public sealed class Result
        {
            public int Invoices { get; set; }
            public int Orders   { get; set; }
            public int Customers{ get; set; }
            public string Name  { get; set; }
            public string Error { get; set; }
            public int Total { get { return Invoices + Orders + Customers; } }
        }

        public static async Task<Result> SyncAsync(string connStr, int delegateId, string oldA = null, string oldE = null)
        {
            var res = new Result();
            // A non-positive id or a blank connection string returns an empty Result without
            // opening a connection.
            if (delegateId <= 0 || string.IsNullOrWhiteSpace(connStr)) return res;

            using (var cn = new SqlConnection(connStr))
            {
                await cn.OpenAsync().ConfigureAwait(false);

                string na = "", ne = "";
                // Delegates are tblEmpProf rows with Tp = 12, keyed by NatID; if none is found,
                // both names stay empty.
                using (var cmd = new SqlCommand(
                    "SELECT TOP 1 ISNULL(ANa,''), ISNULL(ENa,'') FROM tblEmpProf WHERE Tp = 12 AND NatID = @id", cn))
                {
                    cmd.Parameters.Add("@id", SqlDbType.Int).Value = delegateId;
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        if (await r.ReadAsync().ConfigureAwait(false))
                        { na = Convert.ToString(r[0]).Trim(); ne = Convert.ToString(r[1]).Trim(); }
                }
                if (na == "") na = ne;
                if (ne == "") ne = na;
                res.Name = na;
                // With both names empty there is nothing to write, so the method returns with Name
                // empty and all counts 0.
                if (na == "") return res;

                string oa = (oldA ?? "").Trim(), oe = (oldE ?? "").Trim();
                // لو الاسم الحالي هو الإنجليزي القديم ياخد الإنجليزي الجديد، وإلا العربي.
                string fmtInv = "UPDATE f SET DName = " +
                    "CASE WHEN @oe <> '' AND @oe <> @oa AND {0} = @oe THEN @ne ELSE @na END " +
                    "FROM tblInfoInvoice f WHERE ISNULL(f.DName,'') <> '' AND f.DName <> @na AND f.DName <> @ne " +
                    "AND (EXISTS (SELECT 1 FROM tblSaleInvoice s WHERE s.IID = f.IID AND s.IType = f.IType AND s.DelegateID = @id) " +
                    "  OR EXISTS (SELECT 1 FROM tblBayInvoice b WHERE b.IID = f.IID AND b.IType = f.IType AND b.DelegateID = @id))";
                // Invoices are matched through tblSaleInvoice or tblBayInvoice on IID and IType.
                // Any non-empty DName that isn't already one of the new names is replaced,
                // whatever old name it held.
                res.Invoices = await ExecAsync(cn, res, string.Format(fmtInv, "f.DName"), delegateId, na, ne, oa, oe).ConfigureAwait(false);

                string fmtOrd =
                    "UPDATE tblOrders SET DName = CASE WHEN @oe <> '' AND @oe <> @oa AND {0} = @oe THEN @ne ELSE @na END " +
                    "WHERE DelegateID = @id AND ISNULL(DName,'') <> '' AND DName <> @na AND DName <> @ne";
                res.Orders = await ExecAsync(cn, res, string.Format(fmtOrd, "DName"), delegateId, na, ne, oa, oe).ConfigureAwait(false);

                // The second branch reaches customers with no MyDelegateID whose Delegate text
                // equals an old name, only when an old Arabic name was given and changed. It skips
                // names that another Tp 12 employee also holds, so that delegate's customers keep
                // theirs.
                string fmtCust =
                    "UPDATE tblCustSupp SET Delegate = CASE WHEN @oe <> '' AND @oe <> @oa AND {0} = @oe THEN @ne ELSE @na END " +
                    "WHERE (MyDelegateID = @id AND ISNULL(Delegate,'') <> @na AND ISNULL(Delegate,'') <> @ne) " +
                    "   OR (ISNULL(MyDelegateID,0) = 0 AND @oa <> '' AND @oa <> @na AND Delegate IN (@oa, NULLIF(@oe,'')) " +
                    "       AND NOT EXISTS (SELECT 1 FROM tblEmpProf e WHERE e.Tp = 12 AND e.NatID <> @id " +
                    "AND (e.ANa = tblCustSupp.Delegate OR e.ENa = tblCustSupp.Delegate)))";
                // Delegate can be NULL in the first branch, so the CASE compares
                // ISNULL(Delegate,'') rather than the bare column.
                res.Customers = await ExecAsync(cn, res, string.Format(fmtCust, "ISNULL(Delegate,'')"), delegateId, na, ne, oa, oe).ConfigureAwait(false);
            }
            return res;
        }

        private static async Task<int> ExecAsync(SqlConnection cn, Result res, string sql,
            int id, string na, string ne, string oa, string oe)
        {
            try
            {
                using (var cmd = new SqlCommand(sql, cn))
                {
                    // Allows up to 300 seconds per statement instead of the SqlCommand default.
                    cmd.CommandTimeout = 300;
                    cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
                    cmd.Parameters.Add("@na", SqlDbType.NVarChar, 200).Value = na;
                    cmd.Parameters.Add("@ne", SqlDbType.NVarChar, 200).Value = ne;
                    cmd.Parameters.Add("@oa", SqlDbType.NVarChar, 200).Value = oa;
                    cmd.Parameters.Add("@oe", SqlDbType.NVarChar, 200).Value = oe;
                    return await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            catch (SqlException ex)
            {
                // جدول/عمود غير موجود في القاعدة دي (تختلف من DB لـ DB) — مش
                // خطأ قاتل، بس نسجله في Error.
                res.Error = string.IsNullOrEmpty(res.Error) ? ex.Message : res.Error + " | " + ex.Message;
                // Only SqlException is caught; any other exception escapes and stops the remaining
                // updates.
                return 0;
            }
        }
    }
}
