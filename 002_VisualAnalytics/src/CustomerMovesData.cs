/*
 * Builds two customer reports from a SQL Server sales database. The first is a movement report
 * with invoice, item, receipt, monthly and balance figures for one customer and period. The second
 * rates that customer against every customer in the directory. Both entry points check the request
 * and default the dates, then open one connection. On it they read which optional columns exist,
 * build session temp tables (#cc, #dn, #cn, #ci) that later queries join against, run
 * parameterised aggregate queries and drop the temp tables before returning. The temp tables
 * belong to the connection's session, so every step of one call must run on the same open
 * connection. SQL fragments are composed by the nested Ctx class, and columns that are absent make
 * their fragments fall back to literal zeros.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    /// <summary>
    /// Stateless entry points; each call holds its state in a local result, a Ctx and one
    /// SqlConnection.
    /// </summary>
    public static class CustomerMovesData
    {
        /// <summary>
        /// Maximum number of invoices kept in each of the sale and return lists. Totals still count
        /// every row, and InvCapped tells the caller that a list was cut.
        /// </summary>
        public const int InvCap = 3000;
        /// <summary>
        /// Weights of the six rating metrics, in score points out of 100 when every metric is
        /// available. When a metric has no percentile its weight drops out and the rest are
        /// renormalised, in both the score loop and wSum.
        /// </summary>
        private const double WSales = 25d;
        private const double WProfit = 20d;
        private const double WMargin = 10d;
        private const double WFreq = 10d;
        private const double WRet = 10d;
        private const double WPay = 25d;

        /// <summary>
        /// Left-to-right and right-to-left marks that wrap numbers inside Arabic sentences so
        /// digits, signs and percent marks keep their order in bidirectional text.
        /// </summary>
        private static readonly string LRM = '\u200E'.ToString();
        private static readonly string RLM = '\u200F'.ToString();

        /// <summary>
        /// Checks the request and resolves the period, then delegates to GetAsync. A missing
        /// customer id or a date error comes back as a failed result with a message, not as an
        /// exception.
        /// </summary>
        public static async Task<CusMvResult> RunAsync(CusMvRequest req, bool ar, bool showProfit, string connectionString)
        {
            if (req == null || req.Aid <= 0)
            {
                return new CusMvResult { Ok = false, Message = ar ? "اختر عميلاً." : "Pick a customer." };
            }
            DateTime from, to;
            try
            {
                // An empty To defaults to today. An empty From defaults to 1 January of the
                // resolved To year, so To must be resolved first.
                if (!AiDate.ReqDate(req.To, ar, false, out to))
                {
                    to = DateTime.Today;
                }
                if (!AiDate.ReqDate(req.From, ar, true, out from))
                {
                    from = new DateTime(to.Year, 1, 1);
                }
                // Errors from parsing or from the order check are caught below and turned into the
                // result message.
                AiDate.CheckOrder(from, to, ar);
            }
            catch (AiDateException ex)
            {
                return new CusMvResult { Ok = false, Message = ex.Message };
            }
            return await GetAsync(connectionString, req.Aid, from, to, req.Branch, ar, showProfit).ConfigureAwait(false);
        }

        /// <summary>
        /// Produces the full movement report for customer aid. The setup calls run in a fixed order
        /// (columns, customer, #cc, #dn, #cn/#ci) because each later step builds SQL from flags or
        /// tables set by the earlier ones. After that come independent queries for invoices, line
        /// counts, first purchase, items, receipts and ledger balance, then derived ratios,
        /// optional profit hiding and rounding. An unknown account returns Ok=false before any temp
        /// table is made.
        /// </summary>
        public static async Task<CusMvResult> GetAsync(string connectionString, int aid, DateTime from, DateTime to, int branch, bool ar, bool showProfit)
        {
            // Time parts are dropped and reversed bounds are swapped, so the range is always whole
            // days with from ≤ to.
            from = from.Date;
            to = to.Date;
            if (to < from)
            {
                DateTime swap = from;
                from = to;
                to = swap;
            }
            var res = new CusMvResult
            {
                Ok = true,
                Aid = aid,
                Branch = branch,
                ShowProfit = showProfit,
                From = Iso(from),
                To = Iso(to),
                Phone = "",
                Delegate = "",
                FirstDate = "",
                LastDate = "",
                LastReceipt = ""
            };
            var c = new Ctx { Ar = ar };
            // Month buckets keyed "yyyy-MM" with ordinal ordering, so Values come out in calendar
            // order, e.g. "2023-12" before "2024-01".
            var months = new SortedDictionary<string, CusMvMonth>(StringComparer.Ordinal);
            // Returns the bucket for a date, creating it on first use. Only months that had an
            // invoice or receipt appear in res.Months.
            Func<DateTime, CusMvMonth> month = d =>
            {
                string key = d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                CusMvMonth row;
                if (!months.TryGetValue(key, out row))
                {
                    row = new CusMvMonth { Month = key };
                    months[key] = row;
                }
                return row;
            };

            // All queries below share this connection because the temp tables they join exist only
            // in its session.
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // Must run first: the column sets it fills decide which optional columns every
                // later SQL fragment may reference.
                await ColumnsAsync(conn, c).ConfigureAwait(false);
                // Also loads the credit limit, phone and delegate into res. An account missing
                // from tblAccounts ends the call here.
                if (!await CustomerAsync(conn, c, res).ConfigureAwait(false))
                {
                    res.Ok = false;
                    res.Message = ar ? "الحساب غير موجود." : "The account was not found.";
                    return res;
                }
                // #cc must exist before PartyAsync and any query using Ctx.Key or Mine, since both
                // reference it.
                await DirectoryAsync(conn).ConfigureAwait(false);
                // Sets c.Dn, which switches Types, IsSale and LineTypes to include unbilled
                // delivery notes (type 43). It must therefore run before PartyAsync builds #ci
                // from Types.
                await DelivNotesAsync(conn, c).ConfigureAwait(false);
                // Passing true builds #ci. After this, c.Mine reads that table instead of
                // re-evaluating the attribution expression in every query.
                await PartyAsync(conn, c, aid, true).ConfigureAwait(false);
                // Every query built through cmd gets the same @aid, @f, @t1 and @b parameters.
                // Queries that do not use some of them are unaffected.
                Func<string, SqlCommand> cmd = sql => Cmd(conn, sql, aid, from, to, branch);
                // Branch id to display name. Unknown ids, or a failed branch query, give an empty
                // name.
                Dictionary<int, string> branches = await BranchesAsync(conn, c).ConfigureAwait(false);
                Func<int, string> brName = id =>
                {
                    string name;
                    return branches.TryGetValue(id, out name) ? name : "";
                };
                // The original-invoice number of a return is joined only when tblSaleInvoice has
                // RetInv_ID. Otherwise column 10 is NULL and RetOf is empty.
                bool hasRetOf = c.Si.Contains("RetInv_ID");
                var days = new HashSet<DateTime>();

                // One row per invoice header in the period, newest first. Sales are type 22,
                // returns type 23, plus type 43 notes when c.Dn is set. The ordering makes the
                // first non-return row the latest purchase, which LastDate relies on.
                using (SqlCommand k = cmd("SELECT s.IID, s.IType, s.INum, s.IDate, ISNULL(s.BranchID,0), " + c.SI("PropID") + ", ISNULL(s.Total,0), ISNULL(s.Dis,0), " + c.SI("TaxTotal") + ", ISNULL(s.Profit,0), " + (hasRetOf ? "o.INum" : "NULL") + " FROM tblSaleInvoice s " + (hasRetOf ? "LEFT JOIN tblSaleInvoice o ON o.IID = s.RetInv_ID AND o.IType = 22 AND s.IType = 23 " : "") + "WHERE " + c.Types("s") + " AND ISNULL(s.IsDelete,0) = 0 AND " + c.Mine + " AND s.IDate >= @f AND s.IDate < @t1" + c.SBranch + " ORDER BY s.IDate DESC, s.IID DESC"))
                using (SqlDataReader r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        int type = I(r, 1);
                        // A NULL invoice date falls back to the period start, so the row still
                        // lands in a month bucket and a date string.
                        DateTime date = r.IsDBNull(3) ? from : Convert.ToDateTime(r.GetValue(3), CultureInfo.InvariantCulture);
                        var inv = new CusMvInv
                        {
                            Iid = I(r, 0),
                            Type = type,
                            No = S(r, 2),
                            Date = Iso(date),
                            Branch = brName(I(r, 4)),
                            PropId = I(r, 5),
                            Gross = D(r, 6),
                            Dis = D(r, 7),
                            Tax = D(r, 8),
                            Profit = D(r, 9),
                            RetOf = S(r, 10)
                        };
                        // Net is before tax and Total after. For example, Gross 1000, Dis 100 and
                        // Tax 135 give Net 900 and Total 1035. Margin is Profit as a percent of
                        // Net and stays 0 when Net is 0.
                        inv.Net = inv.Gross - inv.Dis;
                        inv.Total = inv.Net + inv.Tax;
                        inv.Margin = inv.Net != 0d ? inv.Profit / inv.Net * 100d : 0d;
                        CusMvMonth mo = month(date);
                        // A delivery note is tallied in the note counters and then also falls
                        // through to the sale branch below, since it is not type 23.
                        if (type == 43)
                        {
                            res.NoteInv++;
                            res.NoteNet += inv.Net;
                        }
                        // Sales and notes add to the sale totals, the month's sales and profit,
                        // and the set of purchase days. Returns add to the return totals, the
                        // month's returns, and subtract from the month's profit.
                        if (type != 23)
                        {
                            res.SaleInv++;
                            res.SaleGross += inv.Gross;
                            res.SaleDis += inv.Dis;
                            res.SaleNet += inv.Net;
                            res.SaleTax += inv.Tax;
                            res.SaleProfit += inv.Profit;
                            mo.Invoices++;
                            mo.Sales += inv.Net;
                            mo.Profit += inv.Profit;
                            days.Add(date.Date);
                            // The cap limits only the listed invoices. Every row has already been
                            // added to the totals above.
                            if (res.SaleInvoices.Count < InvCap)
                            {
                                res.SaleInvoices.Add(inv);
                            }
                            else
                            {
                                res.InvCapped = true;
                            }
                            // Rows arrive newest first, so only the first sale or note sets
                            // LastDate.
                            if (res.LastDate == "")
                            {
                                res.LastDate = inv.Date;
                            }
                        }
                        else
                        {
                            res.RetInv++;
                            res.RetGross += inv.Gross;
                            res.RetDis += inv.Dis;
                            res.RetNet += inv.Net;
                            res.RetTax += inv.Tax;
                            res.RetProfit += inv.Profit;
                            mo.Returns += inv.Net;
                            mo.Profit -= inv.Profit;
                            if (res.RetInvoices.Count < InvCap)
                            {
                                res.RetInvoices.Add(inv);
                            }
                            else
                            {
                                res.InvCapped = true;
                            }
                        }
                    }
                }
                // Number of distinct calendar days with a sale or note in the period. A day with
                // several invoices counts once.
                res.PurchaseDays = days.Count;

                // Listed invoices indexed by "type:id" (e.g. "22:105"), because the same IID can
                // occur under different ITypes. The line counts below are matched on both parts.
                Dictionary<string, CusMvInv> shown = res.SaleInvoices.Concat(res.RetInvoices).ToDictionary(v => v.Type.ToString() + ":" + v.Iid.ToString());
                if (shown.Count > 0)
                {
                    // Counts the counted, non-deleted lines of each invoice in the period. Only
                    // invoices still in the capped lists receive a Lines value; the others stay at
                    // their default.
                    using (SqlCommand k = cmd("SELECT m.IID, m.IType, COUNT(*) FROM tblMatMoves m JOIN tblSaleInvoice s ON s.IID = m.IID AND s.IType = m.IType WHERE " + c.LineTypes + " AND " + c.M("IsDelete") + " = 0 AND " + c.Counted + " AND ISNULL(s.IsDelete,0) = 0 AND " + c.Mine + " AND s.IDate >= @f AND s.IDate < @t1" + c.SBranch + " GROUP BY m.IID, m.IType"))
                    using (SqlDataReader r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            CusMvInv inv;
                            if (shown.TryGetValue(I(r, 1).ToString() + ":" + I(r, 0).ToString(), out inv))
                            {
                                inv.Lines = I(r, 2);
                            }
                        }
                    }
                }

                // Earliest sale on or before the period end, with no lower date bound. It reports
                // the customer's first purchase ever, not the first in the period.
                using (SqlCommand k = cmd("SELECT MIN(s.IDate) FROM tblSaleInvoice s WHERE " + c.IsSale("s") + " AND ISNULL(s.IsDelete,0) = 0 AND " + c.Mine + " AND s.IDate < @t1" + c.SBranch))
                {
                    object first = await k.ExecuteScalarAsync().ConfigureAwait(false);
                    if (first != null && !(first is DBNull))
                    {
                        res.FirstDate = Iso(Convert.ToDateTime(first, CultureInfo.InvariantCulture));
                    }
                }

                var items = new List<CusMvItem>();
                // Per-item totals over the period's sale lines. The inner query splits quantity,
                // line net and row profit into sale and return sums. When notes are included, the
                // invoice count uses IType × 2^32 + IID so a note and an invoice with the same IID
                // count as two. The outer joins add the item number, names and unit.
                using (SqlCommand k = cmd("SELECT x.MID, x.SQ, x.SV, x.SP, x.RQ, x.RV, x.RP, x.Inv, x.LastD, ISNULL(t.MNo,''), ISNULL(t.ANa,''), ISNULL(t.ENa,''), ISNULL(u.ANa,''), ISNULL(u.ENa,'') FROM (SELECT m.MID, SUM(CASE WHEN " + c.IsSale("m") + " THEN ISNULL(m.Quant,0) ELSE 0 END) AS SQ, SUM(CASE WHEN " + c.IsSale("m") + " THEN " + c.LineNet + " ELSE 0 END) AS SV, SUM(CASE WHEN " + c.IsSale("m") + " THEN " + c.M("RowProfit") + " ELSE 0 END) AS SP, SUM(CASE WHEN m.IType = 23 THEN ISNULL(m.Quant,0) ELSE 0 END) AS RQ, SUM(CASE WHEN m.IType = 23 THEN " + c.LineNet + " ELSE 0 END) AS RV, SUM(CASE WHEN m.IType = 23 THEN " + c.M("RowProfit") + " ELSE 0 END) AS RP, COUNT(DISTINCT CASE WHEN " + c.IsSale("m") + " THEN " + (c.Dn ? "CAST(m.IType AS bigint) * 4294967296 + m.IID" : "m.IID") + " END) AS Inv, MAX(CASE WHEN " + c.IsSale("m") + " THEN s.IDate END) AS LastD FROM tblMatMoves m JOIN tblSaleInvoice s ON s.IID = m.IID AND s.IType = m.IType WHERE " + c.SaleLine + " AND ISNULL(m.MID,0) > 0 AND " + c.Mine + " AND s.IDate >= @f AND s.IDate < @t1" + c.SBranch + " GROUP BY m.MID) x LEFT JOIN tblMats t ON t.MID = x.MID LEFT JOIN tblUnits u ON u.UID = t.UID"))
                using (SqlDataReader r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        var item = new CusMvItem
                        {
                            Mid = I(r, 0),
                            SaleQty = D(r, 1),
                            SaleNet = D(r, 2),
                            SaleProfit = D(r, 3),
                            RetQty = D(r, 4),
                            RetNet = D(r, 5),
                            RetProfit = D(r, 6),
                            Invoices = I(r, 7),
                            LastDate = Iso(r, 8),
                            No = S(r, 9),
                            Name = c.Nm(S(r, 10), S(r, 11)),
                            Unit = c.Nm(S(r, 12), S(r, 13))
                        };
                        // Items with no name in either language are shown as "#" plus their id.
                        if (string.IsNullOrEmpty(item.Name))
                        {
                            item.Name = "#" + item.Mid.ToString(CultureInfo.InvariantCulture);
                        }
                        items.Add(item);
                    }
                }

                // Cheque number and date are read only when both columns exist in tblEntryDetails.
                // Otherwise both come back as NULL.
                bool hasCheque = c.Ed.Contains("ChequeNo") && c.Ed.Contains("ChequeDate");
                var pids = new HashSet<int>();
                // Receipt lines in the period where the customer is the debit account of an entry
                // of type 7. They are joined to their payment headers and to the credit account
                // whose name becomes Box. Optional header and detail columns are replaced by
                // constants when absent.
                using (SqlCommand k = cmd("SELECT p.PID, p.Pnum, p.Pdate, ISNULL(p.BranchID,0), " + (c.Tp.Contains("PropID") ? "ISNULL(p.PropID,0)" : "0") + ", ISNULL(p.IsPost,0), " + (c.Tp.Contains("IsPending") ? "ISNULL(p.IsPending,0)" : "0") + ", ISNULL(d.Ltotal,0), ISNULL(d.Total,0), ISNULL(d.Dis,0), " + (c.Ed.Contains("InvNum") ? "d.InvNum" : "NULL") + ", " + (hasCheque ? "d.ChequeNo, d.ChequeDate" : "NULL, NULL") + ", ISNULL(d.Note,''), ISNULL(p.Note,''), ISNULL(a.ANa,''), ISNULL(a.ENa,'') FROM tblEntryDetails d JOIN tblTakePayment p ON p.PID = d.EID AND p.Ptype = d.Etype LEFT JOIN tblAccounts a ON a.AID = d.AIDCredit WHERE d.Etype = 7 AND d.AIDDebt = @aid AND ISNULL(p.IsDelete,0) = 0 AND p.Pdate >= @f AND p.Pdate < @t1 AND (@b = 0 OR ISNULL(p.BranchID,0) = @b) ORDER BY p.Pdate DESC, p.PID DESC, d.EDID"))
                using (SqlDataReader r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        double amount = D(r, 7);
                        double lineTotal = D(r, 8);
                        double lineDis = D(r, 9);
                        // A NULL payment date falls back to the period start, as invoice dates do.
                        DateTime date = r.IsDBNull(2) ? from : Convert.ToDateTime(r.GetValue(2), CultureInfo.InvariantCulture);
                        string noteText = S(r, 13);
                        // The line's own note wins. The header note is used only when the line
                        // note is empty.
                        if (noteText == "")
                        {
                            noteText = S(r, 14);
                        }
                        string cheque = S(r, 11);
                        // A stored cheque number "0" means no cheque, and then ChequeDate is left
                        // empty too.
                        if (cheque == "0")
                        {
                            cheque = "";
                        }
                        // The line discount is prorated by the share of the line paid. For
                        // example, line total 1000, discount 50 and amount 400 give a discount of
                        // 50 × 400 / 1000 = 20. A zero line total keeps the whole discount.
                        var rcpt = new CusMvRcpt
                        {
                            Pid = I(r, 0),
                            No = S(r, 1),
                            Date = Iso(date),
                            Branch = brName(I(r, 3)),
                            PropId = I(r, 4),
                            Posted = I(r, 5) != 0,
                            Pending = I(r, 6) != 0,
                            Amount = amount,
                            Dis = lineTotal != 0d ? lineDis * amount / lineTotal : lineDis,
                            InvNo = InvText(r, 10),
                            Cheque = cheque,
                            ChequeDate = cheque != "" ? Iso(r, 12) : "",
                            Note = noteText,
                            Box = c.Nm(S(r, 15), S(r, 16))
                        };
                        res.Receipts.Add(rcpt);
                        // pids collects payment ids so RcptCount counts vouchers while RcptLines
                        // counts their detail rows. One voucher with three lines gives 1 and 3.
                        pids.Add(rcpt.Pid);
                        res.RcptTotal += rcpt.Amount;
                        res.RcptDis += rcpt.Dis;
                        // A receipt counts as unposted when it is either not posted or still
                        // pending.
                        if (!rcpt.Posted || rcpt.Pending)
                        {
                            res.RcptUnposted++;
                        }
                        month(date).Receipts += rcpt.Amount;
                    }
                }
                res.RcptCount = pids.Count;
                res.RcptLines = res.Receipts.Count;

                // Ledger totals for the account from tblTeacher, where Ttype 1 is a debit (+) and
                // Ttype 2 a credit (−). The first column nets everything before the period. The
                // next two sum period debits and credits separately. The last is the latest credit
                // of Mtype 7 or 9 up to the period end. No branch filter applies here.
                using (SqlCommand k = cmd("SELECT SUM(CASE WHEN t.TDate < @f THEN (CASE WHEN t.Ttype = 1 THEN 1 WHEN t.Ttype = 2 THEN -1 ELSE 0 END) * ISNULL(t.LTotal,0) ELSE 0 END), SUM(CASE WHEN t.TDate >= @f AND t.Ttype = 1 THEN ISNULL(t.LTotal,0) ELSE 0 END), SUM(CASE WHEN t.TDate >= @f AND t.Ttype = 2 THEN ISNULL(t.LTotal,0) ELSE 0 END), MAX(CASE WHEN t.Ttype = 2 AND t.Mtype IN (7,9) THEN t.TDate END) FROM tblTeacher t WHERE t.AID = @aid AND t.TDate < @t1"))
                using (SqlDataReader r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await r.ReadAsync().ConfigureAwait(false))
                    {
                        res.OpenBal = D(r, 0);
                        res.PeriodDebit = D(r, 1);
                        res.PeriodCredit = D(r, 2);
                        res.LastReceipt = Iso(r, 3);
                    }
                }
                // For example, opening 500, debits 2000 and credits 1200 give a closing balance of
                // 1300.
                res.CloseBal = res.OpenBal + res.PeriodDebit - res.PeriodCredit;

                // Drops the session temp tables built above. #cc is dropped unconditionally
                // because DirectoryAsync created it on this path; the others only if present.
                using (var k = new SqlCommand("DROP TABLE #cc; IF OBJECT_ID('tempdb..#cn') IS NOT NULL DROP TABLE #cn; IF OBJECT_ID('tempdb..#ci') IS NOT NULL DROP TABLE #ci; IF OBJECT_ID('tempdb..#dn') IS NOT NULL DROP TABLE #dn;", conn))
                {
                    await k.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                // Report-level derived figures. NetSales and Profit are before tax, while NetTotal
                // includes tax on both sides.
                res.NetSales = res.SaleNet - res.RetNet;
                res.SaleTotal = res.SaleNet + res.SaleTax;
                res.RetTotal = res.RetNet + res.RetTax;
                res.NetTotal = res.SaleTotal - res.RetTotal;
                res.Profit = res.SaleProfit - res.RetProfit;
                // The 0.005 thresholds treat amounts under half a cent as zero, so tiny
                // denominators do not produce huge percentages. For example, NetSales 10000 and
                // Profit 1500 give a 15% margin.
                res.Margin = res.NetSales > 0.005 ? res.Profit / res.NetSales * 100d : 0d;
                res.RetPct = res.SaleNet > 0.005 ? res.RetNet / res.SaleNet * 100d : 0d;
                res.AvgInvoice = res.SaleInv > 0 ? res.SaleNet / res.SaleInv : 0d;

                // positive sums only items with net sales above zero, so an item returned more
                // than it sold does not shrink the other items' shares.
                double positive = 0d;
                foreach (CusMvItem item in items)
                {
                    item.NetQty = item.SaleQty - item.RetQty;
                    item.NetSales = item.SaleNet - item.RetNet;
                    item.Profit = item.SaleProfit - item.RetProfit;
                    item.Margin = item.NetSales > 0.005 ? item.Profit / item.NetSales * 100d : 0d;
                    item.AvgPrice = item.SaleQty > 0d ? item.SaleNet / item.SaleQty : 0d;
                    if (item.NetSales > 0d)
                    {
                        positive += item.NetSales;
                    }
                }
                int rank = 0;
                // Items with net sales over 0.005 are ranked 1, 2, … by net sales, ties broken by
                // name. Share is the percent of the positive total, e.g. 2500 of 10000 gives 25.
                // Other items keep SalesRank 0 and Share 0.
                foreach (CusMvItem item in items.Where(x => x.NetSales > 0.005).OrderByDescending(x => x.NetSales).ThenBy(x => x.Name))
                {
                    item.SalesRank = ++rank;
                    item.Share = positive > 0d ? item.NetSales / positive * 100d : 0d;
                }
                // The counter is reset before profit ranks, which start again at 1 and are
                // computed only when profit may be shown.
                rank = 0;
                if (showProfit)
                {
                    foreach (CusMvItem item in items.Where(x => x.Profit > 0.005).OrderByDescending(x => x.Profit).ThenBy(x => x.Name))
                    {
                        item.ProfitRank = ++rank;
                    }
                }
                // Ranked items come first in rank order. Unranked ones (rank 0 mapped to
                // int.MaxValue) follow by gross sale net descending, then name.
                res.Items = items.OrderBy(x => x.SalesRank == 0 ? int.MaxValue : x.SalesRank).ThenByDescending(x => x.SaleNet).ThenBy(x => x.Name).ToList();
                res.ItemsCount = res.Items.Count;
                // Net per month is filled only now, after both invoices and receipts have been
                // added to the buckets.
                foreach (CusMvMonth mo in months.Values)
                {
                    mo.Net = mo.Sales - mo.Returns;
                }
                res.Months = months.Values.ToList();
            }
            // Profit is hidden before rounding, after all derived ratios and ranks have been
            // computed from the real values.
            if (!showProfit)
            {
                HideProfit(res);
            }
            // Rounding is the last step, so every sum and ratio above is computed on unrounded
            // values.
            RoundAll(res);
            return res;
        }

        /// <summary>
        /// Zeros every profit and margin figure in the report and clears profit ranks. Sales,
        /// returns and receipts are left as they are.
        /// </summary>
        private static void HideProfit(CusMvResult res)
        {
            res.SaleProfit = res.RetProfit = res.Profit = res.Margin = 0d;
            foreach (CusMvInv inv in res.SaleInvoices.Concat(res.RetInvoices))
            {
                inv.Profit = 0d;
                inv.Margin = 0d;
            }
            foreach (CusMvItem item in res.Items)
            {
                item.SaleProfit = item.RetProfit = item.Profit = item.Margin = 0d;
                item.ProfitRank = 0;
            }
            foreach (CusMvMonth mo in res.Months)
            {
                mo.Profit = 0d;
            }
        }

        /// <summary>
        /// Money, percentages and ratios go to 2 decimals; quantities, average prices and per-unit
        /// values go to 4. Both round half away from zero, e.g. R2(0.125) gives 0.13.
        /// </summary>
        private static void RoundAll(CusMvResult res)
        {
            res.SaleGross = R2(res.SaleGross);
            res.SaleDis = R2(res.SaleDis);
            res.SaleNet = R2(res.SaleNet);
            res.SaleTax = R2(res.SaleTax);
            res.SaleTotal = R2(res.SaleTotal);
            res.SaleProfit = R2(res.SaleProfit);
            res.RetGross = R2(res.RetGross);
            res.RetDis = R2(res.RetDis);
            res.RetNet = R2(res.RetNet);
            res.RetTax = R2(res.RetTax);
            res.RetTotal = R2(res.RetTotal);
            res.RetProfit = R2(res.RetProfit);
            res.RetPct = R2(res.RetPct);
            res.NetSales = R2(res.NetSales);
            res.NetTotal = R2(res.NetTotal);
            res.Profit = R2(res.Profit);
            res.Margin = R2(res.Margin);
            res.AvgInvoice = R2(res.AvgInvoice);
            res.RcptTotal = R2(res.RcptTotal);
            res.RcptDis = R2(res.RcptDis);
            res.OpenBal = R2(res.OpenBal);
            res.PeriodDebit = R2(res.PeriodDebit);
            res.PeriodCredit = R2(res.PeriodCredit);
            res.CloseBal = R2(res.CloseBal);
            res.CreditLimit = R2(res.CreditLimit);
            res.NoteNet = R2(res.NoteNet);
            foreach (CusMvInv inv in res.SaleInvoices.Concat(res.RetInvoices))
            {
                inv.Gross = R2(inv.Gross);
                inv.Dis = R2(inv.Dis);
                inv.Net = R2(inv.Net);
                inv.Tax = R2(inv.Tax);
                inv.Total = R2(inv.Total);
                inv.Profit = R2(inv.Profit);
                inv.Margin = R2(inv.Margin);
            }
            foreach (CusMvRcpt rcpt in res.Receipts)
            {
                rcpt.Amount = R2(rcpt.Amount);
                rcpt.Dis = R2(rcpt.Dis);
            }
            foreach (CusMvItem item in res.Items)
            {
                item.SaleQty = R4(item.SaleQty);
                item.SaleNet = R2(item.SaleNet);
                item.SaleProfit = R2(item.SaleProfit);
                item.RetQty = R4(item.RetQty);
                item.RetNet = R2(item.RetNet);
                item.RetProfit = R2(item.RetProfit);
                item.NetQty = R4(item.NetQty);
                item.NetSales = R2(item.NetSales);
                item.Profit = R2(item.Profit);
                item.Margin = R2(item.Margin);
                item.AvgPrice = R4(item.AvgPrice);
                item.Share = R2(item.Share);
            }
            foreach (CusMvMonth mo in res.Months)
            {
                mo.Sales = R2(mo.Sales);
                mo.Returns = R2(mo.Returns);
                mo.Net = R2(mo.Net);
                mo.Profit = R2(mo.Profit);
                mo.Receipts = R2(mo.Receipts);
            }
        }

        /// <summary>
        /// Returns the lines of one invoice, return or note for the customer. The attribution and
        /// branch filters still apply, so an invoice that is not this customer's yields an empty
        /// list with Ok still true. No date parameters are used.
        /// </summary>
        public static async Task<CusMvLinesResult> LinesAsync(string connectionString, int aid, int iid, int itype, int branch, bool ar, bool showProfit)
        {
            var res = new CusMvLinesResult { Ok = true, Lines = new List<CusMvLine>() };
            // Only the three document types the report lists are accepted.
            if (itype != 22 && itype != 23 && itype != 43)
            {
                res.Ok = false;
                res.Message = ar ? "نوع غير معروف." : "Unknown type.";
                return res;
            }
            var c = new Ctx { Ar = ar };
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                await ColumnsAsync(conn, c).ConfigureAwait(false);
                await DirectoryAsync(conn).ConfigureAwait(false);
                // #dn is built only for notes. With c.Dn false, LineTypes excludes type 43, so a
                // note gets lines only when it is an unbilled posted note in #dn.
                if (itype == 43)
                {
                    await DelivNotesAsync(conn, c).ConfigureAwait(false);
                }
                // Passing false skips #ci, leaving InvTbl false, so c.Mine below expands to the
                // full attribution expression. That expression needs #cc, which DirectoryAsync
                // created above.
                await PartyAsync(conn, c, aid, false).ConfigureAwait(false);
                // Lines come in VID order. Disc is the sum of the line's two discount percentages,
                // and lines excluded by SaleLine (deleted, not counted, MKind 11) are skipped.
                string sql = "SELECT ISNULL(m.MID,0), ISNULL(m.Quant,0), ISNULL(m.LPrice,0), " + c.Disc + ", " + c.M("RowProfit") + ", ISNULL(t.MNo,''), ISNULL(t.ANa,''), ISNULL(t.ENa,''), ISNULL(u.ANa,''), ISNULL(u.ENa,'') FROM tblMatMoves m JOIN tblSaleInvoice s ON s.IID = m.IID AND s.IType = m.IType LEFT JOIN tblMats t ON t.MID = m.MID LEFT JOIN tblUnits u ON u.UID = t.UID WHERE m.IID = @iid AND m.IType = @tp AND " + c.SaleLine + " AND " + c.Mine + c.SBranch + " ORDER BY m.VID";
                using (var k = new SqlCommand(sql, conn) { CommandTimeout = 120 })
                {
                    k.Parameters.Add("@aid", SqlDbType.Int).Value = aid;
                    k.Parameters.Add("@iid", SqlDbType.Int).Value = iid;
                    k.Parameters.Add("@tp", SqlDbType.Int).Value = itype;
                    k.Parameters.Add("@b", SqlDbType.Int).Value = branch;
                    using (SqlDataReader r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            double qty = D(r, 1);
                            // The discount is applied as a percent of the unit price. For example,
                            // price 200 with discounts 10 and 5 gives 200 × 0.85 = 170, and
                            // quantity 3 then gives net 510.
                            double price = D(r, 2) * (1d - D(r, 3) / 100d);
                            double net = qty * price;
                            double profit = showProfit ? D(r, 4) : 0d;
                            res.Lines.Add(new CusMvLine
                            {
                                Mid = I(r, 0),
                                No = S(r, 5),
                                Name = c.Nm(S(r, 6), S(r, 7)),
                                Unit = c.Nm(S(r, 8), S(r, 9)),
                                Qty = R4(qty),
                                Price = R4(price),
                                Disc = R2(D(r, 3)),
                                Net = R2(net),
                                Profit = R2(profit),
                                Margin = showProfit && net > 0d ? R2(profit / net * 100d) : 0d,
                                Cost = showProfit && qty != 0d ? R4((net - profit) / qty) : 0d
                            });
                        }
                    }
                }
                // Same cleanup as the movement report. #cn and #ci are dropped only if present,
                // and here #ci never is.
                using (var k = new SqlCommand("DROP TABLE #cc; IF OBJECT_ID('tempdb..#cn') IS NOT NULL DROP TABLE #cn; IF OBJECT_ID('tempdb..#ci') IS NOT NULL DROP TABLE #ci; IF OBJECT_ID('tempdb..#dn') IS NOT NULL DROP TABLE #dn;", conn))
                {
                    await k.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            return res;
        }

        /// <summary>
        /// Loads the column names of the four tables into Ctx's case-insensitive sets. Later
        /// fragments check these sets and replace absent columns with 0 or NULL, so the queries run
        /// on schemas that lack optional columns.
        /// </summary>
        private static async Task ColumnsAsync(SqlConnection conn, Ctx c)
        {
            using (var k = new SqlCommand("SELECT OBJECT_NAME(object_id), name FROM sys.columns WHERE object_id IN (OBJECT_ID('tblMatMoves'), OBJECT_ID('tblSaleInvoice'), OBJECT_ID('tblEntryDetails'), OBJECT_ID('tblTakePayment'))", conn))
            using (SqlDataReader r = await k.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    string table = S(r, 0);
                    string column = S(r, 1);
                    if (table.Equals("tblMatMoves", StringComparison.OrdinalIgnoreCase))
                    {
                        c.Mv.Add(column);
                    }
                    else if (table.Equals("tblSaleInvoice", StringComparison.OrdinalIgnoreCase))
                    {
                        c.Si.Add(column);
                    }
                    else if (table.Equals("tblEntryDetails", StringComparison.OrdinalIgnoreCase))
                    {
                        c.Ed.Add(column);
                    }
                    else
                    {
                        // Only tblTakePayment can reach this branch, given the IN list of four
                        // object ids.
                        c.Tp.Add(column);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the customer-scoped temp tables. #cn holds delivery notes debited to the customer
        /// (or with it as CSAid). #ci holds every invoice attributed to it across all dates, when
        /// invoices is true. Both flags are reset first so a reused Ctx never points at tables that
        /// were not created in this session.
        /// </summary>
        private static async Task PartyAsync(SqlConnection conn, Ctx c, int aid, bool invoices)
        {
            c.NoteTbl = false;
            c.InvTbl = false;
            bool hasNote = c.Si.Contains("DRNoteID");
            // Only the parts whose tables will be filled are created. When notes are unsupported
            // and invoices is false the text is empty and is not executed.
            using (var k = new SqlCommand((hasNote ? "IF OBJECT_ID('tempdb..#cn') IS NOT NULL DROP TABLE #cn; CREATE TABLE #cn (IID int NOT NULL PRIMARY KEY); " : "") + (invoices ? "IF OBJECT_ID('tempdb..#ci') IS NOT NULL DROP TABLE #ci; CREATE TABLE #ci (IID int NOT NULL, IType int NOT NULL, PRIMARY KEY (IType, IID));" : ""), conn))
            {
                if (k.CommandText.Length > 0)
                {
                    await k.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            if (hasNote)
            {
                // NoteTbl is set only when at least one note was found, so MineSql adds the #cn
                // check only when it can match something.
                using (var k = new SqlCommand("INSERT INTO #cn (IID) SELECT DISTINCT IID FROM tblSaleInvoice WHERE IType = 43 AND (AIDdebt = @aid" + (c.Si.Contains("CSAid") ? " OR CSAid = @aid" : "") + "); SELECT COUNT(*) FROM #cn;", conn) { CommandTimeout = 120 })
                {
                    k.Parameters.Add("@aid", SqlDbType.Int).Value = aid;
                    object count = await k.ExecuteScalarAsync().ConfigureAwait(false);
                    c.NoteTbl = Convert.ToInt32(count, CultureInfo.InvariantCulture) > 0;
                }
            }
            // LinesAsync stops here without #ci, since it filters a single invoice.
            if (!invoices)
            {
                return;
            }
            // Fills #ci using MineSql, while InvTbl is still false. Setting InvTbl before this
            // insert would make Mine refer to the table being filled. This insert also needs #cc
            // (through Key) and #dn (through Types) already in place.
            using (var k = new SqlCommand("INSERT INTO #ci (IID, IType) SELECT DISTINCT s.IID, s.IType FROM tblSaleInvoice s WHERE " + c.Types("s") + " AND " + c.MineSql, conn) { CommandTimeout = 180 })
            {
                k.Parameters.Add("@aid", SqlDbType.Int).Value = aid;
                await k.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            c.InvTbl = true;
        }

        /// <summary>
        /// Builds #dn: posted, non-deleted delivery notes (type 43) that no non-deleted sales
        /// invoice references through DRNoteID, in its header or, when the column exists, in its
        /// lines. c.Dn becomes true only when #dn has rows, and only then do notes join the sales
        /// figures. A note already referenced by an invoice stays out.
        /// </summary>
        private static async Task DelivNotesAsync(SqlConnection conn, Ctx c)
        {
            c.Dn = false;
            // Without IsPost and DRNoteID a note cannot be matched to an invoice, so notes are
            // left out entirely and #dn is not created.
            if (!c.Si.Contains("IsPost") || !c.Si.Contains("DRNoteID"))
            {
                return;
            }
            // The helper table #bn is built and dropped inside the IF block. When no posted note
            // exists, #dn stays empty and the count is 0.
            string sql = "IF OBJECT_ID('tempdb..#dn') IS NOT NULL DROP TABLE #dn; CREATE TABLE #dn (IID int NOT NULL PRIMARY KEY); IF EXISTS (SELECT 1 FROM tblSaleInvoice WHERE IType = 43 AND ISNULL(IsPost,0) = 1 AND ISNULL(IsDelete,0) = 0) BEGIN IF OBJECT_ID('tempdb..#bn') IS NOT NULL DROP TABLE #bn; CREATE TABLE #bn (IID int NOT NULL PRIMARY KEY); INSERT INTO #bn (IID) SELECT DRNoteID FROM tblSaleInvoice WHERE IType = 22 AND DRNoteID > 0 AND ISNULL(IsDelete,0) = 0" + (c.Mv.Contains("DRNoteID") ? " UNION SELECT DRNoteID FROM tblMatMoves WHERE IType = 22 AND DRNoteID > 0 AND " + c.MA("tblMatMoves", "IsDelete") + " = 0" : "") + "; INSERT INTO #dn (IID) SELECT DISTINCT n.IID FROM tblSaleInvoice n WHERE n.IType = 43 AND ISNULL(n.IsPost,0) = 1 AND ISNULL(n.IsDelete,0) = 0 AND NOT EXISTS (SELECT 1 FROM #bn x WHERE x.IID = n.IID); DROP TABLE #bn; END SELECT COUNT(*) FROM #dn;";
            using (var k = new SqlCommand(sql, conn) { CommandTimeout = 180 })
            {
                object count = await k.ExecuteScalarAsync().ConfigureAwait(false);
                c.Dn = Convert.ToInt32(count, CultureInfo.InvariantCulture) > 0;
            }
        }

        /// <summary>
        /// Creates #cc, the set of account ids that appear in tblCustSupp as customers (MType 1).
        /// Ctx.Key uses it to decide which candidate account an invoice belongs to, and the rating
        /// joins on it to define the population.
        /// </summary>
        private static async Task DirectoryAsync(SqlConnection conn)
        {
            using (var k = new SqlCommand("IF OBJECT_ID('tempdb..#cc') IS NOT NULL DROP TABLE #cc; CREATE TABLE #cc (AID int NOT NULL PRIMARY KEY); INSERT INTO #cc (AID) SELECT DISTINCT AID FROM tblCustSupp WHERE MType = 1 AND ISNULL(AID,0) > 0;", conn) { CommandTimeout = 120 })
            {
                await k.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Fills number and name from tblAccounts and returns false only when the account row is
        /// missing. Card data comes from the lowest-MID customer card. When there is no card,
        /// credit limit, days, phone and delegate keep their defaults.
        /// </summary>
        private static async Task<bool> CustomerAsync(SqlConnection conn, Ctx c, CusMvResult res)
        {
            using (var k = new SqlCommand("SELECT ISNULL(ANo,''), ISNULL(ANa,''), ISNULL(ENa,'') FROM tblAccounts WHERE AID = @aid", conn))
            {
                k.Parameters.Add("@aid", SqlDbType.Int).Value = res.Aid;
                using (SqlDataReader r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (!await r.ReadAsync().ConfigureAwait(false))
                    {
                        return false;
                    }
                    res.No = S(r, 0);
                    res.Name = c.Nm(S(r, 1), S(r, 2));
                }
            }
            int delegId = 0;
            // Mobile wins over phone unless it is empty; NULLIF turns an empty mobile into NULL so
            // the phone is used instead.
            using (var k = new SqlCommand("SELECT TOP 1 ISNULL(c.MaxBalance,0), ISNULL(c.CDays,0), ISNULL(NULLIF(c.Mobil,''), ISNULL(c.Phone,'')), ISNULL(c.Delegate,''), ISNULL(c.MyDelegateID,0) FROM tblCustSupp c WHERE c.AID = @aid AND c.MType = 1 ORDER BY c.MID", conn))
            {
                k.Parameters.Add("@aid", SqlDbType.Int).Value = res.Aid;
                using (SqlDataReader r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await r.ReadAsync().ConfigureAwait(false))
                    {
                        res.CreditLimit = D(r, 0);
                        res.CreditDays = I(r, 1);
                        res.Phone = S(r, 2);
                        res.Delegate = S(r, 3);
                        delegId = I(r, 4);
                    }
                }
            }
            // When the card has no delegate name but has a delegate id, the name is looked up in
            // tblEmpProf. A SQL error there leaves the delegate blank instead of failing the
            // report.
            if (res.Delegate == "" && delegId > 0)
            {
                try
                {
                    using (var k = new SqlCommand("SELECT TOP 1 ISNULL(ANa,''), ISNULL(ENa,'') FROM tblEmpProf WHERE Tp = 12 AND NatID = @d", conn))
                    {
                        k.Parameters.Add("@d", SqlDbType.Int).Value = delegId;
                        using (SqlDataReader r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            if (await r.ReadAsync().ConfigureAwait(false))
                            {
                                res.Delegate = c.Nm(S(r, 0), S(r, 1));
                            }
                        }
                    }
                }
                catch (SqlException)
                {
                }
            }
            return true;
        }

        /// <summary>
        /// Branch names keyed by BID in the report language. A SqlException leaves the dictionary
        /// empty, and then every branch name shows as empty.
        /// </summary>
        private static async Task<Dictionary<int, string>> BranchesAsync(SqlConnection conn, Ctx c)
        {
            var branches = new Dictionary<int, string>();
            try
            {
                using (var k = new SqlCommand("SELECT BID, ISNULL(ANa,''), ISNULL(ENa,'') FROM tblBranch", conn))
                using (SqlDataReader r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        branches[I(r, 0)] = c.Nm(S(r, 1), S(r, 2));
                    }
                }
            }
            catch (SqlException)
            {
            }
            return branches;
        }

        /// <summary>
        /// Creates a command with the four shared parameters and a 180-second timeout. The caller
        /// owns and disposes it.
        /// </summary>
        private static SqlCommand Cmd(SqlConnection conn, string sql, int aid, DateTime from, DateTime to, int branch)
        {
            var k = new SqlCommand(sql, conn) { CommandTimeout = 180 };
            k.Parameters.Add("@aid", SqlDbType.Int).Value = aid;
            k.Parameters.Add("@f", SqlDbType.DateTime).Value = from;
            // The upper bound is exclusive and one day after to, so with `< @t1` every time of day
            // on the last date is included.
            k.Parameters.Add("@t1", SqlDbType.DateTime).Value = to.AddDays(1d);
            k.Parameters.Add("@b", SqlDbType.Int).Value = branch;
            return k;
        }

        /// <summary>
        /// Formats an invoice-number value of any stored type. NULL, "0" and numbers under 0.5 give
        /// empty text. Other numbers are rounded to an integer string, e.g. 1234.0 gives "1234".
        /// Values that cannot convert to a number are returned as their plain text.
        /// </summary>
        private static string InvText(IDataRecord r, int i)
        {
            if (r.IsDBNull(i))
            {
                return "";
            }
            object value = r.GetValue(i);
            // Strings are only trimmed; a numeric-looking string such as "12.0" is not
            // reformatted.
            if (value is string)
            {
                string text = ((string)value).Trim();
                return text == "0" ? "" : text;
            }
            double number;
            try
            {
                number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            // Values between −0.5 and 0.5 count as no number, so 0 and 0.3 both give "".
            if (Math.Abs(number) < 0.5)
            {
                return "";
            }
            return Math.Round(number).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null-tolerant readers: NULL becomes 0, 0.0 or "", and values are converted with the
        /// invariant culture. S also trims surrounding spaces.
        /// </summary>
        private static int I(IDataRecord r, int i)
        {
            return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        private static double D(IDataRecord r, int i)
        {
            return r.IsDBNull(i) ? 0d : Convert.ToDouble(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        private static string S(IDataRecord r, int i)
        {
            return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture).Trim();
        }

        private static string Iso(IDataRecord r, int i)
        {
            return r.IsDBNull(i) ? "" : Iso(Convert.ToDateTime(r.GetValue(i), CultureInfo.InvariantCulture));
        }

        private static string Iso(DateTime d)
        {
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Two-decimal rounding for money and percentages; midpoints go away from zero, not to
        /// even.
        /// </summary>
        private static double R2(double v)
        {
            return Math.Round(v, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Four-decimal rounding for quantities, unit prices and costs.
        /// </summary>
        private static double R4(double v)
        {
            return Math.Round(v, 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Validation and date defaults identical to RunAsync, then the rating is computed by
        /// RatingAsync.
        /// </summary>
        public static async Task<CusRateResult> RateAsync(CusMvRequest req, bool ar, bool showProfit, string connectionString)
        {
            if (req == null || req.Aid <= 0)
            {
                return new CusRateResult { Ok = false, Message = ar ? "اختر عميلاً." : "Pick a customer." };
            }
            DateTime from, to;
            try
            {
                if (!AiDate.ReqDate(req.To, ar, false, out to))
                {
                    to = DateTime.Today;
                }
                if (!AiDate.ReqDate(req.From, ar, true, out from))
                {
                    from = new DateTime(to.Year, 1, 1);
                }
                AiDate.CheckOrder(from, to, ar);
            }
            catch (AiDateException ex)
            {
                return new CusRateResult { Ok = false, Message = ex.Message };
            }
            return await RatingAsync(connectionString, req.Aid, from, to, req.Branch, ar, showProfit).ConfigureAwait(false);
        }

        /// <summary>
        /// Rates every directory customer who sold in the period and places aid among them. One
        /// grouped query gets per-customer sales, returns, profit, visit days, taxed sales and the
        /// previous window's net. The ledger balance, names and the chosen customer's card data
        /// follow. Metrics are shrunk toward population averages and turned into percentiles, and a
        /// weighted average of the percentiles gives the score. Manage then writes the notes and
        /// advice.
        /// </summary>
        public static async Task<CusRateResult> RatingAsync(string connectionString, int aid, DateTime from, DateTime to, int branch, bool ar, bool showProfit)
        {
            from = from.Date;
            to = to.Date;
            if (to < from)
            {
                DateTime swap = from;
                from = to;
                to = swap;
            }
            // len is the inclusive day count. A 30-day period starting from gives a previous
            // window of the 30 days before from, [prevFrom, from).
            int len = (to - from).Days + 1;
            DateTime prevFrom = from.AddDays(-len);
            var res = new CusRateResult
            {
                Ok = true,
                Aid = aid,
                Branch = branch,
                ShowProfit = showProfit,
                From = Iso(from),
                To = Iso(to)
            };
            var c = new Ctx { Ar = ar };
            var all = new Dictionary<int, RAgg>();
            var names = new Dictionary<int, string[]>();
            double limit = 0d;
            int cdays = 0;
            DateTime? lastRcpt = null;
            DateTime? dataStart = null;

            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                await ColumnsAsync(conn, c).ConfigureAwait(false);
                await DirectoryAsync(conn).ConfigureAwait(false);
                await DelivNotesAsync(conn, c).ConfigureAwait(false);
                // Adds @pf, the start of the previous window, to the shared parameters.
                Func<string, SqlCommand> cmd = sql =>
                {
                    SqlCommand command = Cmd(conn, sql, aid, from, to, branch);
                    command.Parameters.Add("@pf", SqlDbType.DateTime).Value = prevFrom;
                    return command;
                };
                // The grouped query already limits rows to [@pf, @t1), so "IDate >= @f" is enough
                // to pick the current period.
                string inPeriod = "s.IDate >= @f";
                string inBranch = "(@b = 0 OR ISNULL(s.BranchID,0) = @b)";
                string tax = c.SI("TaxTotal");

                // Groups all sales, returns and (with c.Dn) notes since @pf by the attributed
                // customer from Ctx.Key, joined to #cc. Period sales, returns, profits, invoice
                // count and distinct days respect the branch filter. TaxAll, the signed
                // net-plus-tax of the period, has no branch filter, like the ledger balance it is
                // compared with. PrevNet is the signed net of the previous window.
                using (SqlCommand k = cmd("SELECT k.CAID, SUM(CASE WHEN " + c.IsSale("s") + " AND " + inPeriod + " AND " + inBranch + " THEN " + c.Net + " ELSE 0 END), SUM(CASE WHEN s.IType = 23 AND " + inPeriod + " AND " + inBranch + " THEN " + c.Net + " ELSE 0 END), SUM(CASE WHEN " + c.IsSale("s") + " AND " + inPeriod + " AND " + inBranch + " THEN ISNULL(s.Profit,0) ELSE 0 END), SUM(CASE WHEN s.IType = 23 AND " + inPeriod + " AND " + inBranch + " THEN ISNULL(s.Profit,0) ELSE 0 END), SUM(CASE WHEN " + c.IsSale("s") + " AND " + inPeriod + " AND " + inBranch + " THEN 1 ELSE 0 END), COUNT(DISTINCT CASE WHEN " + c.IsSale("s") + " AND " + inPeriod + " AND " + inBranch + " THEN DATEDIFF(day, 0, s.IDate) END), SUM(CASE WHEN " + inPeriod + " THEN (CASE WHEN " + c.IsSale("s") + " THEN 1 ELSE -1 END) * (" + c.Net + " + " + tax + ") ELSE 0 END), SUM(CASE WHEN s.IDate < @f AND " + inBranch + " THEN (CASE WHEN " + c.IsSale("s") + " THEN 1 ELSE -1 END) * " + c.Net + " ELSE 0 END) FROM tblSaleInvoice s CROSS APPLY (SELECT " + c.Key + " AS CAID) k JOIN #cc cc ON cc.AID = k.CAID WHERE " + c.Types("s") + " AND ISNULL(s.IsDelete,0) = 0 AND s.IDate >= @pf AND s.IDate < @t1 GROUP BY k.CAID"))
                using (SqlDataReader r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        var row = new RAgg
                        {
                            Aid = I(r, 0),
                            Sale = D(r, 1),
                            Ret = D(r, 2),
                            SaleP = D(r, 3),
                            RetP = D(r, 4),
                            Inv = I(r, 5),
                            Days = I(r, 6),
                            TaxAll = D(r, 7),
                            PrevNet = D(r, 8)
                        };
                        all[row.Aid] = row;
                    }
                }

                // All-time ledger balance up to the period end for each customer. Only customers
                // already in all get a balance; the others stay at 0.
                using (SqlCommand k = cmd("SELECT t.AID, SUM((CASE WHEN t.Ttype = 1 THEN 1 WHEN t.Ttype = 2 THEN -1 ELSE 0 END) * ISNULL(t.LTotal,0)) FROM tblTeacher t JOIN #cc cc ON cc.AID = t.AID WHERE t.TDate < @t1 GROUP BY t.AID"))
                using (SqlDataReader r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        RAgg row;
                        if (all.TryGetValue(I(r, 0), out row))
                        {
                            row.Bal = D(r, 1);
                        }
                    }
                }

                // Number and both names of every directory customer, used to label the ranking
                // rows.
                using (var k = new SqlCommand("SELECT a.AID, ISNULL(a.ANo,''), ISNULL(a.ANa,''), ISNULL(a.ENa,'') FROM tblAccounts a JOIN #cc cc ON cc.AID = a.AID", conn) { CommandTimeout = 120 })
                using (SqlDataReader r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        names[I(r, 0)] = new[] { S(r, 1), S(r, 2), S(r, 3) };
                    }
                }

                // Credit limit and term in days come from the chosen customer's first card only.
                // Manage uses them to flag credit problems.
                using (SqlCommand k = cmd("SELECT TOP 1 ISNULL(MaxBalance,0), ISNULL(CDays,0) FROM tblCustSupp WHERE AID = @aid AND MType = 1 ORDER BY MID"))
                using (SqlDataReader r = await k.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (await r.ReadAsync().ConfigureAwait(false))
                    {
                        limit = D(r, 0);
                        cdays = I(r, 1);
                    }
                }

                // Latest credit of Mtype 7 or 9 in the ledger, read as the customer's last
                // payment. Manage uses its age against the period end.
                using (SqlCommand k = cmd("SELECT MAX(TDate) FROM tblTeacher WHERE AID = @aid AND Ttype = 2 AND Mtype IN (7,9) AND TDate < @t1"))
                {
                    object last = await k.ExecuteScalarAsync().ConfigureAwait(false);
                    if (last != null && !(last is DBNull))
                    {
                        lastRcpt = Convert.ToDateTime(last, CultureInfo.InvariantCulture).Date;
                    }
                }

                // Earliest sale or return in the whole database. It decides whether the previous
                // window reaches back before recorded data.
                using (var k = new SqlCommand("SELECT MIN(IDate) FROM tblSaleInvoice WHERE ISNULL(IsDelete,0) = 0 AND IType IN (22,23)", conn) { CommandTimeout = 120 })
                {
                    object first = await k.ExecuteScalarAsync().ConfigureAwait(false);
                    if (first != null && !(first is DBNull))
                    {
                        dataStart = Convert.ToDateTime(first, CultureInfo.InvariantCulture).Date;
                    }
                }

                // The rating builds only #cc and #dn, so only those are dropped.
                using (var k = new SqlCommand("DROP TABLE #cc; IF OBJECT_ID('tempdb..#dn') IS NOT NULL DROP TABLE #dn;", conn))
                {
                    await k.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }

            // Only customers with period sales above 0.005 are rated, so customers with only
            // returns, or no activity, are left out of every average and percentile.
            List<RAgg> rated = all.Values.Where(a => a.Sale > 0.005).ToList();
            foreach (RAgg agg in rated)
            {
                agg.Net = agg.Sale - agg.Ret;
                agg.Profit = agg.SaleP - agg.RetP;
                // Margin is null when net is not positive. RetPct always has a value here because
                // Sale > 0.005.
                agg.Margin = agg.Net > 0.005 ? agg.Profit / agg.Net * 100d : (double?)null;
                agg.RetPct = agg.Ret / agg.Sale * 100d;
                // Days sales outstanding: a positive balance divided by average daily taxed sales.
                // For example, balance 9000 with TaxAll 30000 over 30 days gives 9000 / 1000 = 9
                // days. A credit balance counts as 0. Without taxed sales there is no DSO.
                agg.Dso = agg.TaxAll > 0.005 ? Math.Max(0d, agg.Bal) / (agg.TaxAll / len) : (double?)null;
            }
            // Population benchmarks are pooled ratios (total profit / total net and so on), not
            // averages of each customer's ratio. So large customers weigh more.
            double totalNet = rated.Sum(a => a.Net);
            double totalProfit = rated.Sum(a => a.Profit);
            double totalSale = rated.Sum(a => a.Sale);
            double totalRet = rated.Sum(a => a.Ret);
            List<RAgg> withDso = rated.Where(a => a.Dso.HasValue).ToList();
            double dsoSales = withDso.Sum(a => a.TaxAll);
            double dsoBal = withDso.Sum(a => Math.Max(0d, a.Bal));
            double avgMargin = totalNet > 0d ? totalProfit / totalNet * 100d : 0d;
            double avgRet = totalSale > 0d ? totalRet / totalSale * 100d : 0d;
            // Pooled DSO over customers who have one. It is both the shrink target for payment
            // speed and the average shown for it.
            double avgDso = dsoSales > 0d ? dsoBal / (dsoSales / len) : 0d;

            // Shrinks margin, returns ratio and DSO toward the population value, weighted by each
            // customer's volume. A customer with little volume is pulled mostly to the average
            // before the percentiles are taken.
            Shrink(rated, a => a.Margin, a => a.Net, (a, v) => a.AMargin = v, avgMargin);
            Shrink(rated, a => a.RetPct, a => a.Sale, (a, v) => a.ARet = v, avgRet);
            Shrink(rated, a => a.Dso, a => a.TaxAll, (a, v) => a.ADso = v, avgDso);
            // Percentiles from 0 to 100 where higher is always better. Returns ratio and DSO are
            // ranked with lowerBetter, so the lowest value scores highest. Customers with no value
            // for a metric keep −1.
            Pctl(rated, a => a.Net, (a, v) => a.PSales = v, false);
            Pctl(rated, a => a.Profit, (a, v) => a.PProfit = v, false);
            Pctl(rated, a => a.AMargin, (a, v) => a.PMargin = v, false);
            Pctl(rated, a => (double)a.Days, (a, v) => a.PFreq = v, false);
            Pctl(rated, a => a.ARet, (a, v) => a.PRet = v, true);
            Pctl(rated, a => a.ADso, (a, v) => a.PPay = v, true);

            // The score is the weighted mean of the available percentiles. For example, if margin
            // is missing, the other five weights sum to 90 and each counts as weight / 90.
            foreach (RAgg agg in rated)
            {
                double w = 0d;
                double s = 0d;
                // Percentiles below zero mean no value and are skipped, so they add neither points
                // nor weight.
                Action<double, double> up = (p, wt) =>
                {
                    if (p >= 0d)
                    {
                        s += p * wt;
                        w += wt;
                    }
                };
                up(agg.PSales, WSales);
                up(agg.PProfit, WProfit);
                up(agg.PMargin, WMargin);
                up(agg.PFreq, WFreq);
                up(agg.PRet, WRet);
                up(agg.PPay, WPay);
                agg.Score = w > 0d ? s / w : 0d;
            }

            // Scores are compared at 4 decimals, so near-equal scores fall through to higher net
            // sales and then to the lower account id. This keeps the ranking stable.
            List<RAgg> ordered = rated.OrderByDescending(a => Math.Round(a.Score, 4)).ThenByDescending(a => a.Net).ThenBy(a => a.Aid).ToList();
            res.Count = ordered.Count;
            for (int idx = 0; idx < ordered.Count; idx++)
            {
                RAgg agg = ordered[idx];
                string[] nm;
                names.TryGetValue(agg.Aid, out nm);
                res.Customers.Add(new CusRateRow
                {
                    Rank = idx + 1,
                    Aid = agg.Aid,
                    No = nm != null ? nm[0] : "",
                    Name = nm != null ? c.Nm(nm[1], nm[2]) : "#" + agg.Aid.ToString(CultureInfo.InvariantCulture),
                    Score = R2(agg.Score),
                    Grade = GradeOf(agg.Score),
                    GradeText = GradeText(agg.Score, ar),
                    Me = agg.Aid == aid,
                    Net = R2(agg.Net),
                    Profit = showProfit ? R2(agg.Profit) : 0d,
                    Margin = showProfit ? R2(agg.Margin.GetValueOrDefault()) : 0d,
                    Invoices = agg.Inv,
                    Days = agg.Days,
                    RetPct = R2(agg.RetPct.GetValueOrDefault()),
                    Balance = R2(agg.Bal),
                    Dso = agg.Dso.HasValue ? Math.Round(agg.Dso.Value, 0) : -1d
                });
            }

            // The chosen customer may be missing from the rated set, for example when it had no
            // sales in the period. Customers and Count are still returned, but Rated is false.
            RAgg me = ordered.FirstOrDefault(a => a.Aid == aid);
            if (me == null)
            {
                res.Rated = false;
                res.Message = ar ? "لم يشترِ العميل في الفترة، فلا تقييم له فيها." : "The customer bought nothing in the period, so it has no rating for it.";
                return res;
            }
            res.Rated = true;
            res.Rank = ordered.IndexOf(me) + 1;
            res.Score = R2(me.Score);
            res.Grade = GradeOf(me.Score);
            res.GradeText = GradeText(me.Score, ar);
            // Percent of the other rated customers ranked below this one. For example, rank 3 of
            // 11 gives (11 − 3) / 10 = 80. A lone customer gets 100.
            res.Better = R2(res.Count > 1 ? (double)(res.Count - res.Rank) / (res.Count - 1) * 100d : 100d);
            // Sum of the weights of the metrics this customer has. Scaling by it makes each
            // metric's Points add up to its Score.
            double wSum = (me.PSales >= 0d ? WSales : 0d) + (me.PProfit >= 0d ? WProfit : 0d) + (me.PMargin >= 0d ? WMargin : 0d) + (me.PFreq >= 0d ? WFreq : 0d) + (me.PRet >= 0d ? WRet : 0d) + (me.PPay >= 0d ? WPay : 0d);

            // Adds one metric card with its value, the population benchmark, percentile, weight
            // share and points. The value is rounded to whole days for fmt "d" and to 2 decimals
            // otherwise. A metric with no value or no percentile is marked Na and gets no points
            // or level.
            Action<string, string, string, string, string, double, double?, double, double, bool, string> addMetric = (key, nameAr, nameEn, hintAr, hintEn, wt, val, avg, pct, lower, fmt) =>
            {
                var m = new CusRateMetric
                {
                    Key = key,
                    Name = ar ? nameAr : nameEn,
                    Hint = ar ? hintAr : hintEn,
                    LowerBetter = lower,
                    Fmt = fmt,
                    Na = !val.HasValue || pct < 0d,
                    Value = fmt == "d" ? Math.Round(val.GetValueOrDefault(), 0) : R2(val.GetValueOrDefault()),
                    All = fmt == "d" ? Math.Round(avg, 0) : R2(avg)
                };
                if (!m.Na)
                {
                    m.Pct = R2(pct);
                    m.Weight = wSum > 0d ? R2(wt / wSum * 100d) : 0d;
                    m.Points = wSum > 0d ? R2(pct * wt / wSum) : 0d;
                    // Percentiles of 75 and above count as strong, 40 to under 75 as average, and
                    // below 40 as weak.
                    m.Level = pct >= 75d ? "hi" : pct >= 40d ? "mid" : "lo";
                    m.LevelText = pct >= 75d ? (ar ? "قوي" : "Strong") : pct >= 40d ? (ar ? "متوسط" : "Average") : (ar ? "ضعيف" : "Weak");
                }
                else
                {
                    m.LevelText = ar ? "لا ينطبق" : "N/A";
                }
                // Profit and margin are still computed and counted in the score, but their
                // displayed numbers are zeroed and marked hidden when profit may not be shown.
                if ((key == "profit" || key == "margin") && !showProfit)
                {
                    m.Hidden = true;
                    m.Value = m.All = m.Pct = m.Points = 0d;
                    m.Level = null;
                    m.LevelText = ar ? "مخفي" : "Hidden";
                }
                res.Metrics.Add(m);
            };

            // Sales, profit and frequency are compared with the plain per-customer mean. Margin,
            // returns ratio and DSO use the pooled benchmarks from above.
            int counted = rated.Count;
            addMetric("sales", "صافي المبيعات", "Net sales", "المبيع − المرتجع قبل الضريبة؛ المقارنة بمتوسط العميل", "Sales − returns before VAT; compared with the average customer", WSales, me.Net, counted > 0 ? totalNet / counted : 0d, me.PSales, false, "m");
            addMetric("profit", "الربح", "Profit", "ربح فواتيره بعد طرح ربح المرتجع؛ المقارنة بمتوسط العميل", "Profit of its invoices after the returns profit; compared with the average customer", WProfit, me.Profit, counted > 0 ? totalProfit / counted : 0d, me.PProfit, false, "m");
            addMetric("margin", "هامش الربح", "Profit margin", "الربح ÷ صافي المبيعات", "Profit ÷ net sales", WMargin, me.Margin, avgMargin, me.PMargin, false, "p");
            addMetric("freq", "تكرار الشراء", "Purchase frequency", "عدد الأيام التي اشترى فيها في الفترة؛ المقارنة بمتوسط العميل", "Days with a purchase in the period; compared with the average customer", WFreq, me.Days, counted > 0 ? (double)rated.Sum(a => a.Days) / counted : 0d, me.PFreq, false, "n");
            addMetric("ret", "نسبة المرتجع", "Returns ratio", "المرتجع ÷ المبيع؛ الأقل أفضل", "Returns ÷ sales; lower is better", WRet, me.RetPct, avgRet, me.PRet, true, "p");
            addMetric("pay", "سرعة السداد", "Payment speed", "أيام الذمة: رصيده المدين في نهاية الفترة ÷ متوسط مبيعاته اليومية مع الضريبة؛ الأقل أفضل", "Days receivable: debit balance at the period end ÷ average daily sales with VAT; lower is better", WPay, me.Dso, avgDso, me.PPay, true, "d");

            // The previous-window comparison is skipped when that window starts more than a week
            // before the first recorded sale, since part of it would fall before any data.
            bool prevPartial = dataStart.HasValue && prevFrom < dataStart.Value.AddDays(-7d);
            Manage(res, me, ar, showProfit, limit, cdays, lastRcpt, to, prevPartial);
            return res;
        }

        /// <summary>
        /// Writes severity-tagged notes and action recommendations from the rating, balance, credit
        /// card, last payment and growth. Everything is composed in the chosen language. Numbers in
        /// Arabic text are wrapped in direction marks.
        /// </summary>
        private static void Manage(CusRateResult res, RAgg me, bool ar, bool showProfit, double limit, int cdays, DateTime? lastRcpt, DateTime to, bool prevPartial)
        {
            Func<string, string, string> tr = (a, e) => ar ? a : e;
            // Wraps non-empty text in LRM…RLM only for Arabic, so numbers keep their left-to-right
            // order inside right-to-left sentences.
            Func<string, string> ltr = x => ar && !string.IsNullOrEmpty(x) ? LRM + x + RLM : x;
            Func<double, string> money = v => ltr(v.ToString("#,##0", CultureInfo.InvariantCulture));
            Func<double, string> num = v => ltr(v.ToString("#,##0.##", CultureInfo.InvariantCulture));
            // Prints the absolute value, so a drop of −40 shows as "40%" and the sentence wording
            // carries the direction.
            Func<double, string> pct = v => ltr(Math.Abs(v).ToString("0.#", CultureInfo.InvariantCulture) + "%");
            // Arabic counting forms: 1 and 2 have their own words. Counts whose last two digits
            // are 3 to 10 take the plural noun, so 103 behaves like 3. All other counts take the
            // singular accusative.
            Func<int, string> daysAr = x =>
            {
                switch (x)
                {
                    case 2:
                        return "يومين";
                    case 1:
                        return "يوماً واحداً";
                }
                return ltr(x.ToString("#,##0", CultureInfo.InvariantCulture)) + (x % 100 >= 3 && x % 100 <= 10 ? " أيام" : " يوماً");
            };
            Action<string, string> note = (sev, t) => res.Notes.Add(new CusRateNote { Sev = sev, Text = t });
            Dictionary<string, CusRateMetric> byKey = res.Metrics.ToDictionary(m => m.Key);
            // A metric is strong or weak only when it exists, has a value, is not hidden and has
            // level hi or lo. A hidden profit metric therefore never triggers advice.
            Func<string, bool> strong = k => byKey.ContainsKey(k) && !byKey[k].Na && !byKey[k].Hidden && byKey[k].Level == "hi";
            Func<string, bool> weak = k => byKey.ContainsKey(k) && !byKey[k].Na && !byKey[k].Hidden && byKey[k].Level == "lo";

            // Thresholds on Better: 90 and above is among the best, 50 to 90 is the upper half,
            // and below 50 is the lower half.
            string standing = res.Better >= 90d
                ? tr("من أفضل العملاء في الفترة: أفضل من " + pct(res.Better) + " منهم.", "Among the best customers in the period: better than " + pct(res.Better) + " of them.")
                : res.Better >= 50d
                    ? tr("في النصف الأعلى من العملاء: أفضل من " + pct(res.Better) + " منهم.", "In the upper half of the customers: better than " + pct(res.Better) + " of them.")
                    : tr("في النصف الأدنى من العملاء: أفضل من " + pct(res.Better) + " منهم فقط.", "In the lower half of the customers: better than only " + pct(res.Better) + " of them.");
            note(res.Grade == "ex" || res.Grade == "vg" ? "good" : res.Grade == "wk" ? "bad" : "info",
                tr("التقييم «" + res.GradeText + "» بدرجة " + num(res.Score) + " من 100، والترتيب " + res.Rank.ToString() + " من " + ltr(res.Count.ToString(CultureInfo.InvariantCulture)) + ". ",
                   "Rated " + res.GradeText + " with " + num(res.Score) + " of 100, ranked " + res.Rank.ToString() + " of " + res.Count.ToString() + ". ") + standing);

            // Lists the metrics with strong and weak levels, each with its percentile, e.g. "Net
            // sales (82%)".
            List<string> strengths = res.Metrics.Where(m => !m.Na && !m.Hidden && m.Level == "hi").Select(m => m.Name + " (" + pct(m.Pct) + ")").ToList();
            List<string> weaknesses = res.Metrics.Where(m => !m.Na && !m.Hidden && m.Level == "lo").Select(m => m.Name + " (" + pct(m.Pct) + ")").ToList();
            if (strengths.Count > 0)
            {
                note("good", tr("نقاط قوته: " + string.Join("، ", strengths) + ".", "Strengths: " + string.Join(", ", strengths) + "."));
            }
            if (weaknesses.Count > 0)
            {
                note("warn", tr("نقاط ضعفه: " + string.Join("، ", weaknesses) + ".", "Weaknesses: " + string.Join(", ", weaknesses) + "."));
            }

            double bal = me.Bal;
            if (bal > 0.005)
            {
                // A positive limit of at most 1 is read as a card that allows no credit. Otherwise
                // a balance over the limit is bad, and one at 80% or more is a warning. For
                // example, limit 10000 and balance 8500 gives a warning.
                if (limit > 0d && limit <= 1d)
                {
                    note("bad", tr("بطاقته لا تسمح بالبيع الآجل (حد الائتمان " + money(limit) + ") ورصيده مدين " + money(bal) + ".", "The card allows no credit (limit " + money(limit) + ") yet the balance is " + money(bal) + "."));
                }
                else if (limit > 0d && bal > limit)
                {
                    note("bad", tr("تجاوز حد الائتمان: الرصيد " + money(bal) + " والحد " + money(limit) + ".", "Over the credit limit: balance " + money(bal) + " vs limit " + money(limit) + "."));
                }
                else if (limit > 0d && bal >= limit * 0.8)
                {
                    note("warn", tr("اقترب من حد الائتمان: الرصيد " + money(bal) + " من " + money(limit) + ".", "Close to the credit limit: " + money(bal) + " of " + money(limit) + "."));
                }
                if (!lastRcpt.HasValue)
                {
                    note("warn", tr("لم يُسجَّل له أي سند قبض ورصيده مدين " + money(bal) + ".", "No receipt on record while owing " + money(bal) + "."));
                }
                else
                {
                    // Days from the last payment to the period end. Over 60 is a warning and over
                    // 120 is bad, and both only while the customer owes money.
                    int ago = (to - lastRcpt.Value).Days;
                    if (ago > 60)
                    {
                        note(ago > 120 ? "bad" : "warn", tr("آخر دفعة منه قبل " + daysAr(ago) + " (" + ltr(Iso(lastRcpt.Value)) + ") ورصيده مدين " + money(bal) + ".", "Last payment " + ago.ToString() + " days ago (" + Iso(lastRcpt.Value) + ") while owing " + money(bal) + "."));
                    }
                }
                // Flags slow payment when DSO exceeds 1.5 times the agreed term. For example, a
                // 30-day term with a DSO of 50 triggers it, while 45 does not.
                if (me.Dso.HasValue && cdays > 0 && me.Dso.Value > cdays * 1.5)
                {
                    note("warn", tr("يحتاج نحو " + daysAr((int)Math.Round(me.Dso.Value)) + " لسداد ما يشتريه، ومدته الائتمانية " + daysAr(cdays) + ".", "Takes about " + Math.Round(me.Dso.Value).ToString() + " days to pay for purchases against a " + cdays.ToString() + "-day term."));
                }
            }
            else if (bal < -0.005)
            {
                note("info", tr("رصيده دائن " + money(-bal) + " (له مبلغ لدينا).", "Credit balance of " + money(-bal) + " (we owe the customer)."));
            }
            else
            {
                note("good", tr("لا ذمة عليه في نهاية الفترة.", "Nothing owed at the end of the period."));
            }

            double change = 0d;
            // Growth is compared only against a previous window with real sales that lies inside
            // the data. For example, previous 10000 and current 6000 give −40%, a warning, since
            // only −60% or lower is bad.
            bool comparable = me.PrevNet > 0.005 && !prevPartial;
            if (comparable)
            {
                change = (me.Net - me.PrevNet) / me.PrevNet * 100d;
                if (change >= 30d)
                {
                    note("good", tr("نمت مشترياته " + pct(change) + " عن الفترة السابقة بالطول نفسه (" + money(me.Net) + " مقابل " + money(me.PrevNet) + ").", "Purchases grew " + pct(change) + " vs the previous period of the same length (" + money(me.Net) + " vs " + money(me.PrevNet) + ")."));
                }
                else if (change <= -30d)
                {
                    note(change <= -60d ? "bad" : "warn", tr("تراجعت مشترياته " + pct(change) + " عن الفترة السابقة بالطول نفسه (" + money(me.Net) + " مقابل " + money(me.PrevNet) + ").", "Purchases fell " + pct(change) + " vs the previous period of the same length (" + money(me.Net) + " vs " + money(me.PrevNet) + ")."));
                }
            }
            // A returns ratio of 10% or more warns, and 20% or more is bad. This uses the raw
            // ratio, not the shrunk one.
            if (me.RetPct.HasValue && me.RetPct.Value >= 10d)
            {
                note(me.RetPct.Value >= 20d ? "bad" : "warn", tr("نسبة مرتجعه مرتفعة: " + pct(me.RetPct.Value) + " من مبيعاته.", "High returns: " + pct(me.RetPct.Value) + " of sales."));
            }
            // Profit notes appear only when profit may be shown and there are net sales. A loss
            // comes first, then a margin under 5%, then a margin of 90% or more.
            if (showProfit && me.Net > 0.005)
            {
                if (me.Profit < 0d)
                {
                    note("bad", tr("البيع له بخسارة: الربح " + money(me.Profit) + ".", "Sold at a loss: profit " + money(me.Profit) + "."));
                }
                else if (me.Margin.HasValue && me.Margin.Value < 5d)
                {
                    note("warn", tr("هامش ربحه منخفض: " + pct(me.Margin.Value) + ".", "Low margin: " + pct(me.Margin.Value) + "."));
                }
                else if (me.Margin.HasValue && me.Margin.Value >= 90d)
                {
                    note("info", tr("هامش " + pct(me.Margin.Value) + " غير طبيعي؛ غالباً كلفة بعض أصنافه غير مسجّلة، فالربح هنا غير موثوق.", "A " + pct(me.Margin.Value) + " margin is abnormal; item costs are probably missing, so this profit is unreliable."));
                }
            }

            List<string> recs = res.Recs;
            // Advice is collected in res.Recs. Each rule adds at most one line, and a fixed line
            // is added when none applies.
            if (bal > 0.005 && limit > 1d && bal > limit)
            {
                recs.Add(tr("لا تُصدر له فواتير آجلة جديدة قبل دفعة تعيد الرصيد تحت الحد (" + money(limit) + ").", "Issue no new credit invoices until a payment brings the balance under the limit (" + money(limit) + ")."));
            }
            // Slow payment with strong sales or profit gets a payment-plan recommendation.
            // Otherwise slow payment alone gets a collection recommendation.
            if (weak("pay") && (strong("sales") || strong("profit")))
            {
                recs.Add(tr("قيمته عالية لكن سداده بطيء: اربط البيع الآجل له بجدول سداد واضح، ولا ترفع حده الائتماني قبل انتظام الدفع.", "High value but slow to pay: tie credit sales to a clear payment plan and do not raise the credit limit until payments are regular."));
            }
            else if (weak("pay"))
            {
                recs.Add(tr("سداده أبطأ من أغلب العملاء: تابع تحصيل رصيده (" + money(Math.Max(0d, bal)) + ") وقلّل البيع الآجل له.", "Pays slower than most customers: follow up on the balance (" + money(Math.Max(0d, bal)) + ") and reduce credit sales."));
            }
            // A customer who owes money but has no positive credit limit on the card is advised to
            // get a limit set.
            if (bal > 0.005 && limit <= 0d)
            {
                recs.Add(tr("حدّد له حد ائتمان ومدة سداد في بطاقته ليُراقَب تلقائياً.", "Set a credit limit and payment term on the card so it is monitored."));
            }
            // A thin-margin recommendation needs enough volume: the sales level must be strong or
            // average.
            if (showProfit && weak("margin"))
            {
                if (strong("sales") || byKey.ContainsKey("sales") && byKey["sales"].Level == "mid")
                {
                    recs.Add(tr("يشتري كثيراً بهامش ضعيف: راجع أسعاره والخصومات الممنوحة له.", "Buys a lot at a thin margin: review its prices and discounts."));
                }
            }
            if (weak("ret"))
            {
                recs.Add(tr("حلّل أسباب مرتجعاته (جودة، كميات، أخطاء توريد) قبل الطلبات القادمة.", "Analyse the reasons for its returns (quality, quantities, supply errors) before the next orders."));
            }
            // A sharp drop takes priority over the irregular-buying advice, which is given only
            // when sales are not strong.
            if (comparable && change <= -30d)
            {
                recs.Add(tr("اتصل به لمعرفة سبب تراجع مشترياته، وقدّم عرضاً على أصنافه المعتادة.", "Call to learn why purchases dropped and offer a deal on the usual items."));
            }
            else if (weak("freq") && !strong("sales"))
            {
                recs.Add(tr("تعامله متقطع: ذكّره بأصنافه المعتادة أو اعرض عليه عرضاً يشجّع تكرار الشراء.", "Buys irregularly: remind it of its usual items or offer a deal that encourages repeat purchases."));
            }
            // Top grades are called key customers only when payment speed is not weak.
            if ((res.Grade == "ex" || res.Grade == "vg") && !weak("pay"))
            {
                recs.Add(tr("عميل مهم: حافظ عليه بأولوية في الخدمة والتوريد، ويمكن دراسة خصم كمية أو رفع حد الائتمان.", "A key customer: keep it with priority service and supply; consider a volume discount or a higher credit limit."));
            }
            if (recs.Count == 0)
            {
                recs.Add(tr("لا إجراء عاجل: وضعه مستقر، واستمر في المتابعة الدورية.", "No urgent action: stable; keep the regular follow-up."));
            }
        }

        /// <summary>
        /// Shrinks each value toward avg with the median basis as a prior weight: (value × basis +
        /// avg × median) / (basis + median). For example, a margin of 40 on net 2000, with a median
        /// net of 10000 and avg 20, becomes (80000 + 200000) / 12000 ≈ 23.33. Null values stay
        /// null.
        /// </summary>
        private static void Shrink(List<RAgg> set, Func<RAgg, double?> get, Func<RAgg, double> basis, Action<RAgg, double?> put, double avg)
        {
            // The median is taken only over customers with a value and a positive basis. A
            // negative basis counts as 0 weight below.
            List<double> bases = set.Where(a => get(a).HasValue && basis(a) > 0d).Select(basis).OrderBy(x => x).ToList();
            // Median of the sorted bases. With an even count it is the mean of the two middle
            // values, e.g. [2, 4, 6, 8] gives 5.
            double median = bases.Count == 0 ? 0d : bases.Count % 2 == 1 ? bases[bases.Count / 2] : (bases[bases.Count / 2 - 1] + bases[bases.Count / 2]) / 2d;
            foreach (RAgg agg in set)
            {
                double? value = get(agg);
                if (!value.HasValue)
                {
                    put(agg, null);
                }
                else
                {
                    double weight = Math.Max(0d, basis(agg));
                    // When basis and median are both 0 there is no weight to blend with, so the
                    // raw value is kept.
                    put(agg, weight + median > 0d ? (value.Value * weight + avg * median) / (weight + median) : value.Value);
                }
            }
        }

        /// <summary>
        /// Assigns mid-rank percentiles on values rounded to 4 decimals: (count better + half the
        /// ties) / (n − 1) × 100. For example, values [5, 10, 10, 20] give 0, 50, 50 and 100. A
        /// single value gets 50. Rows without a value are not touched and keep their −1.
        /// </summary>
        private static void Pctl(List<RAgg> set, Func<RAgg, double?> get, Action<RAgg, double> put, bool lowerBetter)
        {
            // Rounding before sorting makes values that differ only by floating noise count as
            // ties.
            var sorted = set.Where(a => get(a).HasValue).Select(a => new { Row = a, Value = Math.Round(get(a).Value, 4) }).OrderBy(x => x.Value).ToList();
            int count = sorted.Count;
            int start = 0;
            while (start < count)
            {
                int end = start;
                while (end + 1 < count && sorted[end + 1].Value == sorted[start].Value)
                {
                    end++;
                }
                // below and above count the rows outside the tie group. lowerBetter counts the
                // rows above as beaten, so the smallest value ranks highest.
                int below = start;
                int ties = end - start;
                int above = count - 1 - end;
                int better = lowerBetter ? above : below;
                for (int j = start; j <= end; j++)
                {
                    put(sorted[j].Row, count <= 1 ? 50d : (better + 0.5 * ties) / (count - 1) * 100d);
                }
                start = end + 1;
            }
        }

        /// <summary>
        /// Grade codes by score: 80 and above "ex", 65 "vg", 50 "gd", 35 "ok", below that "wk".
        /// GradeText must use the same thresholds, and Manage picks note severity from these codes.
        /// </summary>
        private static string GradeOf(double s)
        {
            if (s >= 80d)
            {
                return "ex";
            }
            if (s >= 65d)
            {
                return "vg";
            }
            if (s >= 50d)
            {
                return "gd";
            }
            if (s >= 35d)
            {
                return "ok";
            }
            return "wk";
        }

        /// <summary>
        /// Display text for the same bands as GradeOf, in the chosen language.
        /// </summary>
        private static string GradeText(double s, bool ar)
        {
            if (s >= 80d)
            {
                return ar ? "ممتاز" : "Excellent";
            }
            if (s >= 65d)
            {
                return ar ? "جيد جداً" : "Very good";
            }
            if (s >= 50d)
            {
                return ar ? "جيد" : "Good";
            }
            if (s >= 35d)
            {
                return ar ? "مقبول" : "Fair";
            }
            return ar ? "ضعيف" : "Weak";
        }

        /// <summary>
        /// Per-call query context: the language, flags for which temp tables exist, and the column
        /// sets. Its members compose the SQL fragments that the report queries concatenate. They
        /// assume alias s for tblSaleInvoice and m for tblMatMoves.
        /// </summary>
        private sealed class Ctx
        {
            public bool Ar;
            public bool NoteTbl;
            public bool InvTbl;
            public bool Dn;
            public HashSet<string> Mv = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Si = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Ed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Tp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Document types included. Sales and returns are always included, and type-43 notes
            /// only when they are in #dn, which needs c.Dn.
            /// </summary>
            public string Types(string alias)
            {
                if (!Dn)
                {
                    return alias + ".IType IN (22,23)";
                }
                return "(" + alias + ".IType IN (22,23) OR (" + alias + ".IType = 43 AND EXISTS (SELECT 1 FROM #dn dn WHERE dn.IID = " + alias + ".IID)))";
            }

            /// <summary>
            /// The "sale side" of sums and counts: type 22, plus type 43 when notes are included.
            /// Returns (23) are handled separately by callers.
            /// </summary>
            public string IsSale(string alias)
            {
                return Dn ? alias + ".IType IN (22,43)" : alias + ".IType = 22";
            }

            /// <summary>
            /// Line-level type filter. With notes it also applies the header Types filter on s, so
            /// that only unbilled notes' lines count.
            /// </summary>
            public string LineTypes
            {
                get { return Dn ? "m.IType IN (22,23,43) AND " + Types("s") : "m.IType IN (22,23)"; }
            }

            public string M(string col)
            {
                return MA("m", col);
            }

            /// <summary>
            /// An existing column becomes ISNULL(alias.col,0). A missing one becomes the literal 0,
            /// so sums and comparisons still run and treat it as zero.
            /// </summary>
            public string MA(string alias, string col)
            {
                return Mv.Contains(col) ? "ISNULL(" + alias + "." + col + ",0)" : "0";
            }

            public string SI(string col)
            {
                return Si.Contains(col) ? "ISNULL(s." + col + ",0)" : "0";
            }

            /// <summary>
            /// Prefers the name in the report language and falls back to the other one. Null names
            /// count as empty.
            /// </summary>
            public string Nm(string arName, string enName)
            {
                arName = (arName ?? "").Trim();
                enName = (enName ?? "").Trim();
                if (Ar)
                {
                    return arName.Length > 0 ? arName : enName;
                }
                return enName.Length > 0 ? enName : arName;
            }

            /// <summary>
            /// SQL expression for the customer an invoice belongs to. A CSAid that is a directory
            /// customer wins. Otherwise a sale whose debit account is not a customer but that
            /// points to a note takes the note's customer, CSAid first, falling back to the debit
            /// account. Otherwise returns use the credit account and everything else the debit
            /// account. Requires #cc.
            /// </summary>
            public string Key
            {
                get
                {
                    string key = "CASE WHEN s.IType = 23 THEN s.AIDcredit ELSE s.AIDdebt END";
                    // This branch uses the referenced note (IType 43) to attribute a sale invoiced
                    // to a non-customer account.
                    if (Si.Contains("DRNoteID"))
                    {
                        key = "CASE WHEN s.IType = 22 AND ISNULL(s.DRNoteID,0) > 0 AND NOT EXISTS (SELECT 1 FROM #cc x WHERE x.AID = s.AIDdebt) THEN ISNULL((SELECT TOP 1 x.AID FROM tblSaleInvoice n JOIN #cc x ON x.AID = " + (Si.Contains("CSAid") ? "n.CSAid OR x.AID = " : "") + "n.AIDdebt WHERE n.IID = s.DRNoteID AND n.IType = 43 ORDER BY " + (Si.Contains("CSAid") ? "CASE WHEN x.AID = n.CSAid THEN 0 ELSE 1 END" : "x.AID") + "), s.AIDdebt) ELSE " + key + " END";
                    }
                    // Without a CSAid column the condition is "1 = 0", so the outer CASE always
                    // falls to key.
                    return "CASE WHEN " + (Si.Contains("CSAid") ? "EXISTS (SELECT 1 FROM #cc x WHERE x.AID = s.CSAid)" : "1 = 0") + " THEN s.CSAid ELSE " + key + " END";
                }
            }

            /// <summary>
            /// Invoice filter for the current customer. It is a cheap lookup in #ci once PartyAsync
            /// has filled it, and otherwise the full expression.
            /// </summary>
            public string Mine
            {
                get { return InvTbl ? "EXISTS (SELECT 1 FROM #ci ci WHERE ci.IID = s.IID AND ci.IType = s.IType)" : MineSql; }
            }

            public string MineSql
            {
                get
                {
                    bool hasCs = Si.Contains("CSAid");
                    return "(s.AIDdebt = @aid OR s.AIDcredit = @aid" + (hasCs ? " OR s.CSAid = @aid" : "") + (NoteTbl ? " OR EXISTS (SELECT 1 FROM #cn cn WHERE cn.IID = s.DRNoteID)" : "") + ") AND (" + Key + ") = @aid";
                }
            }

            public string Net
            {
                get { return "(ISNULL(s.Total,0) - ISNULL(s.Dis,0))"; }
            }

            /// <summary>
            /// Line discount percentage as the sum of the two discount columns. A missing column
            /// contributes 0.
            /// </summary>
            public string Disc
            {
                get { return "(" + M("Dis") + " + " + M("Dis2") + ")"; }
            }

            /// <summary>
            /// Lines that count as sales: the right types, not deleted on either the line or the
            /// header, counted per Counted, and MKind not 11.
            /// </summary>
            public string SaleLine
            {
                get { return LineTypes + " AND " + M("IsDelete") + " = 0 AND " + Counted + " AND " + M("MKind") + " <> 11 AND ISNULL(s.IsDelete,0) = 0"; }
            }

            /// <summary>
            /// A line is counted unless it is flagged IIgnore, and a flagged line still counts when
            /// it references a delivery note.
            /// </summary>
            public string Counted
            {
                get { return "(" + M("IIgnore") + " = 0 OR " + M("DRNoteID") + " <> 0)"; }
            }

            /// <summary>
            /// Line net before tax: quantity × price × (1 − discount %). For example, 3 × 50 with
            /// 10% gives 135.
            /// </summary>
            public string LineNet
            {
                get { return "(ISNULL(m.Quant,0) * ISNULL(m.LPrice,0) * (1 - " + Disc + " / 100.0))"; }
            }

            public string SBranch
            {
                get { return " AND (@b = 0 OR ISNULL(s.BranchID,0) = @b)"; }
            }
        }

        /// <summary>
        /// Per-customer accumulator for the rating: raw sums from SQL, derived ratios, shrunk
        /// values (A*), percentiles (P*) and the final score.
        /// </summary>
        private sealed class RAgg
        {
            public int Aid;
            public double Sale;
            public double Ret;
            public double SaleP;
            public double RetP;
            public double TaxAll;
            public double PrevNet;
            public double Bal;
            public int Inv;
            public int Days;
            public double Net;
            public double Profit;
            public double? Margin;
            public double? RetPct;
            public double? Dso;
            public double? AMargin;
            public double? ARet;
            public double? ADso;
            public double Score;
            /// <summary>
            /// −1 marks "no percentile". Pctl overwrites it only for customers with a value, and
            /// the score, wSum and Na checks all test for ≥ 0.
            /// </summary>
            public double PSales = -1d;
            public double PProfit = -1d;
            public double PMargin = -1d;
            public double PFreq = -1d;
            public double PRet = -1d;
            public double PPay = -1d;
        }
    }
}
