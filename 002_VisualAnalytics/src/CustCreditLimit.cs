using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics
{
    /// <summary>
    /// CustCreditLimit — credit limit for customer accounts.
    /// Sums, over the given accounts, each account's highest positive MaxBalance in tblCustSupp
    /// (a zero/blank row must not hide a real limit).
    /// </summary>
    public static class CustCreditLimit
    {
        public static double? ForAccounts(string connStr, IEnumerable<int> aids)
        {
            // Ids ≤0 and duplicates are dropped. With none left, no query is run, since "IN ()" is
            // not valid SQL.
            var ids = (aids ?? Enumerable.Empty<int>()).Where(a => a > 0).Distinct().ToList();
            if (ids.Count == 0 || string.IsNullOrWhiteSpace(connStr)) return null;
            try
            {
                using (var cn = new SqlConnection(connStr))
                {
                    cn.Open();
                    // sum only positive limits — a per-AID zero/blank snapshot must not drag the total
                    using (var cm = new SqlCommand(
                        "SELECT SUM(x.L) FROM (SELECT AID, MAX(CONVERT(float, ISNULL(MaxBalance,0))) AS L FROM tblCustSupp WHERE AID IN ("
                        + string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture)))
                        + ") GROUP BY AID) x WHERE x.L > 0", cn))
                    {
                        var s = cm.ExecuteScalar();
                        if (s == null || s == DBNull.Value) return null;
                        var lim = Convert.ToDouble(s, CultureInfo.InvariantCulture);
                        return lim > 0 ? lim : (double?)null;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>Culture-invariant "1234567.89"; empty when no usable limit.</summary>
        public static string Text(string connStr, IEnumerable<int> aids)
        {
            var l = ForAccounts(connStr, aids);
            return l.HasValue ? l.Value.ToString(CultureInfo.InvariantCulture) : "";
        }

        public static string Text(string connStr, int aid)
        {
            return Text(connStr, new[] { aid });
        }
    }
}
