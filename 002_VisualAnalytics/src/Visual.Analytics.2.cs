/*
 * Builds a one-day sales and accounting summary from a SQL Server database into a
 * DaySummaryMetrics object for a dashboard. GetAsync opens a single connection, then runs section
 * helpers one after another, chosen by `part` (0 runs every section, 1 to 7 runs one). Each helper
 * writes its own fields on the shared metrics object. Most helpers build commands through Cmd,
 * which binds @from, @to and @brn; @brn = 0 means all branches. Values are read back through D, N
 * and S, which turn NULL into 0 or an empty string. Many helpers catch their own exceptions and
 * leave defaults, but PeriodAsync, TrendAsync, BranchesAsync and the sales reads in MonthAsync do
 * not, so their failures reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Visual.Analytics {

    /// <summary>
    /// Stateless: every method takes the connection and the metrics object it needs, so calls for
    /// different days or branches share nothing.
    /// </summary>
    public static class DaySummaryEngine {
        private const string ChequeBaseSql = "SELECT ic.ICID, ic.DueDate, " +
            "CASE WHEN ISNULL(ic.Tp,0) = 10 OR ISNULL(ic.ChkTp,0) = 12 OR ISNULL(ic.IType,0) = 10 THEN 1 ELSE 0 END AS Pay, " +
            "CASE WHEN ISNULL(ic.Ltotal,0) <> 0 AND ISNULL(ic.Total,0) <> 0 THEN ic.Ltotal * (ic.Total - ISNULL(ic.Total2,0)) / ic.Total " +
            "ELSE ISNULL(ic.Total,0) - ISNULL(ic.Total2,0) END AS Amt " +
            "FROM tblInvoiceChecks ic WHERE ISNULL(ic.IsDelete,0) = 0 AND ISNULL(ic.IsCheck2,0) = 0 AND ISNULL(ic.DState,0) < 3 " +
            "AND ISNULL(ic.Total,0) - ISNULL(ic.Total2,0) > 0.005 AND ic.DueDate IS NOT NULL AND ic.DueDate < @w " +
            "AND (@brn = 0 OR ic.BranchID = @brn OR ISNULL(ic.BranchID,0) = 0)";
        private const string BackdatedCte = "WITH lg AS (SELECT l.iType, l.Iid, MAX(l.Id) AS LastId, MAX(CASE WHEN l.tType = 1 THEN 1 ELSE 0 END) AS Added " +
            "FROM tblTransactionCommand l WHERE l.IDate >= @from AND l.IDate <= @to AND l.tType IN (1, 2) AND ISNULL(l.Iid,0) > 0 " +
            "AND l.iType IN (1, 7, 8, 20, 21, 22, 23, 31, 36, 37, 42, 43) AND (@brn = 0 OR l.BranchID = @brn) " +
            "GROUP BY l.iType, l.Iid), bd AS (SELECT g.iType, g.LastId, g.Added, d.DDate FROM lg g CROSS APPLY " +
            "(SELECT TOP 1 x.DDate FROM (SELECT s.IDate AS DDate FROM tblSaleInvoice s WHERE g.iType IN (22, 23, 43) AND s.IID = g.Iid AND s.IType = g.iType " +
            "UNION ALL SELECT b.IDate FROM tblBayInvoice b WHERE g.iType IN (20, 21, 42) AND b.IID = g.Iid AND b.IType = g.iType " +
            "UNION ALL SELECT e.Edate FROM tblEntry e WHERE g.iType = 1 AND e.EID = g.Iid " +
            "UNION ALL SELECT p.PDate FROM tblTakePayment p WHERE g.iType IN (7, 8) AND p.PID = g.Iid " +
            "UNION ALL SELECT o.Odate1 FROM tblOrders o WHERE g.iType IN (36, 37) AND o.OID = g.Iid " +
            "UNION ALL SELECT t.Rdate FROM tblMatTransfer t WHERE g.iType = 31 AND t.RID = g.Iid) x) d WHERE d.DDate < @from) ";

        /// <summary>
        /// `part` picks the sections to fill, and fields of sections not run stay at their
        /// defaults. `logTypes` overrides the built-in type names. `notDefined` labels rows with no
        /// branch, customer or user name. A negative `zatcaEnv` skips the e-invoice check; 1 uses
        /// the simulation tables, and any other non-negative value uses the production ones.
        /// </summary>
        public static async Task<DaySummaryMetrics> GetAsync(string connectionString, DateTime day, int branch, bool ar,
            bool showProfit, int part = 0, IDictionary<int, string> logTypes = null, string notDefined = null,
            int zatcaEnv = -1) {
            // Drops the time part so lo/hi below span exactly the calendar day, whatever time the
            // caller passed.
            day = day.Date;
            // The fallback label follows the language flag when the caller gives none.
            if (string.IsNullOrEmpty(notDefined)) notDefined = ar ? "بدون تحديد" : "Not defined";
            var m = new DaySummaryMetrics { Day = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ShowProfit = showProfit };
            // lo is midnight and hi is 23:59:59 of the same day; every range query compares with
            // >= @from and <= @to, so both ends are inclusive.
            DateTime lo = day, hi = day.AddDays(1).AddSeconds(-1);
            // Each flag is true for its own section number or for 0; a value outside 0 to 7 leaves
            // all flags false, and only the profit masking runs.
            bool p1 = part == 0 || part == 1, p2 = part == 0 || part == 2, p3 = part == 0 || part == 3;
            bool p4 = part == 0 || part == 4, p5 = part == 0 || part == 5, p6 = part == 0 || part == 6;
            bool p7 = part == 0 || part == 7;
            // Every helper is awaited before the next starts, and each disposes its reader, so
            // commands on this one connection never overlap.
            using (var conn = new SqlConnection(connectionString)) {
                await conn.OpenAsync().ConfigureAwait(false);
                if (p1) {
                    m.Cur = await PeriodAsync(conn, lo, hi, branch).ConfigureAwait(false);
                    // Same-length windows one day and seven days back give the day-over-day and
                    // week-over-week comparisons.
                    m.Prev = await PeriodAsync(conn, lo.AddDays(-1), hi.AddDays(-1), branch).ConfigureAwait(false);
                    m.Wk = await PeriodAsync(conn, lo.AddDays(-7), hi.AddDays(-7), branch).ConfigureAwait(false);
                    // The window runs from 7 days back at midnight to yesterday 23:59:59, which is
                    // seven whole days. Scaling by 1/7 turns it into a daily average: 700 in sales
                    // over the week gives 100.
                    m.Avg7 = Scale(await PeriodAsync(conn, lo.AddDays(-7), hi.AddDays(-1), branch).ConfigureAwait(false), 1.0 / 7.0);
                    // Daily sales goal; 0 when no budget is set or the lookup fails.
                    m.Target = await TargetAsync(conn, branch).ConfigureAwait(false);
                    await UnpostedAsync(conn, m, lo, hi, branch).ConfigureAwait(false);
                }
                if (p2) {
                    // Trend, hourly strip and branch ranking each take their own window, built
                    // from `day` rather than from lo/hi.
                    m.Trend = await TrendAsync(conn, day, branch).ConfigureAwait(false);
                    var hcs = await HoursAsync(conn, day, branch).ConfigureAwait(false);
                    m.HourCur = hcs.Item1; m.HourPrev = hcs.Item2;
                    m.Branches = await BranchesAsync(conn, lo, hi, branch, ar, notDefined).ConfigureAwait(false);
                }
                if (p3) {
                    // Top items, customers and users share the day window, and each fails to an
                    // empty array on its own.
                    m.TopItems = await TopItemsAsync(conn, lo, hi, branch, ar).ConfigureAwait(false);
                    m.TopCustomers = await TopCustomersAsync(conn, lo, hi, branch, ar, notDefined).ConfigureAwait(false);
                    m.Users = await UsersAsync(conn, lo, hi, branch, ar, notDefined).ConfigureAwait(false);
                }
                if (p4) {
                    // Cash and bank include postings on the root account itself (withRoot true);
                    // receivables and payables count only its descendants.
                    m.CashBal = await SubtreeNetAsync(conn, "acc181", hi, branch, true).ConfigureAwait(false);
                    m.BankBal = await SubtreeNetAsync(conn, "acc182", hi, branch, true).ConfigureAwait(false);
                    // Receivables show only a debit balance; a net credit result becomes 0.
                    m.Receivables = Math.Max(0, await SubtreeNetAsync(conn, "acc161", hi, branch, false).ConfigureAwait(false));
                    // Payables are credit balances, so the net is negated and floored: a net of
                    // -5000 shows 5000, while +200 shows 0.
                    m.Payables = Math.Max(0, -(await SubtreeNetAsync(conn, "acc261", hi, branch, false).ConfigureAwait(false)));
                    await ActivityAsync(conn, m, lo, hi, branch, ar, logTypes).ConfigureAwait(false);
                    await OrdersAsync(conn, m, lo, hi, branch).ConfigureAwait(false);
                }
                // Stock check ignores the date: it reads all movements on record, filtered only by
                // branch.
                if (p5) await NegativeAsync(conn, m, branch, ar).ConfigureAwait(false);
                if (p6) {
                    await MonthAsync(conn, m, day, branch).ConfigureAwait(false);
                    await ExpensesAsync(conn, m, day, branch, ar).ConfigureAwait(false);
                }
                if (p7) {
                    await ChequesAsync(conn, m, day, branch, ar).ConfigureAwait(false);
                    // The e-invoice check runs only when an environment is given.
                    if (zatcaEnv >= 0) await ZatcaAsync(conn, m, lo, hi, branch, zatcaEnv == 1).ConfigureAwait(false);
                    await BackdatedAsync(conn, m, lo, hi, branch, ar, logTypes).ConfigureAwait(false);
                }
            }
            // Masking runs after all queries, so profit and loss figures never leave this method
            // when showProfit is false. The null checks cover sections that `part` skipped.
            if (!showProfit) {
                foreach (var d in new[] { m.Cur, m.Prev, m.Wk, m.Avg7 }) if (d != null) { d.Profit = 0; d.LossValue = 0; d.LossCount = 0; }
                if (m.Trend != null) foreach (var t in m.Trend) t.Profit = 0;
                if (m.Branches != null) foreach (var b in m.Branches) b.Profit = 0;
                m.MonthProfit = 0; m.PrevMonthProfit = 0;
            }
            return m;
        }

        // action type -> display name
        public static Dictionary<int, string> LogTypeNames(bool ar) {
            var d = new Dictionary<int, string>();
            // Picks the Arabic or English text once per entry based on `ar`.
            Action<int, string, string> add = (id, a, e) => { if (!d.ContainsKey(id)) d[id] = ar ? a : e; };
            add(0, "بدون تحديد", "Not selected");
            add(36, "طلبية شراء", "Purchase order"); add(37, "طلبية بيع", "Sales order");
            add(1, "سند قيد", "Entry voucher"); add(2, "سندات صرف العملات", "Exchange vouchers");
            add(6, "يومية الصندوق", "Cash");
            add(7, "سند قبض", "Receivable"); add(8, "سند دفع", "Payable");
            add(20, "مشتريات", "Purchases"); add(21, "مرتجع مشتريات", "Purchases return");
            add(22, "مبيعات", "Sales"); add(23, "مرتجع مبيعات", "Sales return");
            add(9, "ايصال قبض", "Cheque receipt collection"); add(10, "ايصال صرف", "Cheque payment collection");
            add(33, "مناقلة مواد", "Transfer items"); add(32, "مناقلة مواد", "Transfer items"); add(31, "مناقلة مواد", "Transfer items");
            add(34, "ادخال صيانة", "Maintenance in"); add(35, "اخراج صيانة", "Maintenance out");
            add(38, "فواتير الانتاج", "Production invoices"); add(39, "عملية انتاج", "Production operation");
            add(25, "فاتورة عكسية", "Adverse bill"); add(26, "فاتورة دهانات", "Painting bill");
            add(11, "شيكات قبض", "Receipt cheques"); add(12, "شيكات دفع", "Payment cheques");
            add(13, "صرف عملة", "Exchange"); add(42, "أمر استلام", "Receive issue"); add(43, "أمر تسليم", "Deliver issue");
            add(500, "سجل المستخدم", "User log"); add(501, "خروج", "Logout");
            add(100, "الحسابات", "Accounts"); add(200, "المواد", "Items");
            add(301, "خصائص الفواتير", "Invoice properties"); add(302, "خصائص المناقلات", "Transfer properties");
            add(303, "خصائص الطلبيات", "Order properties"); add(304, "خصائص السندات", "Voucher properties");
            add(400, "دليل المستخدمين", "Users list");
            return d;
        }

        // sales, purchases and vouchers of one period
        private static async Task<DsDay> PeriodAsync(SqlConnection conn, DateTime lo, DateTime hi, int branch) {
            // Runs three single-row aggregate queries: sales, purchases, then vouchers. SUM over
            // no rows returns NULL, which D and N turn into 0, so a day with no documents yields
            // an all-zero DsDay.
            var d = new DsDay();
            // Column order is what the D/N calls read by index: sales, returns, net profit, the
            // two counts, discount, net tax, loss-making sales (count and value), gross with tax,
            // three payment splits and cash refunded on returns.
            using (var cmd = Cmd(conn,
                "SELECT SUM(CASE WHEN IType = 22 THEN (Total-Dis)*Rate ELSE 0 END), " +
                "SUM(CASE WHEN IType = 23 THEN (Total-Dis)*Rate ELSE 0 END), " +
                "SUM(CASE WHEN IType = 22 THEN Profit WHEN IType = 23 THEN -Profit ELSE 0 END), " +
                "SUM(CASE WHEN IType = 22 THEN 1 ELSE 0 END), SUM(CASE WHEN IType = 23 THEN 1 ELSE 0 END), " +
                "SUM(CASE WHEN IType = 22 THEN Dis*Rate ELSE 0 END), " +
                "SUM(CASE WHEN IType = 22 THEN TaxTotal*Rate WHEN IType = 23 THEN -(TaxTotal*Rate) ELSE 0 END), " +
                "SUM(CASE WHEN IType = 22 AND Profit < 0 THEN 1 ELSE 0 END), " +
                "SUM(CASE WHEN IType = 22 AND Profit < 0 THEN Profit ELSE 0 END), " +
                "SUM(CASE WHEN IType = 22 THEN (Total+TaxTotal-Dis)*Rate ELSE 0 END), " +
                "SUM(CASE WHEN IType = 22 THEN ISNULL(LCash,0) ELSE 0 END), " +
                "SUM(CASE WHEN IType = 22 THEN ISNULL(Lvisa,0) ELSE 0 END), " +
                "SUM(CASE WHEN IType = 22 THEN ISNULL(Lbank,0) ELSE 0 END), " +
                "SUM(CASE WHEN IType = 23 THEN ISNULL(LCash,0) ELSE 0 END) " +
                "FROM tblSaleInvoice WHERE IsDelete = 0 AND IType IN (22, 23) AND (@brn = 0 OR BranchID = @brn) " +
                "AND IDate >= @from AND IDate <= @to", lo, hi, branch)) {
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                    if (await r.ReadAsync().ConfigureAwait(false)) {
                        d.Sales = D(r, 0); d.RetSale = D(r, 1); d.Profit = D(r, 2);
                        d.SaleCount = N(r, 3); d.RetCount = N(r, 4); d.Discount = D(r, 5);
                        // The summed value of loss-making invoices is negative, so it is negated
                        // to a positive loss: a sum of -300 is stored as 300.
                        d.Tax = D(r, 6); d.LossCount = N(r, 7); d.LossValue = -D(r, 8);
                        d.Gross = D(r, 9); d.PayCash = D(r, 10); d.PayVisa = D(r, 11);
                        d.PayBank = D(r, 12); d.RetCash = D(r, 13);
                    }
                }
            }
            d.NetSales = d.Sales - d.RetSale;
            // Averages over sales invoices only, returns excluded: Sales 1500 over 3 invoices
            // gives 500. Zero invoices yields 0 instead of dividing by zero.
            d.AvgInvoice = d.SaleCount == 0 ? 0 : d.Sales / d.SaleCount;
            // what was sold but paid neither in cash, by card nor by bank counts as credit
            d.PayCredit = Math.Max(0, d.Gross - d.PayCash - d.PayVisa - d.PayBank);
            // purchases (IType 20/21; (Total-Dis)*Rate matches the sales-header accounting)
            using (var cmd = Cmd(conn,
                "SELECT SUM(CASE WHEN IType = 20 THEN (Total-Dis)*Rate ELSE 0 END), " +
                "SUM(CASE WHEN IType = 21 THEN (Total-Dis)*Rate ELSE 0 END), " +
                "SUM(CASE WHEN IType = 20 THEN 1 ELSE 0 END), " +
                // cash share: returns (21) count negative
                "SUM(CASE WHEN IType = 20 THEN ISNULL(LCash,0) WHEN IType = 21 THEN -ISNULL(LCash,0) ELSE 0 END) " +
                "FROM tblBayInvoice WHERE IsDelete = 0 AND IType IN (20, 21) AND (@brn = 0 OR BranchID = @brn) " +
                "AND IDate >= @from AND IDate <= @to", lo, hi, branch)) {
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                    if (await r.ReadAsync().ConfigureAwait(false)) {
                        d.Purchases = D(r, 0); d.RetPurchase = D(r, 1);
                        d.BuyCount = N(r, 2); d.BuyCash = D(r, 3);
                    }
                }
            }
            // Net purchases here subtract returns by value, while BuyCash above already nets
            // refunds inside SQL.
            d.NetPurchases = d.Purchases - d.RetPurchase;
            // receipts / payments (PType 7/8)
            using (var cmd = Cmd(conn,
                "SELECT SUM(CASE WHEN PType = 7 THEN Total ELSE 0 END), SUM(CASE WHEN PType = 8 THEN Total ELSE 0 END), " +
                "SUM(CASE WHEN PType = 7 THEN 1 ELSE 0 END), SUM(CASE WHEN PType = 8 THEN 1 ELSE 0 END) " +
                "FROM tblTakePayment WHERE PType IN (7, 8) AND (@brn = 0 OR BranchID = @brn) " +
                "AND PDate >= @from AND PDate <= @to", lo, hi, branch)) {
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                    if (await r.ReadAsync().ConfigureAwait(false)) {
                        d.Receipts = D(r, 0); d.Payments = D(r, 1); d.RecCount = N(r, 2); d.PayCount = N(r, 3);
                    }
                }
            }
            return d;
        }

        /// <summary>
        /// Returns a new DsDay with every amount multiplied by f. Counts are rounded with
        /// Math.Round's default to-even rule, so 17 * 1/7 = 2.43 gives 2, and 3.5 would give 4.
        /// AvgInvoice is copied unscaled, because an average of per-invoice values does not change
        /// when sales and counts are scaled together.
        /// </summary>
        private static DsDay Scale(DsDay d, double f) {
            return new DsDay { Sales = d.Sales * f, RetSale = d.RetSale * f, NetSales = d.NetSales * f, Profit = d.Profit * f,
                Discount = d.Discount * f, Tax = d.Tax * f, SaleCount = (int)Math.Round(d.SaleCount * f),
                RetCount = (int)Math.Round(d.RetCount * f), AvgInvoice = d.AvgInvoice, LossCount = (int)Math.Round(d.LossCount * f),
                LossValue = d.LossValue * f, Gross = d.Gross * f, PayCash = d.PayCash * f, PayVisa = d.PayVisa * f,
                PayBank = d.PayBank * f, PayCredit = d.PayCredit * f, RetCash = d.RetCash * f,
                Purchases = d.Purchases * f, RetPurchase = d.RetPurchase * f, NetPurchases = d.NetPurchases * f,
                BuyCount = (int)Math.Round(d.BuyCount * f), BuyCash = d.BuyCash * f,
                Receipts = d.Receipts * f, Payments = d.Payments * f, RecCount = (int)Math.Round(d.RecCount * f), PayCount = (int)Math.Round(d.PayCount * f) };
        }

        // daily goal = sum of branch budgets / 365 (0 = not configured)
        private static async Task<double> TargetAsync(SqlConnection conn, int branch) {
            // The branch filter matches a single branch's BID, or all rows when branch is 0.
            try {
                using (var cmd = new SqlCommand("SELECT SUM(MonBudget) FROM tblBranch WHERE (@brn = 0 OR BID = @brn)", conn)) {
                    cmd.CommandTimeout = 60;
                    cmd.Parameters.AddWithValue("@brn", branch);
                    object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    // The result is NULL when no branch row matches or every budget is NULL; both
                    // count as 0.
                    double m = o == null || o == DBNull.Value ? 0 : Convert.ToDouble(o);
                    // The sum is treated as a yearly figure: 36500 gives 100 a day. Zero or
                    // negative budgets give 0, which the caller reads as no goal.
                    return m > 0 ? m / 365.0 : 0;
                }
            } catch { return 0; }   // the column may be absent in older DBs: no goal line, no failure
        }

        // documents of the day not yet posted
        private static async Task UnpostedAsync(SqlConnection conn, DaySummaryMetrics m, DateTime lo, DateTime hi, int branch) {
            // A NULL IsPost counts as unposted. Each count falls back to 0 on its own if its query
            // fails, so one missing table does not hide the other three.
            m.UnpostedSale = await CountAsync(conn,
                "SELECT COUNT(*) FROM tblSaleInvoice WHERE IsDelete = 0 AND IType IN (22, 23) AND ISNULL(IsPost,0) = 0 AND (@brn = 0 OR BranchID = @brn) AND IDate >= @from AND IDate <= @to", lo, hi, branch).ConfigureAwait(false);
            m.UnpostedBuy = await CountAsync(conn,
                "SELECT COUNT(*) FROM tblBayInvoice WHERE IsDelete = 0 AND IType IN (20, 21) AND ISNULL(IsPost,0) = 0 AND (@brn = 0 OR BranchID = @brn) AND IDate >= @from AND IDate <= @to", lo, hi, branch).ConfigureAwait(false);
            m.UnpostedEntry = await CountAsync(conn,
                "SELECT COUNT(*) FROM tblEntry WHERE ISNULL(IsPost,0) = 0 AND (@brn = 0 OR BranchID = @brn) AND EDate >= @from AND EDate <= @to", lo, hi, branch).ConfigureAwait(false);
            m.UnpostedVoucher = await CountAsync(conn,
                "SELECT COUNT(*) FROM tblTakePayment WHERE PType IN (7, 8) AND ISNULL(IsPost,0) = 0 AND (@brn = 0 OR BranchID = @brn) AND PDate >= @from AND PDate <= @to", lo, hi, branch).ConfigureAwait(false);
        }

        // monthly aggregates: selected month-to-day net/profit/invoices + target; prior month
        // over the same elapsed days for comparison
        private static async Task MonthAsync(SqlConnection conn, DaySummaryMetrics m, DateTime day, int branch) {
            // ms is the first of the selected month; mHi is the end of the selected day.
            DateTime ms = new DateTime(day.Year, day.Month, 1), mHi = day.AddDays(1).AddSeconds(-1);
            DateTime p0 = ms.AddMonths(-1);
            // Compares against the same number of days at the start of the prior month, capped at
            // that month's length. On day 10 the prior window ends on the 10th at 23:59:59. On day
            // 31, after a 30-day month, min(31, 30) = 30, so it ends on the last day of that
            // month.
            DateTime pHi = p0.AddDays(Math.Min(day.Day, DateTime.DaysInMonth(p0.Year, p0.Month))).AddSeconds(-1);
            // MonthDays scales the daily goals below; MonthElapsed lets the page pace progress.
            m.MonthDays = DateTime.DaysInMonth(day.Year, day.Month);
            m.MonthElapsed = day.Day;
            // Only types 22 and 23 pass the filter, so the ELSE branch subtracts returns, and the
            // first column is net of returns.
            using (var cmd = Cmd(conn,
                "SELECT SUM(CASE WHEN IType = 22 THEN (Total-Dis)*Rate ELSE -((Total-Dis)*Rate) END), " +
                "SUM(CASE WHEN IType = 22 THEN Profit WHEN IType = 23 THEN -Profit ELSE 0 END), " +
                "SUM(CASE WHEN IType = 22 THEN 1 ELSE 0 END) FROM tblSaleInvoice WHERE IsDelete = 0 AND IType IN (22, 23) " +
                "AND (@brn = 0 OR BranchID = @brn) AND IDate >= @from AND IDate <= @to", ms, mHi, branch)) {
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    if (await r.ReadAsync().ConfigureAwait(false)) { m.MonthNet = D(r, 0); m.MonthProfit = D(r, 1); m.MonthCount = N(r, 2); }
            }
            // Same query as above on the prior-month window; its invoice count is not read.
            using (var cmd = Cmd(conn,
                "SELECT SUM(CASE WHEN IType = 22 THEN (Total-Dis)*Rate ELSE -((Total-Dis)*Rate) END), " +
                "SUM(CASE WHEN IType = 22 THEN Profit WHEN IType = 23 THEN -Profit ELSE 0 END), " +
                "SUM(CASE WHEN IType = 22 THEN 1 ELSE 0 END) FROM tblSaleInvoice WHERE IsDelete = 0 AND IType IN (22, 23) " +
                "AND (@brn = 0 OR BranchID = @brn) AND IDate >= @from AND IDate <= @to", p0, pHi, branch)) {
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    if (await r.ReadAsync().ConfigureAwait(false)) { m.PrevMonthNet = D(r, 0); m.PrevMonthProfit = D(r, 1); }
            }
            // The monthly goal is the daily goal times the days in the month: 100 a day in a
            // 30-day month gives 3000.
            double t = await TargetAsync(conn, branch).ConfigureAwait(false);
            m.MonthTarget = t > 0 ? t * m.MonthDays : 0;
            // expense budget; null-tolerant (old DBs)
            m.ExpTarget = await ExpTargetAsync(conn, branch).ConfigureAwait(false);
            // Same scaling for the expense budget; 0 stays 0 so the page can hide the line.
            m.MonthExpTarget = m.ExpTarget > 0 ? m.ExpTarget * m.MonthDays : 0;
        }
        /// <summary>
        /// COL_LENGTH returns NULL when the column is missing. The IF then runs nothing,
        /// ExecuteScalar returns null, and the result is 0 with no error. The inner SELECT goes
        /// through sp_executesql so it is compiled only when the column exists.
        /// </summary>
        private static async Task<double> ExpTargetAsync(SqlConnection conn, int branch) {
            try {
                // the expense budget column may be absent in older databases: guard
                using (var cmd = new SqlCommand(
                    "IF COL_LENGTH('tblBranch','MonExpense') IS NOT NULL EXEC sp_executesql N'SELECT SUM(MonExpense) FROM tblBranch WHERE (@brn = 0 OR BID = @brn)', N'@brn int', @brn", conn)) {
                    cmd.CommandTimeout = 60;
                    // The outer @brn is passed into sp_executesql as its own @brn int parameter.
                    cmd.Parameters.Add("@brn", SqlDbType.Int).Value = branch;
                    object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    double v = o == null || o == DBNull.Value ? 0 : Convert.ToDouble(o);
                    // Like TargetAsync, the sum is spread over 365 days; non-positive sums give 0.
                    return v > 0 ? v / 365.0 : 0;
                }
            } catch { return 0; }
        }

        // ---- cheques / ZATCA / backdated / expenses -----------------------------------------

        // incoming (cheque to collect) / outgoing (payment) open cheques due within the week
        private static async Task ChequesAsync(SqlConnection conn, DaySummaryMetrics m, DateTime day, int branch, bool ar) {
            // Set before the try, so a failure leaves an empty list rather than null.
            m.ChqNext = new DsCheque[0];
            try {
                // Both commands need the same four parameters, so one delegate binds them. @w is 8
                // days ahead at midnight, so "due this week" covers tomorrow through day 7.
                // Overdue cheques (due before @d0) also pass the base filter.
                Action<SqlCommand> pars = c => {
                    c.Parameters.Add("@d0", SqlDbType.DateTime).Value = day;
                    c.Parameters.Add("@d1", SqlDbType.DateTime).Value = day.AddDays(1);
                    c.Parameters.Add("@w", SqlDbType.DateTime).Value = day.AddDays(8);
                    c.Parameters.AddWithValue("@brn", branch);
                };
                // one pass computes the card counts AND the value buckets
                using (var cmd = new SqlCommand(
                    "SELECT c.Pay, " +
                    "SUM(CASE WHEN c.DueDate >= @d0 AND c.DueDate < @d1 THEN 1 ELSE 0 END), " +
                    "SUM(CASE WHEN c.DueDate >= @d0 AND c.DueDate < @d1 THEN c.Amt ELSE 0 END), " +
                    "SUM(CASE WHEN c.DueDate >= @d1 THEN 1 ELSE 0 END), " +
                    "SUM(CASE WHEN c.DueDate >= @d1 THEN c.Amt ELSE 0 END), " +
                    "SUM(CASE WHEN c.DueDate < @d0 THEN 1 ELSE 0 END), " +
                    "SUM(CASE WHEN c.DueDate < @d0 THEN c.Amt ELSE 0 END) FROM (" + ChequeBaseSql + ") c GROUP BY c.Pay", conn) {
                    CommandTimeout = 120
                }) {
                    // The counting query groups by Pay, giving at most two rows; a side with no
                    // open cheques keeps its zeros.
                    pars(cmd);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                        while (await r.ReadAsync().ConfigureAwait(false)) {
                            // Pay 1 is the outgoing (payment) side; every other value fills the
                            // incoming side.
                            if (N(r, 0) == 1) {
                                m.ChqOutToday = N(r, 1); m.ChqOutTodayVal = D(r, 2);
                                m.ChqOutWeek = N(r, 3); m.ChqOutWeekVal = D(r, 4);
                                m.ChqOutOver = N(r, 5); m.ChqOutOverVal = D(r, 6);
                            } else {
                                m.ChqInToday = N(r, 1); m.ChqInTodayVal = D(r, 2);
                                m.ChqInWeek = N(r, 3); m.ChqInWeekVal = D(r, 4);
                                m.ChqInOver = N(r, 5); m.ChqInOverVal = D(r, 6);
                            }
                        }
                    }
                }
                // The detail list is skipped when nothing is due today or in the coming week;
                // overdue cheques alone do not trigger it.
                if (m.ChqInToday + m.ChqInWeek + m.ChqOutToday + m.ChqOutWeek == 0) return;
                // Builds a SQL name expression for the given table alias, preferring the current
                // language's name and falling back to the other when it is empty.
                Func<string, string> nm = q => ar
                    ? "ISNULL(NULLIF(" + q + ".ANa, N''), " + q + ".ENa)"
                    : "ISNULL(NULLIF(" + q + ".ENa, N''), " + q + ".ANa)";
                // Rows are ordered by due date, then by id, so ties come back in a stable order.
                var chqs = new List<DsCheque>();
                // next 6 cheques; party from the matching entry line, else the header accounts, else the payee
                using (var cmd = new SqlCommand(
                    "SELECT TOP 6 c.Pay, LTRIM(RTRIM(ISNULL(ic.CheckNo, N''))), c.DueDate, c.Amt, " +
                    "LTRIM(RTRIM(ISNULL(ic.Bank, N''))), ISNULL(el.Nm, N''), " +
                    "CASE WHEN c.Pay = 0 AND ISNULL(" + nm("ac") + ", N'') <> N'' THEN " + nm("ac") + " ELSE ISNULL(" + nm("ad") + ", N'') END, " +
                    "LTRIM(RTRIM(ISNULL(ic.Payee, N'')))" +
                    " FROM (" + ChequeBaseSql + ") c JOIN tblInvoiceChecks ic ON ic.ICID = c.ICID " +
                    "LEFT JOIN tblAccounts ad ON ad.AID = ic.AIDdebt LEFT JOIN tblAccounts ac ON ac.AID = ic.AIDcredit " +
                    "OUTER APPLY (SELECT TOP 1 " + nm("a") + " AS Nm FROM tblEntryDetails d " +
                    "LEFT JOIN tblAccounts a ON a.AID = (CASE WHEN d.EDtype = 1 THEN d.AIDDebt ELSE d.AIDCredit END) " +
                    "WHERE ISNULL(ic.IType,0) IN (9, 10) AND d.EID = ic.IID AND LTRIM(RTRIM(ISNULL(ic.CheckNo, N''))) <> N'' " +
                    "AND LTRIM(RTRIM(ISNULL(d.ChequeNo, N''))) = LTRIM(RTRIM(ic.CheckNo)) ORDER BY d.EDID) el " +
                    "WHERE c.DueDate >= @d0 ORDER BY c.DueDate, c.ICID", conn) { CommandTimeout = 120 }) {
                    // Each command needs its own parameter set, so the delegate runs again.
                    pars(cmd);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                        while (await r.ReadAsync().ConfigureAwait(false)) {
                            // The party name comes from the first non-empty source: the name on
                            // the matching entry line; then the header account (the credit account
                            // for incoming cheques when it has a name, otherwise the debit
                            // account); then the free-text payee.
                            string party = S(r, 5).Trim();
                            if (party.Length == 0) party = S(r, 6).Trim();
                            if (party.Length == 0) party = S(r, 7).Trim();
                            string bank = S(r, 4).Trim();
                            // A bank name equal to the party (compared case-insensitively in the
                            // current culture) is blanked so the card does not show it twice.
                            if (string.Equals(bank, party, StringComparison.CurrentCultureIgnoreCase)) bank = "";
                            // The due date is formatted with the invariant culture so the client
                            // gets yyyy-MM-dd regardless of server locale.
                            chqs.Add(new DsCheque { Pay = N(r, 0) == 1, No = S(r, 1),
                                Due = r.IsDBNull(2) ? "" : Convert.ToDateTime(r.GetValue(2)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                                Amount = D(r, 3), Bank = bank, Party = party });
                        }
                    }
                }
                // Only reached when the detail query succeeds; otherwise the counts stay filled
                // and the list stays empty.
                m.ChqNext = chqs.ToArray();
            } catch { }
        }

        // e-invoices of the day not cleared/reported in the configured environment
        private static async Task ZatcaAsync(SqlConnection conn, DaySummaryMetrics m, DateTime lo, DateTime hi, int branch, bool simulation) {
            try {
                // Only two fixed table names can appear, so the concatenation below never carries
                // caller input.
                string arc = simulation ? "tblVatInfoSimulation" : "tblVatInfo";
                // the per-environment archive table may be absent in older DBs: treat all invoices as unsent
                bool hasArc;
                // OBJECT_ID with type 'U' checks for a user table. Without it the archive clause
                // is dropped, and invoices are judged only by their own status column.
                using (var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo." + arc + "', N'U') IS NULL THEN 0 ELSE 1 END", conn) { CommandTimeout = 60 })
                    hasArc = Convert.ToInt32(await cmd.ExecuteScalarAsync().ConfigureAwait(false)) == 1;
                // Simulation and production keep their status in different invoice columns.
                string apiCol = simulation ? "i.ApiTest" : "i.ApiNumber";
                // Status buckets: '' or '0' is unsent, and a NULL becomes '0' through ISNULL. '11'
                // and '12' are rejected, '3' and '13' failed. '1' and '2' are removed before
                // counting. Any other value passes the filter but lands in none of the three sums.
                string sql = "SELECT SUM(CASE WHEN x.St IN (N'', N'0') THEN 1 ELSE 0 END), " +
                    "SUM(CASE WHEN x.St IN (N'11', N'12') THEN 1 ELSE 0 END), " +
                    "SUM(CASE WHEN x.St IN (N'3', N'13') THEN 1 ELSE 0 END) FROM (" +
                    "SELECT i.IID, i.IType, LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(20), " + apiCol + "), N'0'))) AS St " +
                    "FROM tblSaleInvoice i WHERE ISNULL(i.IsDelete,0) = 0 AND ISNULL(i.IsPending,0) = 0 " +
                    "AND i.IType IN (22, 23) AND (@brn = 0 OR ISNULL(i.BranchID,0) = @brn) " +
                    "AND i.IDate >= @from AND i.IDate <= @to) x WHERE x.St NOT IN (N'1', N'2')" +
                    (hasArc
                        ? " AND NOT EXISTS (SELECT 1 FROM " + arc + " v WHERE v.InvId = x.IID AND v.InvTp = x.IType"
                          + (simulation ? "" : " AND ISNULL(v.ApiTest,0) = 0")
                          + " AND (v.InvSendStatus IN (N'CLEARED', N'REPORTED') OR v.InvSendStatus LIKE N'%SUCCESSFULLY[_]EARLIER%'))"
                        : "");
                using (var cmd = Cmd(conn, sql, lo, hi, branch)) {
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                        if (await r.ReadAsync().ConfigureAwait(false)) {
                            m.ZatcaUnsent = N(r, 0); m.ZatcaRejected = N(r, 1); m.ZatcaFailed = N(r, 2);
                        }
                    }
                }
                // Set only after both queries succeed; any exception marks the check as off
                // instead of showing zeros as real.
                m.ZatcaOn = true;
            } catch { m.ZatcaOn = false; }
        }

        // expenses of the day, the month to date and the prior month over the same days,
        // plus the biggest expense items this month
        private static async Task ExpensesAsync(SqlConnection conn, DaySummaryMetrics m, DateTime day, int branch, bool ar) {
            // Cleared up front so a failed call leaves an empty ranking rather than null.
            m.ExpTop = new DsRank[0];
            try {
                DateTime ms = new DateTime(day.Year, day.Month, 1);
                DateTime p0 = ms.AddMonths(-1);
                // Unlike MonthAsync, the windows here are (start, end) date pairs, so pHi is a
                // date, not 23:59:59. On day 31 after a 30-day month it is p0 + 29 days, the last
                // day of that month.
                DateTime pHi = p0.AddDays(Math.Min(day.Day, DateTime.DaysInMonth(p0.Year, p0.Month)) - 1);
                // Three windows, in order: the day, month to date, and the prior month over the
                // same days. Item1 returns one total per window in that order; the trailing 6 is
                // passed through unchanged.
                var wins = await FinAnalysisData.ExpenseWindowsAsync(conn, ar, branch,
                    new[] { (day, day), (ms, day), (p0, pHi) }, 6).ConfigureAwait(false);
                m.Expenses = wins.Item1[0];
                m.MonthExpenses = wins.Item1[1]; m.PrevMonthExpenses = wins.Item1[2];
                // Each (name, value) pair from Item2 becomes a DsRank with no quantity.
                m.ExpTop = wins.Item2.Select(x => new DsRank { Name = x.Item1, Value = x.Item2 }).ToArray();
            } catch { }
        }

        // documents whose log entry lands in the day but whose document date lies before it
        private static async Task BackdatedAsync(SqlConnection conn, DaySummaryMetrics m, DateTime lo, DateTime hi,
            int branch, bool ar, IDictionary<int, string> logTypes) {
            // Cleared first so an exception inside the try still leaves an empty array.
            m.BackdatedTop = new DsBackdated[0];
            try {
                // shared CTE: one row per doc with its last log stamp in the range, dated before the range
                using (var cmd = Cmd(conn, BackdatedCte + "SELECT COUNT(*) FROM bd", lo, hi, branch)) {
                    object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    m.Backdated = o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
                }
                // The detail query and the name lookups run only when the count is nonzero.
                if (m.Backdated == 0) return;
                // A caller-supplied name map wins; otherwise the built-in names for the language
                // are used.
                var cat = logTypes ?? LogTypeNames(ar);
                var users = await UserNamesAsync(conn, ar).ConfigureAwait(false);
                var found = new List<DsBackdated>();
                // Takes the eight documents with the latest log Id, then joins back to that log
                // row for document number, user and time.
                using (var cmd = Cmd(conn, BackdatedCte + "SELECT TOP 8 bd.iType, ISNULL(l.iNum, N''), bd.DDate, bd.Added, ISNULL(l.Uid,0), ISNULL(l.ITime, N'') " +
                       "FROM bd JOIN tblTransactionCommand l ON l.Id = bd.LastId ORDER BY bd.LastId DESC", lo, hi, branch)) {
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                        while (await r.ReadAsync().ConfigureAwait(false)) {
                            // A type missing from the map shows as its number.
                            int it = N(r, 0); string tn; if (!cat.TryGetValue(it, out tn)) tn = it.ToString(CultureInfo.InvariantCulture);
                            string un; if (!users.TryGetValue(N(r, 4), out un)) un = "";
                            // Time is stored as text. When it parses it is normalized to HH:mm.
                            // Text that HourOf can still read an hour from is kept as is, and
                            // anything else is blanked.
                            string tm = S(r, 5).Trim(); DateTime dtm;
                            if (DateTime.TryParse(tm, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dtm)) tm = dtm.ToString("HH:mm");
                            else if (HourOf(tm) < 0) tm = "";
                            // Edit is true when the document had no tType 1 row in the window, so
                            // it was only changed that day, not added.
                            found.Add(new DsBackdated { Type = tn, Num = S(r, 1).Trim(),
                                DocDate = r.IsDBNull(2) ? "" : Convert.ToDateTime(r.GetValue(2)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                                Edit = N(r, 3) == 0, User = un, Time = tm });
                        }
                    }
                }
                m.BackdatedTop = found.ToArray();
            } catch { }
        }

        // ---- panels ---------------------------------------------------------------------------

        private static async Task<DsPoint[]> TrendAsync(SqlConnection conn, DateTime day, int branch) {
            // Fourteen days ending on the selected day: `from` is 13 days back at midnight, `hi`
            // is the end of the selected day.
            DateTime from = day.AddDays(-13), hi = day.AddDays(1).AddSeconds(-1);
            var pts = new DsPoint[14];
            // Every day gets a point up front, so days without invoices still appear with zeros.
            for (int i = 0; i < 14; i++) pts[i] = new DsPoint { Day = from.AddDays(i).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
            // DATEDIFF from @from gives the index into pts: 0 for the oldest day, 13 for the
            // selected day.
            using (var cmd = Cmd(conn, "SELECT DATEDIFF(day, @from, IDate) AS Dd, " +
                "SUM(CASE WHEN IType = 22 THEN (Total-Dis)*Rate ELSE -((Total-Dis)*Rate) END), " +
                "SUM(CASE WHEN IType = 22 THEN Profit WHEN IType = 23 THEN -Profit ELSE 0 END), " +
                "SUM(CASE WHEN IType = 22 THEN 1 ELSE 0 END) FROM tblSaleInvoice WHERE IsDelete = 0 " +
                "AND IType IN (22, 23) AND (@brn = 0 OR BranchID = @brn) AND IDate >= @from AND IDate <= @to " +
                "GROUP BY DATEDIFF(day, @from, IDate)", from, hi, branch)) {
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                    while (await r.ReadAsync().ConfigureAwait(false)) {
                        // Guards against indexes outside the array.
                        int i = N(r, 0); if (i < 0 || i > 13) continue;
                        pts[i].Net = D(r, 1); pts[i].Profit = D(r, 2); pts[i].Count = N(r, 3);
                    }
                }
            }
            return pts;
        }

        // net sales per hour for the day and the previous day in one pass.
        // Returns (current day, previous day).
        private static async Task<Tuple<double[], double[]>> HoursAsync(SqlConnection conn, DateTime day, int branch) {
            // The window covers the previous day and the selected day. DATEDIFF from @from is 0
            // for the previous day and 1 for the selected one.
            var cur = new double[24]; var prev = new double[24];
            DateTime from = day.AddDays(-1), hi = day.AddDays(1).AddSeconds(-1);
            try {
                // Grouping is on the raw time text, because the time is stored as a string; the
                // hour is worked out here by HourOf, and rows sharing an hour are added together.
                using (var cmd = Cmd(conn, "SELECT DATEDIFF(day, @from, IDate) AS Dd, ISNULL(Itime, N'') AS Tm, " +
                    "SUM(CASE WHEN IType = 22 THEN (Total-Dis)*Rate ELSE -((Total-Dis)*Rate) END) " +
                    "FROM tblSaleInvoice WHERE IsDelete = 0 AND IType IN (22, 23) AND (@brn = 0 OR BranchID = @brn) " +
                    "AND IDate >= @from AND IDate <= @to GROUP BY DATEDIFF(day, @from, IDate), ISNULL(Itime, N'')", from, hi, branch)) {
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                        while (await r.ReadAsync().ConfigureAwait(false)) {
                            // Rows whose time gives no hour are dropped. Example: "14:05" on
                            // offset 1 adds to cur[14].
                            int h = HourOf(S(r, 1)); if (h < 0) continue;
                            int dd = N(r, 0);
                            if (dd == 1) cur[h] += D(r, 2);
                            else if (dd == 0) prev[h] += D(r, 2);
                        }
                    }
                }
            } catch { }   // hourly strip is derived only: never fails the payload
            return Tuple.Create(cur, prev);
        }

        // "08:30", "09:05:12", "03:15 PM" -> hour; -1 when unparsable
        public static int HourOf(string s) {
            if (string.IsNullOrWhiteSpace(s)) return -1;
            s = s.Trim();
            // culture pinned
            DateTime dt;
            // A full parse is tried first, with the invariant culture, so server locale does not
            // change the result.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt)) return dt.Hour;
            // Fallback for text the parser rejects: read the digits before the first colon.
            // "09:75" fails the full parse but yields 9; "25:00" yields -1 because 25 is out of
            // range.
            int c = s.IndexOf(':');
            int h;
            if (c > 0 && int.TryParse(s.Substring(0, c).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out h) && h >= 0 && h < 24) {
                string up = s.ToUpperInvariant();
                // 12-hour suffixes: "03:.. PM" becomes 15 and "12:.. AM" becomes 0; a suffix on an
                // hour of 12 or more with PM is left alone.
                if (up.EndsWith("PM") && h < 12) h += 12; else if (up.EndsWith("AM") && h == 12) h = 0;
                return h;
            }
            return -1;
        }

        /// <summary>
        /// Ranks branches by net sales for the window, with invoice count and net profit. Rows are
        /// already sorted by SQL, highest net first.
        /// </summary>
        private static async Task<DsRank[]> BranchesAsync(SqlConnection conn, DateTime lo, DateTime hi, int branch, bool ar, string notDefined) {
            var names = await BranchNamesAsync(conn, ar).ConfigureAwait(false);
            var list = new List<DsRank>();
            using (var cmd = Cmd(conn, "SELECT ISNULL(BranchID,0), SUM(CASE WHEN IType = 22 THEN (Total-Dis)*Rate ELSE -((Total-Dis)*Rate) END), " +
                "SUM(CASE WHEN IType = 22 THEN 1 ELSE 0 END), SUM(CASE WHEN IType = 22 THEN Profit WHEN IType = 23 THEN -Profit ELSE 0 END) " +
                "FROM tblSaleInvoice WHERE IsDelete = 0 AND IType IN (22, 23) AND (@brn = 0 OR BranchID = @brn) " +
                "AND IDate >= @from AND IDate <= @to GROUP BY ISNULL(BranchID,0) ORDER BY 2 DESC", lo, hi, branch)) {
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                    while (await r.ReadAsync().ConfigureAwait(false)) {
                        int b = N(r, 0); string nm;
                        // Invoices with no branch are grouped under 0; when 0 or any other id has
                        // no usable name, the row takes the notDefined label.
                        if (!names.TryGetValue(b, out nm) || string.IsNullOrWhiteSpace(nm)) nm = notDefined;
                        list.Add(new DsRank { Name = nm, Value = D(r, 1), Qty = D(r, 2), Profit = D(r, 3) });
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Works from movement lines rather than invoice headers, so values are quantity times
        /// price, without header discount or rate.
        /// </summary>
        private static async Task<DsRank[]> TopItemsAsync(SqlConnection conn, DateTime lo, DateTime hi, int branch, bool ar) {
            var list = new List<DsRank>();
            string nm = ar ? "ISNULL(NULLIF(i.ANa, N''), i.ENa)" : "ISNULL(NULLIF(i.ENa, N''), i.ANa)";
            try {  // net sales value by material in the window; non-positive totals dropped
                // Quantities are converted by CU, with 0 or NULL treated as 1: 2 packs with CU 12
                // count as 24. Returns subtract from both value and quantity.
                using (var cmd = Cmd(conn, "SELECT TOP 6 " + nm + ", x.V, x.Q FROM (SELECT m.MID, " +
                    "SUM(CASE WHEN m.IType = 22 THEN m.Quant * m.Price ELSE -(m.Quant * m.Price) END) AS V, " +
                    "SUM(CASE WHEN m.IType = 22 THEN 1 ELSE -1 END * m.Quant * CASE WHEN ISNULL(m.CU,0) = 0 THEN 1 ELSE m.CU END) AS Q " +
                    "FROM tblMatMoves m WHERE m.IsDelete = 0 AND m.IType IN (22, 23) " +
                    "AND (@brn = 0 OR m.BranchID = @brn) AND m.VDate >= @from AND m.VDate <= @to GROUP BY m.MID) x " +
                    "JOIN tblMats i ON i.MID = x.MID WHERE x.V > 0 ORDER BY x.V DESC", lo, hi, branch)) {
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                        while (await r.ReadAsync().ConfigureAwait(false))
                            list.Add(new DsRank { Name = S(r, 0), Value = D(r, 1), Qty = D(r, 2) });
                    }
                }
            } catch { }
            return list.ToArray();
        }

        private static async Task<DsRank[]> TopCustomersAsync(SqlConnection conn, DateTime lo, DateTime hi, int branch, bool ar, string notDefined) {
            var list = new List<DsRank>();
            try {
                // customer = each invoice's header debtor inside the receivables subtree;
                // no account filter on DBs without that default account
                int root = await DefAidAsync(conn, "acc161").ConfigureAwait(false);
                string nm = ar ? "ISNULL(NULLIF(a.ANa, N''), a.ENa)" : "ISNULL(NULLIF(a.ENa, N''), a.ANa)";
                // When a root exists, a recursive CTE collects its descendants (root excluded)
                // into a table variable. MAXRECURSION 100 makes deeper trees raise an error, which
                // the catch turns into an empty list.
                string sql = (root > 0
                        ? "DECLARE @tree TABLE (AID int PRIMARY KEY); WITH tree AS (SELECT AID FROM tblAccounts WHERE AID = @root " +
                          "UNION ALL SELECT a.AID FROM tblAccounts a JOIN tree x ON a.PAID = x.AID) " +
                          "INSERT INTO @tree (AID) SELECT DISTINCT AID FROM tree WHERE AID <> @root OPTION (MAXRECURSION 100); "
                        : "") +
                    "SELECT TOP 6 MAX(" + nm + ") AS Nm, " +
                    "SUM(CASE WHEN s.IType = 22 THEN (s.Total-s.Dis)*s.Rate ELSE -((s.Total-s.Dis)*s.Rate) END) AS Val, " +
                    "SUM(CASE WHEN s.IType = 22 THEN 1 ELSE 0 END) AS Cnt " +
                    "FROM tblSaleInvoice s LEFT JOIN tblAccounts a ON s.AIDDebt = a.AID " +
                    "WHERE s.IsDelete = 0 AND s.IType IN (22, 23) " +
                    (root > 0 ? "AND s.AIDDebt IN (SELECT AID FROM @tree) " : "") +
                    "AND (@brn = 0 OR s.BranchID = @brn) AND s.IDate >= @from AND s.IDate <= @to " +
                    "GROUP BY s.AIDDebt HAVING SUM(CASE WHEN s.IType = 22 THEN (s.Total-s.Dis)*s.Rate ELSE -((s.Total-s.Dis)*s.Rate) END) > 0 " +
                    "ORDER BY Val DESC";
                using (var cmd = Cmd(conn, sql, lo, hi, branch)) {
                    // @root is bound only when the SQL uses it.
                    if (root > 0) cmd.Parameters.AddWithValue("@root", root);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                        while (await r.ReadAsync().ConfigureAwait(false)) {
                            // Invoices with no matching account have a NULL name and take the
                            // fallback label.
                            string s = S(r, 0); if (string.IsNullOrWhiteSpace(s)) s = notDefined;
                            list.Add(new DsRank { Name = s, Value = D(r, 1), Qty = D(r, 2) });
                        }
                    }
                }
            } catch { }
            return list.ToArray();
        }

        private static async Task<DsRank[]> UsersAsync(SqlConnection conn, DateTime lo, DateTime hi, int branch, bool ar, string notDefined) {
            var list = new List<DsRank>();
            try {
                // Names from the users table win; the user name saved on the invoice is the
                // fallback.
                var users = await UserNamesAsync(conn, ar).ConfigureAwait(false);
                using (var cmd = Cmd(conn, "SELECT ISNULL(FUserID,0), MAX(ISNULL(UserName, N'')), SUM(CASE WHEN IType = 22 THEN (Total-Dis)*Rate ELSE -((Total-Dis)*Rate) END), " +
                    "SUM(CASE WHEN IType = 22 THEN 1 ELSE 0 END) FROM tblSaleInvoice WHERE IsDelete = 0 AND IType IN (22, 23) " +
                    "AND (@brn = 0 OR BranchID = @brn) AND IDate >= @from AND IDate <= @to GROUP BY ISNULL(FUserID,0) ORDER BY 3 DESC", lo, hi, branch)) {
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                        // SQL returns every user sorted by net; the loop stops after six.
                        while (await r.ReadAsync().ConfigureAwait(false) && list.Count < 6) {
                            int uid = N(r, 0); string nm; if (!users.TryGetValue(uid, out nm) || string.IsNullOrWhiteSpace(nm)) nm = S(r, 1);
                            if (string.IsNullOrWhiteSpace(nm)) nm = notDefined;
                            list.Add(new DsRank { Name = nm, Value = D(r, 2), Qty = D(r, 3) });
                        }
                    }
                }
            } catch { }
            return list.ToArray();
        }

        // signed net (debit - credit) over a default account's whole subtree, cumulative to date
        private static async Task<double> SubtreeNetAsync(SqlConnection conn, string code, DateTime hi, int branch, bool withRoot) {
            try {
                int root = await DefAidAsync(conn, code).ConfigureAwait(false);
                // No default account for the code means 0, not an error.
                if (root <= 0) return 0;
                // Collects the account subtree into a table variable, optionally keeping the root,
                // then sums postings with Ttype 1 as positive and Ttype 2 as negative. Only an
                // upper date bound is applied, so the result is the balance as of `hi`.
                string sql = "DECLARE @tree TABLE (AID int PRIMARY KEY); WITH tree AS (SELECT AID FROM tblAccounts WHERE AID = @root " +
                    "UNION ALL SELECT a.AID FROM tblAccounts a JOIN tree x ON a.PAID = x.AID) " +
                    "INSERT INTO @tree (AID) SELECT DISTINCT AID FROM tree" + (withRoot ? "" : " WHERE AID <> @root") + " OPTION (MAXRECURSION 100); " +
                    "SELECT SUM(CASE WHEN t.Ttype = 1 THEN t.Ltotal WHEN t.Ttype = 2 THEN -t.Ltotal ELSE 0 END) FROM tblTeacher t " +
                    "WHERE t.AID IN (SELECT AID FROM @tree) AND t.Tdate <= @to AND (@brn = 0 OR t.BranchID = @brn)";
                // A longer timeout than Cmd's 120 seconds, since the query scans all postings to
                // date.
                using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 300 }) {
                    cmd.Parameters.AddWithValue("@root", root);
                    cmd.Parameters.Add("@to", SqlDbType.DateTime).Value = hi;
                    cmd.Parameters.AddWithValue("@brn", branch);
                    object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    return o == null || o == DBNull.Value ? 0 : Convert.ToDouble(o);
                }
            } catch { return 0; }
        }

        /// <summary>
        /// Log types below 500 count as document actions: tType 1, 2 and 3 become adds, edits and
        /// deletes. Distinct users are counted over those rows, and type 500 with tType 50 counts
        /// logins.
        /// </summary>
        private static async Task ActivityAsync(SqlConnection conn, DaySummaryMetrics m, DateTime lo, DateTime hi, int branch,
            bool ar, IDictionary<int, string> logTypes) {
            // Set before the try so the list is never null, even when the query fails.
            m.Deletions = new DsDeletion[0];
            try {
                using (var cmd = Cmd(conn, "SELECT SUM(CASE WHEN iType < 500 AND tType = 1 THEN 1 ELSE 0 END), " +
                    "SUM(CASE WHEN iType < 500 AND tType = 2 THEN 1 ELSE 0 END), " +
                    "SUM(CASE WHEN iType < 500 AND tType = 3 THEN 1 ELSE 0 END), " +
                    "COUNT(DISTINCT CASE WHEN iType < 500 THEN Uid END), " +
                    "SUM(CASE WHEN iType = 500 AND tType = 50 THEN 1 ELSE 0 END) " +
                    "FROM tblTransactionCommand WHERE IDate >= @from AND IDate <= @to " +
                    "AND (@brn = 0 OR BranchID = @brn)", lo, hi, branch)) {
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                        if (await r.ReadAsync().ConfigureAwait(false)) {
                            m.ActAdd = N(r, 0); m.ActEdit = N(r, 1); m.ActDel = N(r, 2); m.ActUsers = N(r, 3); m.Logins = N(r, 4);
                        }
                    }
                }
                // The delete list and its name lookups run only when there was at least one
                // delete.
                if (m.ActDel > 0) {
                    var cat = logTypes ?? LogTypeNames(ar);
                    var users = await UserNamesAsync(conn, ar).ConfigureAwait(false);
                    var dels = new List<DsDeletion>();
                    // The eight most recent deletes by log Id.
                    using (var cmd = Cmd(conn, "SELECT TOP 8 iType, ISNULL(iNum, N''), ISNULL(Uid,0), ISNULL(ITime, N'') FROM tblTransactionCommand " +
                        "WHERE tType = 3 AND iType < 500 AND IDate >= @from AND IDate <= @to AND (@brn = 0 OR BranchID = @brn) ORDER BY Id DESC", lo, hi, branch)) {
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                            while (await r.ReadAsync().ConfigureAwait(false)) {
                                int it = N(r, 0); string tn; if (!cat.TryGetValue(it, out tn)) tn = it.ToString(CultureInfo.InvariantCulture);
                                int uid = N(r, 2); string un; if (!users.TryGetValue(uid, out un)) un = "";
                                // The hour check decides whether any time is shown; a parseable
                                // time is then normalized to HH:mm, otherwise the raw text is
                                // used.
                                int hr = HourOf(S(r, 3));
                                string tm = S(r, 3).Trim(); DateTime dtm;
                                if (DateTime.TryParse(tm, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dtm)) tm = dtm.ToString("HH:mm");
                                dels.Add(new DsDeletion { Type = tn, Num = S(r, 1), User = un, Time = hr < 0 ? "" : tm });
                            }
                        }
                    }
                    m.Deletions = dels.ToArray();
                }
            } catch { }
        }

        // sale / purchase orders dated in the day, split by kind
        private static async Task OrdersAsync(SqlConnection conn, DaySummaryMetrics m, DateTime lo, DateTime hi, int branch) {
            // Per the type names above, 37 is a sales order and 36 a purchase order; totals are
            // summed as stored.
            try {
                using (var cmd = Cmd(conn, "SELECT SUM(CASE WHEN OType = 37 THEN 1 ELSE 0 END), SUM(CASE WHEN OType = 37 THEN Total ELSE 0 END), " +
                    "SUM(CASE WHEN OType = 36 THEN 1 ELSE 0 END), SUM(CASE WHEN OType = 36 THEN Total ELSE 0 END) FROM tblOrders " +
                    "WHERE IsDelete = 0 AND OType IN (36, 37) AND (@brn = 0 OR BranchID = @brn) AND ODate1 >= @from AND ODate1 <= @to", lo, hi, branch)) {
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        if (await r.ReadAsync().ConfigureAwait(false)) {
                            m.SaleOrders = N(r, 0); m.SaleOrdersVal = D(r, 1);
                            m.BuyOrders = N(r, 2); m.BuyOrdersVal = D(r, 3);
                        }
                }
            } catch { }
        }

        // items whose on-hand balance (at the selected branch's storehouses) is negative
        private static async Task NegativeAsync(SqlConnection conn, DaySummaryMetrics m, int branch, bool ar) {
            // Cleared before the query so a failure leaves an empty list; NegativeItems is left
            // unchanged.
            m.NegativeTop = new DsRank[0];
            string nm = ar ? "ISNULL(NULLIF(i.ANa, N''), i.ENa)" : "ISNULL(NULLIF(i.ENa, N''), i.ANa)";
            string wn = ar ? "ISNULL(NULLIF(w.ANa, N''), w.ENa)" : "ISNULL(NULLIF(w.ENa, N''), w.ANa)";
            // storehouses of the selected branch, unassigned storehouses included
            string extra = branch > 0 ? " AND m.WID IN (SELECT WID FROM tblStocks WHERE ISNULL(BranchID,0) = 0 OR BranchID = @brn)" : "";
            // bal nets incoming types against outgoing types per item and storehouse, counting
            // Quant + Ch and skipping lines with a DRNoteID, IIgnore set or MKind 11.
            // TransferLegs.LiveSql appends a further condition on alias m. neg keeps stock items
            // (IsMat = 1) below -0.0001, so rounding dust is not flagged.
            string sql = "WITH bal AS (SELECT m.MID, m.WID, " +
                "SUM(CASE WHEN IType IN (20,23,32,38,40,42,120) AND m.DRNoteID = 0 AND m.IIgnore = 0 AND m.MKind <> 11 THEN m.Quant + m.Ch ELSE 0 END) - " +
                "SUM(CASE WHEN IType IN (21,22,33,39,41,43,122) AND m.DRNoteID = 0 AND m.IIgnore = 0 AND m.MKind <> 11 THEN m.Quant + m.Ch ELSE 0 END) AS Net " +
                "FROM tblMatMoves m WHERE 1 = 1" + extra + TransferLegs.LiveSql(conn, "m", null) + " GROUP BY m.MID, m.WID), neg AS (SELECT b.MID, b.WID, b.Net FROM bal b " +
                "JOIN tblMats i ON i.MID = b.MID WHERE i.IsMat = 1 AND b.Net < -0.0001) " +
                "SELECT 0 AS K, COUNT(*) AS Cnt, N'' AS Nm, N'' AS Wn, 0.0 AS Net FROM neg UNION ALL " +
                "SELECT * FROM (SELECT TOP 5 1 AS K, 0 AS Cnt, " + nm + " AS Nm, ISNULL(" + wn + ", N'') AS Wn, n.Net " +
                "FROM neg n JOIN tblMats i ON i.MID = n.MID LEFT JOIN tblStocks w ON w.WID = n.WID ORDER BY n.Net) t";
            try {
                var list = new List<DsRank>();
                using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 300 }) {
                    cmd.Parameters.AddWithValue("@brn", branch);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                        while (await r.ReadAsync().ConfigureAwait(false)) {
                            // The K = 0 row carries the total count and is not listed.
                            if (N(r, 0) == 0) { m.NegativeItems = N(r, 1); continue; }
                            string w = S(r, 3);
                            // The storehouse name is appended after " · " only when one exists.
                            list.Add(new DsRank { Name = S(r, 2) + (string.IsNullOrWhiteSpace(w) ? "" : " · " + w), Qty = D(r, 4) });
                        }
                    }
                }
                m.NegativeTop = list.ToArray();
            } catch { }
        }

        // ---- helpers ----------------------------------------------------------------------------

        private static async Task<int> DefAidAsync(SqlConnection conn, string code) {
            using (var cmd = new SqlCommand("SELECT Aid FROM tblAccDef WHERE ANa = @c", conn) { CommandTimeout = 60 }) {
                cmd.Parameters.AddWithValue("@c", code);
                object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
            }
        }

        private static Task<Dictionary<int, string>> BranchNamesAsync(SqlConnection conn, bool ar) {
            return EntityNamesAsync(conn, "SELECT BID, " + (ar ? "ISNULL(NULLIF(ANa, N''), ENa)" : "ISNULL(NULLIF(ENa, N''), ANa)") +
                " FROM tblBranch");
        }

        private static Task<Dictionary<int, string>> UserNamesAsync(SqlConnection conn, bool ar) {
            return EntityNamesAsync(conn, "SELECT UID, " + (ar ? "ISNULL(NULLIF(ANa, N''), ENa)" : "ISNULL(NULLIF(ENa, N''), ANa)") +
                " FROM tblUsers");
        }

        /// <summary>
        /// Builds an id-to-name map. A repeated id keeps the last name read. On error the map holds
        /// whatever was read so far, possibly nothing.
        /// </summary>
        private static async Task<Dictionary<int, string>> EntityNamesAsync(SqlConnection conn, string sql) {
            Dictionary<int, string> map = new Dictionary<int, string>();
            try {
                using (var cmd = new SqlCommand(sql, conn))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false)) map[N(r, 0)] = S(r, 1);
            } catch { }
            return map;
        }

        /// <summary>
        /// Single-number query with the standard parameters; NULL or any failure gives 0.
        /// </summary>
        private static async Task<int> CountAsync(SqlConnection conn, string sql, DateTime lo, DateTime hi, int branch) {
            try {
                using (var cmd = Cmd(conn, sql, lo, hi, branch)) {
                    object o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
                }
            } catch { return 0; }
        }

        private static SqlCommand Cmd(SqlConnection conn, string sql, DateTime from, DateTime to, int brn) {
            var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 };
            cmd.Parameters.Add("@from", SqlDbType.DateTime).Value = from;
            cmd.Parameters.Add("@to", SqlDbType.DateTime).Value = to;
            cmd.Parameters.AddWithValue("@brn", brn);
            return cmd;
        }

        /// <summary>
        /// NULL becomes 0; a non-numeric value still throws from Convert.
        /// </summary>
        private static double D(IDataRecord r, int i) { return r.IsDBNull(i) ? 0 : Convert.ToDouble(r.GetValue(i)); }
        private static int N(IDataRecord r, int i) { return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i)); }
        /// <summary>
        /// NULL becomes an empty string, so callers can Trim without null checks.
        /// </summary>
        private static string S(IDataRecord r, int i) { return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i)); }
    }
}
