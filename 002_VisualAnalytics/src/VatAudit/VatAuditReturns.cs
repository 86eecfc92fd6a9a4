/*
 * Rebuilds VAT return periods from the invoice and entry tables and lays each stored snapshot over
 * them. Run opens one connection and picks the grain: the requested one, else the one SuggestGrain
 * finds, else quarter. It derives month or quarter windows from the invoice date span, adds a
 * custom period for each snapshot that matches no window, and fills the sums through Totals. It
 * then derives output, input and net VAT, rounds them, and drops periods with no figures. After
 * the connection closes it merges the snapshot comparisons and review marks, then builds the
 * self-checks. F and TEx are the window bounds every query uses; From and To are only their text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics.VatAudit
{
    // One VAT return period recomputed from the books: output VAT (sales plus reverse-charge
    // entries), input VAT (purchases plus entries) and the resulting net payable or refundable.
    public sealed class ReturnPeriod
    {
        // the stored snapshot matching this period, null when none exists
        public SnapInfo Snap { get; set; }

        // the snapshot comparison's delta, null when no snapshot
        public decimal? SnapDelta { get; set; }

        // period start and exclusive end
        internal DateTime F;
        /// <summary>
        /// Exclusive so the queries can test IDate &gt;= F AND IDate &lt; T; for a March window TEx
        /// is the first of April while To is the last of March.
        /// </summary>
        internal DateTime TEx;

        public string Grain { get; set; }       // "m" month, "q" quarter, "c" custom (snapshot-only)
        public int Year { get; set; }
        public int Index { get; set; }          // 1-12 month, 1-4 quarter, 0 custom
        public string Name { get; set; }        // localized, e.g. "Q2 2025"
        public string From { get; set; }        // inclusive yyyy-MM-dd
        public string To { get; set; }          // inclusive yyyy-MM-dd

        public int SalesCount { get; set; }
        public decimal SalesNet { get; set; }
        public decimal SalesVat { get; set; }
        public decimal EntryOutVat { get; set; }
        public decimal OutVat { get; set; }     // SalesVat + EntryOutVat

        public int BuyCount { get; set; }
        public decimal BuyNet { get; set; }
        public decimal BuyVat { get; set; }
        public decimal EntryInVat { get; set; }
        public decimal InVat { get; set; }      // BuyVat + EntryInVat

        public decimal NetVat { get; set; }     // OutVat - InVat, + = payable, - = refund
        /// <summary>
        /// Computed from the unrounded sums before they are rounded, and 0 when SalesNet is 0; 15
        /// VAT on 100 net gives 15.00.
        /// </summary>
        public decimal SalesRate { get; set; }  // implied, % of net
        public decimal BuyRate { get; set; }

        public int Changed { get; set; }        // rows in the snapshot comparison
        public int Open { get; set; }           // rows still open for review
        public decimal OpenDelta { get; set; }  // signed sum of exactly those rows
        /// <summary>
        /// Copied from the snapshot comparison; stays false for a period without a snapshot.
        /// </summary>
        public bool Correctable { get; set; }
    }

    /// <summary>
    /// Outcome of Run: the periods to show, counts of what was left out, and the self-check
    /// results.
    /// </summary>
    public sealed class ReturnsResult
    {
        public string Grain { get; set; }
        /// <summary>
        /// Set by SuggestGrain on every run, even when the caller's grain is used; empty when no
        /// tblTaxTime window qualifies.
        /// </summary>
        public string SuggestedGrain { get; set; }
        public List<ReturnPeriod> Periods { get; set; }    // ascending
        public int Empty { get; set; }                     // skipped within range, no data
        public int Older { get; set; }                     // dropped by MaxPeriods, oldest first
        public List<VatSelfCheck> Checks { get; set; }

        public ReturnsResult() { Periods = new List<ReturnPeriod>(); Checks = new List<VatSelfCheck>(); }
    }

    public static class VatAuditReturns
    {
        // ten years of months
        public const int MaxPeriods = 120;
        // VAT itself starts 1 Jan 2018
        public static readonly DateTime VatStart = new DateTime(2018, 1, 1);

        // ==================== formatting/shape helpers ====================

        private static string Ymd(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Two decimals with halves away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
        /// </summary>
        private static decimal R2(decimal v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }

        private static decimal Pct(decimal part, decimal whole)
        {
            // A zero whole yields 0 instead of dividing; 15 of 100 gives 15.00.
            return whole == 0m ? 0m : Math.Round(part * 100m / whole, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// These reader helpers map DBNull to 0, 0m or null, so a SUM or MIN over no rows reads as
        /// zero or as no date.
        /// </summary>
        private static int I(SqlDataReader r, int i) { return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture); }
        private static decimal M(SqlDataReader r, int i) { return r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture); }
        private static DateTime? Dn(SqlDataReader r, int i) { return r.IsDBNull(i) ? (DateTime?)null : Convert.ToDateTime(r.GetValue(i), CultureInfo.InvariantCulture); }

        private static bool TableExists(SqlConnection cn, string table)
        {
            // OBJECT_ID with type 'U' is NULL unless a user table of that name exists in dbo, so
            // callers skip missing tables instead of failing a query.
            using (SqlCommand c = new SqlCommand("SELECT OBJECT_ID(@t, 'U')", cn))
            {
                c.Parameters.AddWithValue("@t", "dbo." + table);
                object o = c.ExecuteScalar();
                return o != null && o != DBNull.Value;
            }
        }

        // ==================== period naming ====================

        // Arabic month and quarter names
        private static readonly string[] ArMonths = { "يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو",
                                                      "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر" };
        private static readonly string[] ArQuarters = { "الربع الأول", "الربع الثاني", "الربع الثالث", "الربع الرابع" };

        /// <summary>
        /// Grain "c", or an index outside 1-12 for months or 1-4 for quarters, gives an empty
        /// string; English month names come from the invariant culture, so month 2 gives
        /// "February".
        /// </summary>
        public static string PeriodName(string grain, int year, int index, bool ar)
        {
            string y = year.ToString(CultureInfo.InvariantCulture);
            if (grain == "m" && index >= 1 && index <= 12)
                return ar ? ArMonths[index - 1] + " " + y
                          : CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(index) + " " + y;
            if (grain == "q" && index >= 1 && index <= 4)
                return ar ? ArQuarters[index - 1] + " " + y
                          : "Q" + index.ToString(CultureInfo.InvariantCulture) + " " + y;
            return "";
        }

        // ==================== read the books ====================

        // Guesses the filing grain from tblTaxTime: a window of 28-31 days counts as a month,
        // 89-92 days as a quarter; windows before VatStart or of any other length are ignored.
        // Returns "" when nothing qualifies.
        public static string SuggestGrain(SqlConnection cn)
        {
            if (!TableExists(cn, "tblTaxTime")) return "";
            int mon = 0, qtr = 0;
            using (SqlCommand c = new SqlCommand("SELECT tDate1, tDate2 FROM dbo.tblTaxTime", cn))
            using (SqlDataReader r = c.ExecuteReader())
                while (r.Read())
                {
                    DateTime? a = Dn(r, 0), b = Dn(r, 1);
                    if (a == null || b == null || a.Value < VatStart || b.Value < a.Value) continue;
                    // Both ends are inclusive, so a window from the 1st to the 30th of a month
                    // counts 30 days.
                    double days = (b.Value.Date - a.Value.Date).TotalDays + 1;
                    if (days >= 28 && days <= 31) mon++;
                    else if (days >= 89 && days <= 92) qtr++;
                }
            if (mon == 0 && qtr == 0) return "";
            // Ties go to quarterly: 4 monthly and 4 quarterly windows give "q".
            return qtr >= mon ? "q" : "m";
        }

        public static ReturnsResult Run(string cs, string grain, DateTime today, bool ar, VatIncl incl = default(VatIncl))
        {
            ReturnsResult res = new ReturnsResult();
            // The time of day is dropped so that a window whose exclusive end is today counts as
            // finished, and invoices dated today fall outside the span.
            today = today.Date;
            using (SqlConnection cn = new SqlConnection(cs))
            {
                cn.Open();
                res.SuggestedGrain = SuggestGrain(cn);
                // Only "m" or "q" is taken from the caller; anything else, null included, falls
                // back to the suggested grain, and to quarterly when there is none.
                grain = (grain == "m" || grain == "q") ? grain
                      : (res.SuggestedGrain.Length > 0 ? res.SuggestedGrain : "q");
                res.Grain = grain;

                // ---- the books' own invoice-date span, bounded to the VAT era and before today ----
                DateTime? minD = null, maxD = null;
                // The span covers both tables: the earliest of the minimums and the latest of the
                // maximums, with deleted rows excluded and times stripped.
                foreach (string tn in new[] { "tblSaleInvoice", "tblBayInvoice" })
                {
                    if (!TableExists(cn, tn)) continue;
                    string sql = "SELECT MIN(IDate), MAX(IDate) FROM dbo." + tn
                               + " WHERE ISNULL(IsDelete,0) = 0 AND IDate >= @s AND IDate < @t";
                    using (SqlCommand c = new SqlCommand(sql, cn) { CommandTimeout = MaxPeriods })
                    {
                        c.Parameters.AddWithValue("@s", VatStart);
                        c.Parameters.AddWithValue("@t", today);
                        using (SqlDataReader r = c.ExecuteReader())
                            if (r.Read())
                            {
                                DateTime? mn = Dn(r, 0), mx = Dn(r, 1);
                                if (mn != null && (minD == null || mn.Value < minD.Value)) minD = mn.Value.Date;
                                if (mx != null && (maxD == null || mx.Value > maxD.Value)) maxD = mx.Value.Date;
                            }
                    }
                }

                // ---- month/quarter windows; a window not yet finished by today is skipped ----
                List<ReturnPeriod> list = new List<ReturnPeriod>();
                // With no qualifying invoice, minD stays null and no windows are built, so only
                // snapshot periods can appear.
                if (minD != null)
                {
                    int step = grain == "m" ? 1 : 3;
                    // Quarters start at the first month of their quarter: a first invoice in month
                    // 5 starts the walk at month 4, which gets index (4-1)/3+1 = 2.
                    DateTime cur = new DateTime(minD.Value.Year, grain == "m" ? minD.Value.Month
                                       : ((minD.Value.Month - 1) / 3) * 3 + 1, 1);
                    while (cur <= maxD.Value)
                    {
                        DateTime ex = cur.AddMonths(step);
                        // The walk stops at the first window whose exclusive end lies after today,
                        // so the current month or quarter is not listed until it is over.
                        if (ex > today) break;
                        int idx = grain == "m" ? cur.Month : (cur.Month - 1) / 3 + 1;
                        list.Add(new ReturnPeriod { Grain = grain, Year = cur.Year, Index = idx,
                            Name = PeriodName(grain, cur.Year, idx, ar),
                            From = Ymd(cur), To = Ymd(ex.AddDays(-1)), F = cur, TEx = ex });
                        cur = cur.AddMonths(step);
                    }
                }
                // Trimming happens before snapshots are attached, so custom periods added below do
                // not count against MaxPeriods; 130 windows give Older = 10 and keep the last 120.
                if (list.Count > MaxPeriods)
                {
                    res.Older = list.Count - MaxPeriods;
                    list = list.Skip(list.Count - MaxPeriods).ToList();   // keep the NEWEST ones
                }

                // ---- attach each snapshot to the period with the same bounds; a snapshot
                // matching no period gets its own custom "c" period ----
                foreach (SnapInfo s in VatAuditSnap.List(cn))
                {
                    // Matching uses the text bounds, so a snapshot attaches only to a window with
                    // exactly the same first and last day.
                    ReturnPeriod hit = list.FirstOrDefault(x => x.From == s.From && x.To == s.To);
                    if (hit == null)
                    {
                        hit = new ReturnPeriod { Grain = "c", Year = s.PFrom.Year, Index = 0,
                            Name = s.From + " .. " + s.To, From = s.From, To = s.To,
                            F = s.PFrom, TEx = s.PToEx };
                        // Appended at the end; date order is restored only when res.Periods is
                        // built.
                        list.Add(hit);
                    }
                    hit.Snap = s;
                }

                // Totals writes only to periods that have matching rows; the others keep their
                // zero defaults.
                Totals(cn, list, incl);

                foreach (ReturnPeriod p in list)
                {
                    // Derived figures come from the unrounded sums and are rounded afterwards, so
                    // they can differ from the rounded parts: 0.005 + 0.005 gives OutVat 0.01,
                    // while each part shows 0.01.
                    p.OutVat = p.SalesVat + p.EntryOutVat;
                    p.InVat = p.BuyVat + p.EntryInVat;
                    p.NetVat = p.OutVat - p.InVat;
                    p.SalesRate = Pct(p.SalesVat, p.SalesNet);
                    p.BuyRate = Pct(p.BuyVat, p.BuyNet);
                    p.SalesNet = R2(p.SalesNet); p.SalesVat = R2(p.SalesVat);
                    p.EntryOutVat = R2(p.EntryOutVat); p.OutVat = R2(p.OutVat);
                    p.BuyNet = R2(p.BuyNet); p.BuyVat = R2(p.BuyVat);
                    p.EntryInVat = R2(p.EntryInVat); p.InVat = R2(p.InVat); p.NetVat = R2(p.NetVat);
                }

                // ---- a period with no invoices, entries or snapshot is dropped; a snapshot is
                // kept even over an empty window ----
                List<ReturnPeriod> keep = list.Where(p => p.Snap != null || p.SalesNet != 0 || p.SalesVat != 0
                    || p.BuyNet != 0 || p.BuyVat != 0 || p.EntryOutVat != 0 || p.EntryInVat != 0).ToList();
                // The test above runs on rounded values, so a period whose sums all round to zero
                // is dropped even if SalesCount or BuyCount is not zero; custom periods always
                // carry a snapshot and are never dropped here.
                res.Empty = list.Count - keep.Count;
                // Ascending by start; when starts tie, the window that ends earlier comes first.
                res.Periods = keep.OrderBy(p => p.F).ThenBy(p => p.TEx).ToList();
            }

            // ---- periods carrying a snapshot get the comparison's figures, with the review
            // state annotated on its rows ----
            List<ReturnPeriod> withSnap = res.Periods.Where(p => p.Snap != null).ToList();
            List<SnapCompare> compares = null;
            // Comparisons and review marks load only when a kept period has a snapshot; otherwise
            // compares stays null and SelfChecks adds no snapshot checks.
            if (withSnap.Count > 0)
            {
                compares = VatAuditSnap.CompareAll(cs, null, ar);
                Dictionary<string, VatReviewMark> marks = VatAuditReview.Load(cs, "snp");
                foreach (SnapCompare c in compares)
                {
                    // Every comparison's rows are annotated, even one whose snapshot matches no
                    // kept period, and the whole annotated list is handed to SelfChecks.
                    VatAuditReview.Annotate(c.Rows, marks, ar);
                    ReturnPeriod hit = withSnap.FirstOrDefault(x => x.Snap.SnapId == c.Snap.SnapId);
                    if (hit == null) continue;
                    List<SnapChangeRow> opens = c.Rows.Where(x => x.RvOpen).ToList();
                    hit.SnapDelta = c.Delta;
                    hit.Changed = c.Rows.Count;
                    hit.Open = opens.Count;
                    // Sums the signed Delta of only the rows the review left open, so open rows of
                    // +10.00 and -4.00 give 6.00.
                    hit.OpenDelta = R2(opens.Sum(x => x.Delta));
                    hit.Correctable = c.Correctable;
                }
            }

            res.Checks = SelfChecks(cs, res, compares, ar, incl);
            return res;
        }

        // ==================== one grouped query per source ====================

        // Invoice headers are bounded by IDate, entry lines by Edate; each query returns one
        // row per period.
        private static void Totals(SqlConnection cn, List<ReturnPeriod> list, VatIncl incl)
        {
            // With no periods there is nothing to bind and the VALUES list would be empty, so it
            // returns early.
            if (list.Count == 0) return;

            // Builds a derived table with one row per period, holding the index, start and
            // exclusive end, and binds the bounds as DateTime parameters on the given command. It
            // must be called once per command because the parameters belong to that command. K is
            // the list index, so each result row maps back through list[K].
            Func<SqlCommand, string> vals = cmd =>
            {
                List<string> rows = new List<string>();
                for (int i = 0; i < list.Count; i++)
                {
                    rows.Add("(" + i.ToString(CultureInfo.InvariantCulture) + ", @f" + i.ToString(CultureInfo.InvariantCulture)
                        + ", @t" + i.ToString(CultureInfo.InvariantCulture) + ")");
                    cmd.Parameters.Add("@f" + i.ToString(CultureInfo.InvariantCulture), SqlDbType.DateTime).Value = list[i].F;
                    cmd.Parameters.Add("@t" + i.ToString(CultureInfo.InvariantCulture), SqlDbType.DateTime).Value = list[i].TEx;
                }
                return "(VALUES " + string.Join(", ", rows) + ") p(K, F, T)";
            };

            // One pass per invoice table, sales first; a missing table leaves that side's fields
            // at zero.
            foreach (bool sale in new[] { true, false })
            {
                string tbl = sale ? "tblSaleInvoice" : "tblBayInvoice";
                if (!TableExists(cn, tbl)) continue;
                // Pending rows are excluded only when the table has an IsPending column.
                bool isPending = VatAuditStats.HasColumn(cn, tbl, "IsPending");
                int itGross = sale ? 22 : 20, itCredit = sale ? 23 : 21;
                // gross invoices count positive, credit notes negative
                bool bz = incl.For(sale);
                // When the inclusive option is on for this side, VAT comes from VatInclSql.HeadVat
                // and the net is the discounted total minus that VAT, with HeadJoin's extra join
                // added; otherwise VAT is TaxTotal and the net is the discounted total.
                string aiVat = bz
                    ? VatInclSql.HeadVat("(ISNULL(h.Total,0) - ISNULL(h.Dis,0) - ISNULL(h.Dis2,0))", "ISNULL(h.TaxTotal,0)")
                    : "ISNULL(h.TaxTotal,0)";
                string aiNet = sale ? "(ISNULL(h.Total,0) - ISNULL(h.Dis,0) - ISNULL(h.Dis2,0))"
                                    : "(ISNULL(h.Total,0) - ISNULL(h.Dis,0) - ISNULL(h.Dis2,0))";
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = cn;
                    cmd.CommandTimeout = 300;
                    string vt = vals(cmd);
                    // The WHERE keeps only the two types, so ELSE -1 applies to credit notes: a
                    // gross invoice with net 100 and a credit note with net 30 sum to 70, while
                    // COUNT(*) counts both.
                    cmd.CommandText = "SELECT p.K, COUNT(*), "
                        + "SUM(CASE WHEN h.IType = " + itGross + " THEN 1 ELSE -1 END * " + (bz ? "(" + aiNet + " - " + aiVat + ")" : aiNet) + "), "
                        + "SUM(CASE WHEN h.IType = " + itGross + " THEN 1 ELSE -1 END * " + aiVat + ") "
                        + "FROM " + vt
                        + " INNER JOIN dbo." + tbl + " h ON h.IDate >= p.F AND h.IDate < p.T "
                        + (bz ? VatInclSql.HeadJoin("h", itGross + "," + itCredit, true) + " " : "")
                        + "WHERE h.IType IN (" + itGross + "," + itCredit + ") AND ISNULL(h.IsDelete,0) = 0"
                        + (isPending ? " AND ISNULL(h.IsPending,0) = 0" : "")
                        + " GROUP BY p.K";
                    using (SqlDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            // Column 0 is K from the VALUES table, so the row goes straight to its
                            // period.
                            ReturnPeriod p = list[I(r, 0)];
                            if (sale) { p.SalesCount = I(r, 1); p.SalesNet = M(r, 2); p.SalesVat = M(r, 3); }
                            else { p.BuyCount = I(r, 1); p.BuyNet = M(r, 2); p.BuyVat = M(r, 3); }
                        }
                }
            }

            // ---- reverse-charge entries: lines of type 1/7/8 on a class whose Opt2 is 25-28;
            // 26/28 feed output VAT, 25/27 input VAT; deleted heads are excluded ----
            if (TableExists(cn, "tblEntryDetails") && TableExists(cn, "tblEntry") && TableExists(cn, "tblMatClass"))
            {
                // Whether tblTakePayment exists decides which line and head sources VatVoucherSql
                // supplies.
                bool hasTakePay = TableExists(cn, "tblTakePayment");
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = cn;
                    cmd.CommandTimeout = 300;
                    string vt = vals(cmd);
                    // For output classes, lines with EDtype 2 add and all others subtract; for
                    // input classes, EDtype 1 adds and the others subtract. The amount comes from
                    // VatInclSql.EntryVat with the class's AddPCent, and heads are joined on both
                    // EID and VSrc.
                    cmd.CommandText = "SELECT p.K, "
                        + "SUM(CASE WHEN c.Opt2 IN (26,28) THEN (CASE WHEN d.EDtype = 2 THEN 1 ELSE -1 END) * "
                        + VatInclSql.EntryVat(VatVoucherSql.LineAmount, "ISNULL(c.AddPCent,0)", "d", incl.Ent) + " ELSE 0 END), "
                        + "SUM(CASE WHEN c.Opt2 IN (25,27) THEN (CASE WHEN d.EDtype = 1 THEN 1 ELSE -1 END) * "
                        + VatInclSql.EntryVat(VatVoucherSql.LineAmount, "ISNULL(c.AddPCent,0)", "d", incl.Ent) + " ELSE 0 END) "
                        + "FROM " + vt + " INNER JOIN " + VatVoucherSql.LinesFor(hasTakePay) + " d ON d.Edate >= p.F AND d.Edate < p.T "
                        + "INNER JOIN " + VatVoucherSql.HeadsFor(hasTakePay) + " e ON e.EID = d.EID AND e.VSrc = d.VSrc "
                        + "INNER JOIN dbo.tblMatClass c ON c.CLAID = d.TaxID "
                        + "WHERE d.Etype IN (1,7,8) AND ISNULL(d.TaxID,0) > 0"
                        + " AND ISNULL(e.IsDelete,0) = 0"
                        + " GROUP BY p.K";
                    using (SqlDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            ReturnPeriod p = list[I(r, 0)];
                            // Both totals are written together, and a period with no qualifying
                            // line keeps zero for both.
                            p.EntryOutVat = M(r, 1); p.EntryInVat = M(r, 2);
                        }
                }
            }
        }

        // ==================== self-checks ====================

        private static List<VatSelfCheck> SelfChecks(string cs, ReturnsResult res,
            IList<SnapCompare> compares, bool ar, VatIncl incl)
        {
            // Periods are ascending, so Reverse then Take(2) gives the newest two regular windows,
            // and fewer exist when fewer are listed. Each check is keyed by "retNow" plus From
            // without dashes and passes VatSelfChecks.Make the branch net for the same F..TEx
            // bounds, this period's NetVat and 0.02.
            List<VatSelfCheck> checks = new List<VatSelfCheck>();

            // the newest two regular periods: net VAT here must equal the branch breakdown's total
            foreach (ReturnPeriod p in res.Periods.Where(x => x.Grain != "c").Reverse().Take(2))
                checks.Add(VatSelfChecks.Make("retNow" + p.From.Replace("-", ""),
                    (ar ? "صافي ضريبة " : "Net VAT of ") + p.Name + (ar ? " = الضريبة حسب الفرع للفترة نفسها" : " = VAT by branch for the same period"),
                    VatAuditBooks.BranchTax(cs, p.F, p.TEx, ar, incl).Total.NetVat, p.NetVat, 0.02m, null));

            // Snapshot checks are added only when comparisons were loaded.
            if (compares != null && compares.Count > 0)
                checks.AddRange(VatAuditSnap.SelfChecks(cs, compares, ar));

            return checks;
        }
    }
}
