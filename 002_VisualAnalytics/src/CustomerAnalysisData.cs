/*
 * Builds a customer analytics report from a company's SQL Server database: per-customer sales,
 * returns, profit, ledger balance, debt aging, purchase rhythm, recency, frequency and value
 * quintiles, a status label, a credit-risk score and Arabic or English findings, plus portfolio
 * and per-delegate totals. Both public entry points open one connection and call
 * LoadCustomersAsync, which fills the session temp table #ca with the selected customer accounts.
 * ComputeRowsAsync then runs invoice, ledger and aging queries that join against #ca, and calls
 * Score to classify every row. PortfolioAsync adds a summary; DetailAsync also ranks one customer,
 * loads its monthly series and item split, and builds its findings and actions. A per-request Ctx
 * carries the period, the equally long previous period, language and profit visibility, and gains
 * portfolio thresholds inside ComputeRowsAsync that Score and Summarize read, so that call order
 * must hold.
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
    /// Holds no state between requests except the static Trace hook; per-request state lives in Ctx
    /// and in the #ca temp table of the request's own connection.
    /// </summary>
    public static class CustomerAnalysisData {
        // Optional hook called with the name of each finished stage
        public static Action<string> Trace;
        /// <summary>
        /// An entry's bucket is its age in whole days divided by 15, so bucket 0 holds ages 0 to
        /// 14, bucket 1 holds 15 to 29, and so on.
        /// </summary>
        private const int BucketDays = 15; // aging bucket width in days
        /// <summary>
        /// Aging arrays therefore have MaxBucket + 1 = 26 slots, indexed 0 through 25.
        /// </summary>
        private const int MaxBucket = 25; // last bucket holds everything 375 days and older

        // Keys a sales invoice to its customer: the invoice's sub-account when it is one of the listed customers, otherwise the debit account for sales and the credit account for returns
        private const string CustKey = "CROSS APPLY (SELECT CASE WHEN EXISTS (SELECT 1 FROM #ca x WHERE x.AID = s.CSAid) THEN s.CSAid WHEN s.IType = 22 THEN s.AIDdebt ELSE s.AIDcredit END AS CAID) k JOIN #ca ca ON ca.AID = k.CAID ";

        // Invoice total less its discount
        private const string NetExpr = "(ISNULL(s.Total,0) - ISNULL(s.Dis,0))";

        /// <summary>
        /// ar picks the Arabic or English texts and showProfit keeps or zeroes profit and margin in
        /// every row. Everything runs on one open connection because #ca is a session temp table
        /// that the later queries join against.
        /// </summary>
        public static async Task<CustAnaPortfolio> PortfolioAsync(CustAnaRequest req, bool ar, bool showProfit, string connStr) {
            var ctx = MakeCtx(req, ar, showProfit);
            // Need throws for a blank connection string before any connection object is created.
            using (var conn = new SqlConnection(Need(connStr))) {
                await conn.OpenAsync().ConfigureAwait(false);
                var custs = await LoadCustomersAsync(conn, req, ctx).ConfigureAwait(false);
                // Trace receives the stage names custs, inv, led, age and score as each one
                // finishes.
                if (Trace != null) Trace("custs");
                var rows = await ComputeRowsAsync(conn, custs, ctx).ConfigureAwait(false);
                var sum = Summarize(rows, ctx);
                return new CustAnaPortfolio { Summary = sum, Rows = rows };
            }
        }

        /// <summary>
        /// Computes the whole portfolio, not just one customer, because the quintiles, MinDebt,
        /// PortMargin, the rank and the share all depend on every other row. Returns null when
        /// req.Aid is not among the customers that the branch, delegate and status filters select.
        /// </summary>
        public static async Task<CustAnaDetail> DetailAsync(CustAnaRequest req, bool ar, bool showProfit, string connStr) {
            var ctx = MakeCtx(req, ar, showProfit);
            using (var conn = new SqlConnection(Need(connStr))) {
                await conn.OpenAsync().ConfigureAwait(false);
                var custs = await LoadCustomersAsync(conn, req, ctx).ConfigureAwait(false);
                var rows = await ComputeRowsAsync(conn, custs, ctx).ConfigureAwait(false);
                var row = rows.FirstOrDefault(r => r.Aid == req.Aid);
                if (row == null) return null;

                var d = new CustAnaDetail { Row = row, Summary = Summarize(rows, ctx) };
                // Only customers with positive net sales take part in the ranking. With nets of
                // 500, 300 and 200, the 300 customer gets Rank 2 of RankOf 3 and SharePct 30; a
                // customer with zero or negative net gets Rank 0 and SharePct 0.
                var ranked = rows.Where(r => r.Net > 0).OrderByDescending(r => r.Net).ToList();
                d.RankOf = ranked.Count;
                d.Rank = row.Net > 0 ? ranked.FindIndex(r => r.Aid == row.Aid) + 1 : 0;
                double total = ranked.Sum(r => r.Net);
                d.SharePct = total > 0 && row.Net > 0 ? row.Net / total * 100.0 : 0;

                // MonthsAsync and ItemsAsync must finish before BuildFindings, because ItemsAsync
                // writes d.TopItems and d.Stopped, which the findings and recommendations read.
                d.Months = await MonthsAsync(conn, row.Aid, ctx).ConfigureAwait(false);
                await ItemsAsync(conn, row.Aid, ctx, d).ConfigureAwait(false);
                BuildFindings(row, d, ctx);
                return d;
            }
        }

        /// <summary>
        /// Fixes the reporting window and its comparison window once per request; every query later
        /// reads these dates through Cmd.
        /// </summary>
        private static Ctx MakeCtx(CustAnaRequest req, bool ar, bool showProfit) {
            DateTime today = DateTime.Today;
            DateTime to;
            // When AiDate.ReqDate yields no date for To, the period ends today.
            if (!AiDate.ReqDate(req.To, ar, false, out to)) to = today;
            DateTime from;
            // Default From is three months before To plus one day, so a To on the 15th gives a
            // From on the 16th three months earlier and the span includes both ends.
            if (!AiDate.ReqDate(req.From, ar, true, out from)) from = to.AddMonths(-3).AddDays(1);
            AiDate.CheckOrder(from, to, ar);

            // Inclusive length in days: From equal to To gives 1.
            int len = (to - from).Days + 1;
            // To1 is the exclusive end. PrevTo1 = From and PrevFrom = From minus len, so the
            // previous period has the same number of days and ends the day before From: a 92-day
            // period is compared with the 92 days just before it. Today is the earlier of To and
            // the real date, so aging and days since payment are measured at a past period's end.
            // PayAlert keeps a positive request value up to 3650 and otherwise uses 30.
            return new Ctx {
                Ar = ar, ShowProfit = showProfit, Branch = req.Branch,
                PayAlert = req.PayAlertDays > 0 ? Math.Min(3650, req.PayAlertDays) : 30,
                From = from, To = to, To1 = to.AddDays(1),
                PrevTo1 = from, PrevFrom = from.AddDays(-len),
                Today = to < today ? to : today
            };
        }

        private static bool TryDate(string s, out DateTime d) {
            return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        // The customer list is filtered here already (branch, delegate) so the rest of the queries only aggregate over it
        private static async Task<List<Cust>> LoadCustomersAsync(SqlConnection conn, CustAnaRequest req, Ctx ctx) {
            // Only tblCustSupp rows with MType 1 and a positive AID are candidates; the same where
            // text is used twice below, once to fill #ca and once to read the card columns.
            string where = "c.MType = 1 AND c.AID > 0";
            // With a branch chosen, customers with no branch (null or 0) still match, along with
            // those of that branch.
            if (ctx.Branch > 0) where += " AND (ISNULL(c.BranchId,0) = 0 OR c.BranchId = @b)";
            if (req.Delegate > 0) where += " AND c.MyDelegateID = @d";
            // Not every company database has the status column; without it only "no status" can match at all
            bool hasCard;
            // COL_LENGTH returns NULL for a missing column, which this maps to 0.
            using (var chk = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.tblCustSupp','CustStatus') IS NULL THEN 0 ELSE 1 END", conn))
                hasCard = Convert.ToInt32(await chk.ExecuteScalarAsync().ConfigureAwait(false), CultureInfo.InvariantCulture) == 1;
            // A negative CardStatus adds no filter. With the column present, the customer's status
            // (null read as 0) must equal the request value. Without it every customer reads as 0,
            // so 0 needs no filter and any positive value matches nothing through 1 = 0.
            if (req.CardStatus >= 0) where += hasCard ? " AND ISNULL(c.CustStatus,0) = @cs" : req.CardStatus > 0 ? " AND 1 = 0" : "";

            // Account ids of the selected customers, which the later queries join against
            using (var chk = new SqlCommand("IF OBJECT_ID('tempdb..#ca') IS NOT NULL DROP TABLE #ca; CREATE TABLE #ca (AID int NOT NULL PRIMARY KEY);", conn))
                await chk.ExecuteNonQueryAsync().ConfigureAwait(false);

            // Older company databases do not have the column; then every customer reads as having no legal form
            bool hasLegal;
            using (var chk = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.tblCustSupp','LegalForm') IS NULL THEN 0 ELSE 1 END", conn))
                hasLegal = Convert.ToInt32(await chk.ExecuteScalarAsync().ConfigureAwait(false), CultureInfo.InvariantCulture) == 1;
            // One batch: the INSERT fills #ca with DISTINCT account ids because the primary key
            // rejects duplicates, and the SELECT returns the card columns under the same filter.
            // Missing optional columns become literal 0; City and Phone fall back from an empty
            // first column to the second one.
            string sql = "INSERT INTO #ca (AID) SELECT DISTINCT c.AID FROM tblCustSupp c WHERE " + where
                + "; SELECT c.MID, c.MNo, c.ANa, c.ENa, c.AID, ISNULL(c.MaxBalance,0) AS MaxBalance, ISNULL(c.CDays,0) AS CDays, "
                + " ISNULL(c.MyDelegateID,0) AS DelegId, ISNULL(c.Delegate,'') AS Deleg, c.MDate, "
                + (hasLegal ? " ISNULL(c.LegalForm,0) AS LegalForm, " : " 0 AS LegalForm, ")
                + (hasCard ? " ISNULL(c.CustStatus,0) AS CardStatus, " : " 0 AS CardStatus, ")
                + " ISNULL(NULLIF(c.Tawn,''), ISNULL(c.CityName,'')) AS City, ISNULL(NULLIF(c.Mobil,''), ISNULL(c.Phone,'')) AS Phone, "
                + " ISNULL(c.Mobil,'') AS Mobil, ISNULL(c.Phone,'') AS Tel FROM tblCustSupp c WHERE " + where + " ORDER BY c.ANa";

            var custs = new List<Cust>();
            var seen = new HashSet<int>();
            // All three parameters are always bound even when the where text does not use them, so
            // the SQL can add or drop conditions without touching this block.
            using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 180 }) {
                cmd.Parameters.Add("@b", SqlDbType.Int).Value = ctx.Branch;
                cmd.Parameters.Add("@d", SqlDbType.Int).Value = req.Delegate;
                cmd.Parameters.Add("@cs", SqlDbType.Int).Value = req.CardStatus;
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                    while (await r.ReadAsync().ConfigureAwait(false)) {
                        // Rows arrive in name order, so the seen check below keeps the first name
                        // alphabetically for an account shared by several cards.
                        int aid = I(r, "AID");
                        if (!seen.Add(aid)) continue; // two customers may share one account code; the first one found in name order keeps the account
                        custs.Add(new Cust {
                            Aid = aid, Mid = I(r, "MID"), No = S(r, "MNo"), ArName = S(r, "ANa"), EnName = S(r, "ENa"),
                            Limit = D(r, "MaxBalance"), CDays = I(r, "CDays"), DelegId = I(r, "DelegId"), Deleg = S(r, "Deleg"),
                            City = S(r, "City"), Phone = S(r, "Phone"), Mobile = S(r, "Mobil").Trim(), Tel = S(r, "Tel").Trim(), Created = Dt(r, "MDate"),
                            LegalForm = I(r, "LegalForm"), CardStatus = I(r, "CardStatus")
                        });
                    }
                }
            }

            // An empty free-text delegate field falls back to the employee name behind the delegate id
            var names = new Dictionary<int, string>();
            // Employee rows with Tp 12 supply names for delegate ids.
            using (var cmd = new SqlCommand("SELECT NatID, ANa, ENa FROM tblEmpProf WHERE Tp = 12", conn))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false)) {
                    int id = I(r, "NatID");
                    // Arabic mode takes ANa as is; English mode takes ENa and falls back to ANa
                    // when ENa is blank.
                    string nm = ctx.Ar ? S(r, "ANa") : (S(r, "ENa") != "" ? S(r, "ENa") : S(r, "ANa"));
                    // The first name found for an id wins, and ids of zero or below are ignored.
                    if (id > 0 && !names.ContainsKey(id)) names[id] = nm;
                }
            // Only a blank free-text delegate is replaced; a typed name is kept even when it
            // differs from the employee record.
            foreach (var c in custs)
                if (string.IsNullOrWhiteSpace(c.Deleg) && c.DelegId > 0 && names.ContainsKey(c.DelegId)) c.Deleg = names[c.DelegId];

            // Status names live in their own table, so the list keeps the number and this table provides the label and the color
            if (custs.Any(c => c.CardStatus > 0)) {
                // Maps each status id to a two-element array: the display label, then the colour
                // passed through CustStatusStore.CleanColor.
                var st = new Dictionary<int, string[]>();
                // The IF guard skips the SELECT when the table does not exist, so no rows come
                // back, st stays empty and every positive status on the list is reset to 0 below.
                using (var cmd = new SqlCommand("IF OBJECT_ID('dbo.tblCustStatus','U') IS NOT NULL SELECT SID, ISNULL(ANa,''), ISNULL(ENa,''), ISNULL(Color,'') FROM dbo.tblCustStatus", conn))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false)) {
                        string an = Convert.ToString(r.GetValue(1), CultureInfo.InvariantCulture).Trim();
                        string en = Convert.ToString(r.GetValue(2), CultureInfo.InvariantCulture).Trim();
                        // The label prefers the request language and falls back to the other one
                        // when blank; an id repeated in the table keeps the last row read.
                        st[Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture)] = new[] { ctx.Ar ? (an != "" ? an : en) : (en != "" ? en : an), CustStatusStore.CleanColor(Convert.ToString(r.GetValue(3), CultureInfo.InvariantCulture)) };
                    }
                foreach (var c in custs) {
                    // A status that no longer exists is read as none
                    string[] m;
                    if (c.CardStatus > 0 && st.TryGetValue(c.CardStatus, out m)) { c.CardName = m[0]; c.CardColor = m[1]; } else c.CardStatus = 0;
                }
            }

            // Dialing code from the settings (Face 1, No 314) and the company's ISO country (Face 208, No 19)
            string cc = "", iso2 = "";
            using (var cmd = new SqlCommand("SELECT Face, ISNULL(N_Txt1,'') FROM tblXXInfo WHERE (Face = 1 AND No = 314) OR (Face = 208 AND No = 19)", conn))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false)) {
                    // N_Txt1 is trimmed; the Face 1 row sets the dialing code as is, and any other
                    // row sets the ISO country in upper case so it matches the DialCodes keys.
                    string v = Convert.ToString(r.GetValue(1), CultureInfo.InvariantCulture).Trim();
                    if (Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture) == 1) cc = v; else iso2 = v.ToUpperInvariant();
                }
            if (cc.TrimStart('0', '+').Length == 0) cc = DialCodes.TryGetValue(iso2, out string dc) ? dc : ""; // Without a dialing code in the settings, the company's country supplies it
            // Builds the messaging number Wa for each customer from the combined Phone field,
            // which LoadCustomersAsync already took from the mobile column when set and from the
            // landline otherwise.
            foreach (var c in custs) {
                // Keeps digits only, so spaces, dashes, brackets and a leading + are dropped
                // before the prefix checks.
                string dg = new string((c.Phone ?? "").Where(ch => ch >= '0' && ch <= '9').ToArray());
                bool ld = dg.StartsWith("0") && !dg.StartsWith("00"); // A national number is only dialable worldwide when its code is known; without the code it is left unset rather than guessed wrong
                // NormalizePhone runs only for at least 7 digits, and a national number (single
                // leading 0) also needs a known dialing code. A ten-digit number starting with 0
                // and code 966 becomes 966 followed by its nine remaining digits, 12 digits in
                // all.
                string wa = dg.Length >= 7 && (cc.TrimStart('0', '+').Length > 0 || !ld) ? NormalizePhone(dg, cc) : "";
                // Results outside 8 to 15 digits are cleared; 15 is the longest number the
                // international E.164 format allows.
                c.Wa = wa.Length >= 8 && wa.Length <= 15 ? wa : "";
            }
            return custs;
        }

        /// <summary>
        /// Produces one CustAnaRow per selected customer. Steps: seed the rows from the cards, read
        /// the database's first invoice date for the trend guard, aggregate invoices, aggregate the
        /// ledger, bucket debits by age, apply credits to the buckets, derive ratios, set the
        /// portfolio thresholds on ctx, then Score every row. Rows with no invoices or ledger
        /// entries keep zero amounts and the sentinel values set here.
        /// </summary>
        private static async Task<List<CustAnaRow>> ComputeRowsAsync(SqlConnection conn, List<Cust> custs, Ctx ctx) {
            var rows = new Dictionary<int, CustAnaRow>();
            var created = new Dictionary<int, DateTime?>();
            foreach (var c in custs) {
                created[c.Aid] = c.Created;
                // A value of -1 marks no data for RecencyDays, Dso, AvgGap and LastPayDays, and
                // empty strings mark missing dates; Score and the finding builders test these
                // sentinels, so they must not become 0. TermDays falls back to 30 when the card
                // has no positive credit days, which also keeps later divisions by TermDays away
                // from zero.
                rows[c.Aid] = new CustAnaRow {
                    Aid = c.Aid, Mid = c.Mid, No = c.No, Name = ctx.Ar ? (c.ArName != "" ? c.ArName : c.EnName) : (c.EnName != "" ? c.EnName : c.ArName),
                    Delegate = c.Deleg, DelegId = c.DelegId, City = c.City, Phone = c.Phone, Wa = c.Wa, Mobile = c.Mobile, Tel = c.Tel,
                    CreditLimit = c.Limit, CreditDays = c.CDays, TermDays = c.CDays > 0 ? c.CDays : 30,
                    RecencyDays = -1, Dso = -1, FirstDate = "", LastDate = "", LastReceipt = "",
                    AvgGap = -1, NextDate = "", LastPayDays = -1, CardDate = c.Created.HasValue ? Iso(c.Created.Value) : "",
                    LegalForm = c.LegalForm, LegalFormText = LegalFormText(c.LegalForm, ctx),
                    CardStatus = c.CardStatus, CardStatusName = c.CardName ?? "", CardStatusColor = c.CardColor ?? ""
                };
            }
            // With no customers every query is skipped, so DataStart stays null and PrevPartial
            // false.
            if (rows.Count == 0) return new List<CustAnaRow>();

            // The database can start after the previous period begins; such a period has no comparable figures, so the trend is left out
            using (var cmd = new SqlCommand("SELECT MIN(IDate) FROM tblSaleInvoice WHERE ISNULL(IsDelete,0) = 0 AND IType IN (22,23)", conn) { CommandTimeout = 180 }) {
                // The earliest non-deleted invoice of type 22 or 23 in the whole table, not
                // limited to the branch or to the selected customers.
                var v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                ctx.DataStart = v != null && v != DBNull.Value ? Convert.ToDateTime(v, CultureInfo.InvariantCulture).Date : (DateTime?)null;
                // Seven days of slack: the comparison is dropped only when the previous period
                // starts more than a week before the first invoice. If the first invoice falls 5
                // days after PrevFrom, the trend is still shown.
                ctx.PrevPartial = ctx.DataStart.HasValue && ctx.PrevFrom < ctx.DataStart.Value.AddDays(-7);
            }

            // Half-open ranges [@f, @t1) and [@pf, @pt1) take in every time of day on the last
            // date, because the upper bounds are the day after.
            string invIn = "s.IDate >= @f AND s.IDate < @t1";
            string invPrev = "s.IDate >= @pf AND s.IDate < @pt1";
            // One pass over the selected customers' invoices, keyed to a customer through CustKey,
            // with conditional sums splitting the current period, the previous period and all
            // history up to To. Type 22 is summed as Sales and type 23 as Ret; PrevNet and TotNet
            // count type 22 positive and the other type negative. Prof adds type 22 profit and
            // subtracts type 23 profit in the period. PDays counts distinct calendar days with a
            // type 22 invoice, since DATEDIFF from day 0 turns each date into a whole-day number.
            string qInv = "SELECT k.CAID, "
                + " SUM(CASE WHEN s.IType = 22 AND " + invIn + " THEN " + NetExpr + " ELSE 0 END) AS Sales, "
                + " SUM(CASE WHEN s.IType = 23 AND " + invIn + " THEN " + NetExpr + " ELSE 0 END) AS Ret, "
                + " SUM(CASE WHEN s.IType = 22 AND " + invIn + " THEN 1 ELSE 0 END) AS Cnt, "
                + " SUM(CASE WHEN s.IType = 22 AND " + invIn + " THEN ISNULL(s.Profit,0) WHEN s.IType = 23 AND " + invIn + " THEN -ISNULL(s.Profit,0) ELSE 0 END) AS Prof, "
                + " SUM(CASE WHEN " + invPrev + " THEN (CASE WHEN s.IType = 22 THEN 1 ELSE -1 END) * " + NetExpr + " ELSE 0 END) AS PrevNet, "
                + " SUM(CASE WHEN s.IType = 22 AND " + invPrev + " THEN 1 ELSE 0 END) AS PrevCnt, "
                + " MIN(CASE WHEN s.IType = 22 THEN s.IDate END) AS FirstD, "
                + " MAX(CASE WHEN s.IType = 22 AND s.IDate < @t1 THEN s.IDate END) AS LastD, "
                + " MIN(CASE WHEN s.IType = 22 AND s.IDate < @t1 THEN s.IDate END) AS FirstT, "
                + " COUNT(DISTINCT CASE WHEN s.IType = 22 AND s.IDate < @t1 THEN DATEDIFF(day, 0, s.IDate) END) AS PDays, "
                + " SUM(CASE WHEN s.IDate < @t1 THEN (CASE WHEN s.IType = 22 THEN 1 ELSE -1 END) * " + NetExpr + " ELSE 0 END) AS TotNet "
                + "FROM tblSaleInvoice s " + CustKey
                + "WHERE ISNULL(s.IsDelete,0) = 0 AND s.IType IN (22,23)" + (ctx.Branch > 0 ? " AND s.BranchID = @b" : "") + " GROUP BY k.CAID";

            // Same inclusive length as in MakeCtx; used here to scale the long-run rate to one
            // period.
            int len = (ctx.To - ctx.From).Days + 1;
            var rhythm = new Dictionary<int, double>();
            using (var cmd = Cmd(conn, qInv, ctx))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                while (await r.ReadAsync().ConfigureAwait(false)) {
                    // Only accounts that have a seeded row are filled; any other CAID is skipped.
                    if (!rows.TryGetValue(I(r, "CAID"), out var row)) continue;
                    DateTime? firstT = Dt(r, "FirstT"), lastD = Dt(r, "LastD");
                    // Distinct purchase days up to To, counted over all history rather than just
                    // the period.
                    row.PurchDays = I(r, "PDays");
                    double span = 0;
                    if (firstT.HasValue && lastD.HasValue) {
                        span = (lastD.Value.Date - firstT.Value.Date).Days;
                        // The average gap needs at least three purchase days and a positive span.
                        // First purchase 60 days before the last one with 4 purchase days gives 60
                        // / 3 = 20.0, and NextDate is the last purchase date plus 20 days.
                        if (row.PurchDays >= 3 && span > 0) {
                            row.AvgGap = Math.Round(span / (row.PurchDays - 1), 1);
                            row.NextDate = Iso(lastD.Value.Date.AddDays(Math.Round(row.AvgGap)));
                        }
                    }
                    // The history length pd is at least one period and otherwise the days from the
                    // first purchase to To1. A 91-day period with the first purchase 455 days
                    // before To1 and TotNet 50000 gives a rhythm of 50000 * 91 / 455 = 10000 per
                    // period.
                    int pd = Math.Max(len, firstT.HasValue ? (ctx.To1 - firstT.Value.Date).Days : 0);
                    if (row.PurchDays <= 1) pd = Math.Max(pd, 365); // A single purchase day gives no rate of its own; it is spread over at least a year
                    rhythm[row.Aid] = Math.Max(0, D(r, "TotNet")) * len / pd; // Net sales per period length over all recorded history; the value at risk or lost when the customer stops buying
                    row.Sales = D(r, "Sales");
                    row.Returns = D(r, "Ret");
                    // Net is gross sales less returns in the period, each already net of invoice
                    // discounts through NetExpr.
                    row.Net = row.Sales - row.Returns;
                    row.Invoices = I(r, "Cnt");
                    row.Profit = D(r, "Prof");
                    row.PrevNet = D(r, "PrevNet");
                    // FirstD has no upper date bound in the query, while LastD and FirstT stop at
                    // To.
                    var firstD = Dt(r, "FirstD");
                    var lastD2 = Dt(r, "LastD");
                    if (firstD.HasValue) row.FirstDate = Iso(firstD.Value);
                    if (lastD2.HasValue) {
                        row.LastDate = Iso(lastD2.Value);
                        // Recency is counted from To, not from today, and is clamped at 0.
                        row.RecencyDays = Math.Max(0, (ctx.To.Date - lastD2.Value.Date).Days);
                    }
                }
            }
            if (Trace != null) Trace("inv");

            // Ledger totals per customer account: balance, receipts in the period, last receipt and credit sales over the last 90 days
            string qLed = "SELECT t.AID, "
                + " SUM(CASE WHEN t.Ttype = 1 THEN ISNULL(t.LTotal,0) ELSE 0 END) AS Dr, "
                + " SUM(CASE WHEN t.Ttype = 2 THEN ISNULL(t.LTotal,0) ELSE 0 END) AS Cr, "
                + " SUM(CASE WHEN t.Ttype = 2 AND t.Mtype IN (7,9) AND t.TDate >= @f AND t.TDate < @t1 THEN ISNULL(t.LTotal,0) ELSE 0 END) AS Rcpt, "
                + " MAX(CASE WHEN t.Ttype = 2 AND t.Mtype IN (7,9) THEN t.TDate END) AS LastRcpt, "
                + " SUM(CASE WHEN t.Ttype = 1 AND t.Mtype = 22 AND t.TDate >= @d90 AND t.TDate < @t1 THEN ISNULL(t.LTotal,0) ELSE 0 END) AS Cr90 "
                + "FROM tblTeacher t JOIN #ca ca ON ca.AID = t.AID WHERE t.TDate < @t1 GROUP BY t.AID";

            var cr90 = new Dictionary<int, double>();
            var credits = new Dictionary<int, double>(); // all credit entries, applied oldest first in the aging below
            // Reads one ledger total row per customer account, joined to #ca directly rather than
            // through CustKey; only entries dated before To1 count.
            using (var cmd = Cmd(conn, qLed, ctx))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                while (await r.ReadAsync().ConfigureAwait(false)) {
                    int aid = I(r, "AID");
                    if (!rows.TryGetValue(aid, out var row)) continue;
                    double dr = D(r, "Dr"), cr = D(r, "Cr");
                    // Dr is the Ttype 1 sum and Cr the Ttype 2 sum, so a positive Balance means
                    // the customer owes money; it is rounded to two decimals before any threshold
                    // test.
                    row.Balance = Math.Round(dr - cr, 2);
                    row.Receipts = D(r, "Rcpt");
                    var lr = Dt(r, "LastRcpt");
                    if (lr.HasValue) {
                        row.LastReceipt = Iso(lr.Value);
                        // Days since the last receipt are counted from ctx.Today, the earlier of
                        // To and the real date.
                        row.LastPayDays = Math.Max(0, (ctx.Today - lr.Value.Date).Days);
                    }
                    // Cr90 feeds the collection-days figure below; credits keeps the full credit
                    // total, which is applied against the aging buckets.
                    cr90[aid] = D(r, "Cr90");
                    credits[aid] = cr;
                }
            }
            if (Trace != null) Trace("led");

            // Debit entries by age in 15-day buckets, counted from each entry's date; anything past the last bucket stays in the oldest one
            string qAge = "SELECT t.AID, b.B, SUM(ISNULL(t.LTotal,0)) AS Dr FROM tblTeacher t JOIN #ca ca ON ca.AID = t.AID " +
                "CROSS APPLY (SELECT CASE WHEN DATEDIFF(day, t.TDate, @now) < 0 THEN 0 " +
                "WHEN DATEDIFF(day, t.TDate, @now) / " + BucketDays + " > " + MaxBucket + " THEN " + MaxBucket + " ELSE DATEDIFF(day, t.TDate, @now) / " + BucketDays + " END AS B) b " +
                "WHERE t.Ttype = 1 AND t.TDate < @t1 GROUP BY t.AID, b.B";
            var buckets = new Dictionary<int, double[]>(); // debit entries by aging bucket; the credits applied against them are worked out below
            // Reads the aging query; @now is ctx.Today, so an entry dated after Today but before
            // To1 has a negative age and is placed in bucket 0 by the SQL CASE.
            using (var cmd = Cmd(conn, qAge, ctx))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                while (await r.ReadAsync().ConfigureAwait(false)) {
                    int aid = I(r, "AID");
                    // Each account gets its array on its first aging row; 26 slots cover buckets 0
                    // through MaxBucket.
                    if (!buckets.TryGetValue(aid, out var arr)) { arr = new double[26]; buckets[aid] = arr; }
                    // The index is clamped to 0..MaxBucket a second time so an unexpected bucket
                    // value cannot fall outside the array.
                    arr[Math.Max(0, Math.Min(MaxBucket, I(r, "B")))] += D(r, "Dr");
                }
            }
            if (Trace != null) Trace("age");

            // Aging runs only for a positive balance with at least one debit bucket; the ratios
            // after it run for every row.
            foreach (var row in rows.Values) {
                // Credits pay down the oldest debit buckets first; what is left is the open balance by age
                if (row.Balance > 0.005 && buckets.TryGetValue(row.Aid, out var dbk)) {
                    // Works on a copy so the bucket sums read from the database stay unchanged.
                    var rem = (double[])dbk.Clone();
                    double cred = 0;
                    credits.TryGetValue(row.Aid, out cred);
                    // Walks from bucket 25 down to 0. Buckets of 100 at 0, 200 at 4 and 300 at 7
                    // with 350 of credits leave bucket 7 at 0, bucket 4 at 150 and bucket 0 at
                    // 100.
                    for (int y = MaxBucket; y >= 0 && cred > 0; y--) {
                        double take = Math.Min(rem[y], cred);
                        rem[y] -= take;
                        cred -= take;
                    }
                    row.AgeRem = rem;
                    // Each bucket is classed by its lowest age, bkt * 15. In the example above,
                    // bucket 0 adds 100 to A0 and bucket 4 (60 days) adds 150 to A60.
                    for (int bkt = 0; bkt <= MaxBucket; bkt++) {
                        double left = rem[bkt];
                        if (left <= 0) continue;
                        int days = bkt * BucketDays;
                        if (days < 30) row.A0 += left;
                        else if (days < 60) row.A30 += left;
                        else if (days < 90) row.A60 += left;
                        else if (days < 180) row.A90 += left;
                        else row.A180 += left;
                        // With the default 30-day term, bucket 2 (30 days) and every older bucket
                        // count as overdue; with a 45-day term the first overdue bucket is 3,
                        // since 45 = 3 * 15.
                        if (days >= row.TermDays) row.Overdue += left;
                        if (days >= 90) row.Over90 += left;
                    }
                }
                // Collection days: how many days the balance held now would take to collect at the average daily credit sales over the last 90 days
                double cr;
                // A balance of 9000 with 27000 of Cr90 gives 300 per day and a Dso of 30. Without
                // a positive balance or recent Cr90 sales, Dso keeps its -1 sentinel.
                if (row.Balance > 0.005 && cr90.TryGetValue(row.Aid, out cr) && cr > 0.005)
                    row.Dso = Math.Round(row.Balance / (cr / 90.0), 0);
                // Percent of the credit limit in use; a balance of 9000 against a limit of 12000
                // gives 75.0, and no positive limit gives 0.
                row.LimitUse = row.CreditLimit > 0 ? Math.Round(Math.Max(0, row.Balance) / row.CreditLimit * 100.0, 1) : 0;
                // The margin divides profit by net sales, not gross sales, and is forced to 0
                // below whenever net is zero or negative.
                row.Margin = row.Sales > 0 ? Math.Round(row.Profit / row.Net * 100.0, 1) : 0;
                if (row.Net <= 0) row.Margin = 0;
                // The average invoice uses gross sales over the period's type 22 invoice count, so
                // returns do not lower it.
                row.AvgInvoice = row.Invoices > 0 ? row.Sales / row.Invoices : 0;
                // Returns as a percent of gross sales: 1500 of returns on 10000 of sales gives
                // 15.0.
                row.ReturnPct = row.Sales > 0 ? Math.Round(row.Returns / row.Sales * 100.0, 1) : 0;
                row.HasTrend = row.PrevNet > 0.005 && !ctx.PrevPartial; // a previous period that reaches back before the database's first invoice has no comparable starting point
                // Net 7000 against PrevNet 10000 gives -30.0, which Score treats as declining.
                row.TrendPct = row.HasTrend ? Math.Round((row.Net - row.PrevNet) / row.PrevNet * 100.0, 1) : 0;
                // Zeroing happens after the ratios, so hidden profit also hides every profit-based
                // flag; PortMargin is only computed when profit is shown.
                if (!ctx.ShowProfit) { row.Profit = 0; row.Margin = 0; }
            }

            // Thresholds that depend on the whole portfolio, computed once instead of per row. The margin bar borrows the customers' own mix (sales-weighted average), so no margin target is invented for this company.
            var all = rows.Values.ToList();
            var withDebt = all.Where(a => a.Balance > 0.005).ToList();
            // Half the average positive balance: balances of 1000 and 3000 average 2000, so
            // MinDebt is 1000. It is 0 when nobody owes money.
            ctx.MinDebt = withDebt.Count > 0 ? withDebt.Average(m => m.Balance) * 0.5 : 0;
            if (ctx.ShowProfit) {
                double posNet = all.Where(s => s.Net > 0).Sum(ar => ar.Net);
                // Sales-weighted portfolio margin over customers with positive net; it stays -1
                // when there are none, which ProfitDebt reads as no benchmark.
                ctx.PortMargin = posNet > 0 ? all.Where(s => s.Net > 0).Sum(fs => fs.Profit) / posNet * 100.0 : -1;
            }

            // Score needs the card dates for the new status and the long-run rates for at-risk and
            // lost values, both gathered above.
            Score(all, ctx, created, rhythm);
            if (Trace != null) Trace("score");
            return all;
        }

        // Quintile of v within the portfolio; higher is better, so for recency pass the negated days
        private static int Quint(double v, List<double> sortedAsc) {
            // An empty portfolio list yields the lowest quintile.
            if (sortedAsc.Count == 0) return 1;
            // Number of portfolio values strictly below v (lower bound)
            int lo = 0, hi = sortedAsc.Count;
            while (lo < hi) {
                int mid = (lo + hi) / 2;
                if (sortedAsc[mid] < v) lo = mid + 1; else hi = mid;
            }
            // Values strictly below v decide the quintile: in a list of 10 distinct values, the
            // smallest gets 1 + floor(0) = 1 and the largest gets 1 + floor(4.5) = 5. Tied values
            // share the quintile of their lowest position, and a count equal to the list length
            // would give 6, which the clamp turns into 5.
            int q = 1 + (int)Math.Floor(5.0 * lo / sortedAsc.Count);
            return Math.Max(1, Math.Min(5, q));
        }

        /// <summary>
        /// Assigns each row its quintiles, status, lateness, value at risk or lost, risk score,
        /// alert flags and headline note. The status must be set before the lateness, value and
        /// note steps, because they branch on it.
        /// </summary>
        private static void Score(List<CustAnaRow> rows, Ctx ctx, Dictionary<int, DateTime?> created, Dictionary<int, double> rhythm) {
            // Recency is ranked over everyone who ever bought; frequency and value over those who bought in the period
            var recAsc = rows.Where(a => a.RecencyDays >= 0).Select(a => (double)-a.RecencyDays).OrderBy(v => v).ToList();
            // Frequency and value are ranked only among customers with at least one type 22
            // invoice in the period.
            var actives = rows.Where(a => a.Invoices > 0).ToList();
            var frqAsc = actives.Select(a => (double)a.Invoices).OrderBy(v => v).ToList();
            var monAsc = actives.Select(a => a.Net).OrderBy(v => v).ToList();

            foreach (var r in rows) {
                // A customer who never bought, or who bought nothing in the period, gets the
                // lowest quintile for that measure.
                r.R = r.RecencyDays >= 0 ? Quint(-r.RecencyDays, recAsc) : 1;
                r.F = r.Invoices > 0 ? Quint(r.Invoices, frqAsc) : 1;
                r.M = r.Invoices > 0 ? Quint(r.Net, monAsc) : 1;
                // New: card created within the period and no purchase before it
                string status;
                created.TryGetValue(r.Aid, out DateTime? cre);
                // The branches are tested in order and the first match wins, so a new card
                // outranks every purchase-based status and lost or dormant outranks any trend. New
                // needs a card date inside the period and no first invoice before From; the
                // yyyy-MM-dd strings compare ordinally in date order.
                if (cre.HasValue && cre.Value >= ctx.From && cre.Value < ctx.To1 && (r.FirstDate == "" || String.CompareOrdinal(r.FirstDate, Iso(ctx.From)) >= 0)) {
                    status = "new";
                } else if (r.RecencyDays < 0) {
                    status = "none";
                } else if (r.RecencyDays > 180) {
                    // More than 180 days since the last purchase up to To; 91 to 180 days falls to
                    // dormant.
                    status = "lost";
                } else if (r.RecencyDays > 90) {
                    status = "dormant";
                } else if (r.HasTrend && r.TrendPct <= -30) {
                    // Only a comparable previous period can make a customer declining, at a drop
                    // of 30 percent or more.
                    status = "declining";
                } else if (r.R >= 4 && r.F >= 4 && r.M >= 4) {
                    // Champion needs the top two quintiles in recency, frequency and value
                    // together, so a customer without a purchase in the period cannot reach it.
                    status = "champion";
                } else if (!r.HasTrend && r.Net > 0) {
                    // no comparable earlier period, so it cannot be judged growing
                    status = "returning";
                } else if (r.HasTrend && r.TrendPct >= 30) {
                    // Growing is reached only with a trend, because any positive-net buyer without
                    // one has already been taken as returning.
                    status = "growing";
                } else if (r.F >= 4 || r.M >= 4) {
                    status = "loyal";
                } else {
                    status = "regular";
                }
                r.Status = status;
                r.StatusText = StatusText(status, ctx);
                // Due window (purchase rhythm): only for habitual buyers; dormant and lost never count as late.
                if (r.AvgGap > 0 && r.RecencyDays >= 0 && status != "lost" && status != "dormant") {
                    // AvgGap 20 and recency 35 give LateDays 15, which meets max(7, 10), so the
                    // customer is late; recency 28 gives 8, below 10, so the customer is not late
                    // and LateDays returns to 0.
                    r.LateDays = r.RecencyDays - (int)Math.Round(r.AvgGap);
                    r.IsLate = r.LateDays >= Math.Max(7, r.AvgGap * 0.5);
                    if (!r.IsLate) r.LateDays = 0;
                }
                // Value at risk or lost per period length: the drop against the previous period for a declining buyer, the long-run rate for a dormant or lost one
                double rh0; rhythm.TryGetValue(r.Aid, out rh0);
                if (status == "declining") {
                    // The drop against the previous period: PrevNet 10000 and Net 6000 give 4000
                    // at risk.
                    r.AtRisk = Math.Round(Math.Max(0, r.PrevNet - r.Net), 2);
                } else if (status == "dormant") {
                    // Dormant and lost customers take the long-run per-period rate from the
                    // invoice pass, rounded to two decimals.
                    r.AtRisk = Math.Round(rh0, 2);
                } else if (status == "lost") {
                    r.LostValue = Math.Round(rh0, 2);
                }
                // Credit risk out of 100: overdue share, share older than 90 days, over the limit, collection days past the term, no recent payment, returns
                double risk = 0;
                // Debt-based points only apply to a positive balance. Balance 10000 with overdue
                // 6000, over-90 2000, limit 8000, Dso 60 on a 30-day term and the last payment 90
                // days ago scores 21 + 4 + 12.5 + 7.5 + 10 = 55, which is high.
                if (r.Balance > 0.005) {
                    risk += 35 * Math.Min(1, r.Overdue / r.Balance);
                    risk += 20 * Math.Min(1, r.Over90 / r.Balance);
                    // Being over the limit gives 10, plus 10 points per whole limit of excess up
                    // to 10 more: 10000 against 8000 adds 2.5, for 12.5.
                    if (r.CreditLimit > 0 && r.Balance > r.CreditLimit) risk += 10 + Math.Min(10, 10 * (r.Balance / r.CreditLimit - 1));
                    // Dso at twice the term adds 7.5 and at three times the term reaches the 15
                    // cap; the -1 sentinel never exceeds the positive TermDays.
                    if (r.Dso > r.TermDays) risk += Math.Min(15, 15 * (r.Dso / r.TermDays - 1) / 2);
                    int lpd = LastPayDays(r, ctx);
                    // No receipt on record at all counts the same as one more than 60 days ago.
                    if (lpd < 0 || lpd > 60) risk += 10;
                    // Collection call list: money past due plus the part older than 90 days, weighted by the time since the last payment
                    if (r.Overdue > 0.005)
                        r.CallScore = Math.Round((r.Overdue + r.Over90) * (lpd < 0 ? 2 : 1 + Math.Min(lpd, 180) / 180.0), 0);
                }
                // Returns earn half a point per percent of sales up to 10: 10 percent returns give
                // 5 and 20 percent or more give 10.
                if (r.Sales > 0) risk += Math.Min(10, 10 * (r.Returns / r.Sales) / 0.2);
                // The score is capped at 100 and rounded; 50 and above is high, 25 and above
                // medium.
                r.Risk = (int)Math.Round(Math.Min(100, risk));
                r.RiskLevel = r.Risk >= 50 ? "high" : r.Risk >= 25 ? "med" : "low";
                r.RiskText = r.RiskLevel == "high" ? ctx.L("مرتفعة","High") : r.RiskLevel == "med" ? ctx.L("متوسطة","Medium") : ctx.L("منخفضة","Low");

                // Payment alert, insolvency and profitable-debt flags
                int lastPayDays = LastPayDays(r, ctx);
                // A payment alert needs money owed and either no receipt or one older than
                // PayAlert days.
                r.PayLate = r.Balance > 0.005 && (lastPayDays < 0 || lastPayDays > ctx.PayAlert);
                // Legal forms 1 and 2 are the sole establishment and one-person company of
                // LegalFormText.
                r.SoleRisk = r.Balance > 0.005 && (r.LegalForm == 1 || r.LegalForm == 2) && HighExposure(r, ctx);
                r.ProfitDebt = ProfitDebt(r, ctx);
                // The headline note is the first finding by severity; OrderBy is stable, so
                // findings of equal severity keep the order RowFindings added them.
                var fn = RowFindings(r, ctx).OrderBy(z => SevOrder(z.Sev)).FirstOrDefault();
                r.Note = fn != null ? fn.Text : "";
                r.NoteSev = fn != null ? fn.Sev : "";
            }
        }

        /// <summary>
        /// Days from the last receipt to ctx.Today, or -1 when there is none or the stored text
        /// does not parse as yyyy-MM-dd.
        /// </summary>
        private static int LastPayDays(CustAnaRow x, Ctx ctx) {
            if (x.LastReceipt == "") return -1;
            if (!DateTime.TryParseExact(x.LastReceipt, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime lr)) return -1;
            return Math.Max(0, (ctx.Today - lr).Days);
        }

        // A balance worth watching: at least half the average debt, and over the limit, overdue, or more than a quarter of a year's sales at the period's rate
        private static bool HighExposure(CustAnaRow x, Ctx c) {
            // Net sales of 20000 over a 91-day period annualise to about 80220, so a balance above
            // about 20055 counts even when it is within the limit and not overdue. No positive net
            // sales with a balance of at least MinDebt always counts.
            if (x.Balance <= 0.005 || x.Balance < c.MinDebt) return false;
            if (x.CreditLimit > 0 && x.Balance > x.CreditLimit) return true;
            if (x.Overdue > 0.005) return true;
            int days = Math.Max(1, (c.To - c.From).Days + 1);
            double netPerYear = Math.Max(0, x.Net) * 365 / days;
            return netPerYear <= 0.005 || x.Balance > netPerYear * 0.25;
        }

        // A customer with a margin above the portfolio's (and at least 5%) who carries a heavy debt: near the limit, mostly overdue, or slow to pay
        private static bool ProfitDebt(CustAnaRow x, Ctx c) {
            // Every gate must pass: profit shown, a portfolio benchmark, positive net, a balance
            // of at least MinDebt.
            if (!c.ShowProfit || c.PortMargin < 0 || x.Net <= 0 || x.Balance <= 0.005 || x.Balance < c.MinDebt) return false;
            if (x.Margin < Math.Max(c.PortMargin, 5) || x.Margin >= 90) return false; // Margins of 90% or more are cost not yet recorded, a ledger gap rather than profitability
            // A limit of 1 or less is treated as a no-credit card and does not trigger on its use.
            if (x.CreditLimit > 1.0 && x.LimitUse >= 80) return true;
            if (x.Overdue / x.Balance >= 0.5) return true;
            // Dso above twice the term: on a 30-day term, a Dso of 61 or more triggers.
            return x.Dso > 0 && x.Dso > 2 * x.TermDays;
        }

        // Sole establishments and single-person companies are personal liability of their owners, so payment past due on one of them is read as bankruptcy risk rather than liquidity
        public static string LegalFormText(int v, bool ar) { return LegalFormText(v, new Ctx { Ar = ar }); }
        /// <summary>
        /// Unknown codes, including 0, give an empty text, which the rows carry as no legal form.
        /// </summary>
        private static string LegalFormText(int v, Ctx c) {
            switch (v) {
                case 1: return c.L("مؤسسة فردية", "Sole establishment");
                case 2: return c.L("شركة شخص واحد", "One-person company");
                case 3: return c.L("شركة", "Company");
                case 4: return c.L("أخرى", "Other");
                default: return "";
            }
        }

        /// <summary>
        /// The public overloads build a bare Ctx with only the language set, which is all these
        /// lookups read.
        /// </summary>
        public static string StatusText(string st, bool ar) { return StatusText(st, new Ctx { Ar = ar }); }
        private static string StatusText(string st, Ctx ctx) {
            switch (st) {
                case "none": return ctx.L("بلا مشتريات", "No purchases");
                case "new": return ctx.L("جديد", "New");
                case "lost": return ctx.L("مفقود", "Lost");
                case "dormant": return ctx.L("خامل", "Dormant");
                case "declining": return ctx.L("متراجع", "Declining");
                case "champion": return ctx.L("مميز", "Champion");
                case "returning": return ctx.L("عائد", "Returning");
                case "growing": return ctx.L("نامٍ", "Growing");
                case "loyal": return ctx.L("مخلص", "Loyal");
                default: return ctx.L("منتظم", "Regular");
            }
        }

        /// <summary>
        /// Severity order bad, warn, good, then anything else such as info; every finding list is
        /// sorted by this key.
        /// </summary>
        private static int SevOrder(string s) { return s == "bad" ? 0 : s == "warn" ? 1 : s == "good" ? 2 : 3; }

        // Wraps a date in a left-to-right isolate so it reads correctly inside Arabic text
        private static string Ltr(string d) {
            // Wraps the text in U+2066 (left-to-right isolate) and U+2069 (pop directional
            // isolate); null or empty passes through unchanged.
            if (string.IsNullOrEmpty(d)) return d;
            return "\u2066" + d + "\u2069";
        }

        /// <summary>
        /// Rounds to a whole number with comma group separators, for example 12345.6 becomes
        /// 12,346.
        /// </summary>
        private static string N(double v) { return v.ToString("#,##0", CultureInfo.InvariantCulture); }

        // Arabic counted nouns: one, two, few (3-10 by the last two digits), many
        private static string Cnt(Ctx c, int n, string one, string two, string few, string many, string en1, string enN) {
            // English prints the number with the singular only for 1. Arabic returns the one and
            // two forms without a number, and otherwise the number with few or many by the last
            // two digits: 5 and 103 take few, 13 and 111 take many.
            if (!c.Ar) return n + " " + (n == 1 ? en1 : enN);
            if (n == 1) return one;
            if (n == 2) return two;
            int m = n % 100;
            return n + " " + (m >= 3 && m <= 10 ? few : many);
        }
        private static string Customers(Ctx c, int n) { return Cnt(c, n, "عميل واحد", "عميلان", "عملاء", "عميلاً", "customer", "customers"); }
        /// <summary>
        /// The Arabic and English texts are both built and L keeps one, so the empty English forms
        /// passed to Cnt are never shown.
        /// </summary>
        private static string Every(Ctx c, int n) { return n > 1 ? c.L("كل " + Cnt(c, n, "يوم", "يومين", "أيام", "يوماً", "", ""), "every " + n + " days") : c.L("كل يوم", "every day"); }
        private static string Days(Ctx c, int n) { return Cnt(c, n, "يوماً واحداً", "يومين", "أيام", "يوماً", "day", "days"); }

        /// <summary>
        /// Percentages above 999 print as &gt;999% so a tiny limit cannot produce a huge figure.
        /// </summary>
        private static string Pc(double v) { return v > 999 ? ">999%" : P(v); }
        /// <summary>
        /// Prints the absolute value with at most one decimal; callers that need a sign add it
        /// themselves.
        /// </summary>
        private static string P(double v) { return Math.Abs(v).ToString("0.#", CultureInfo.InvariantCulture) + "%"; }

        // All conditions one customer met, in severity order. The summary keeps only the first (Note / NoteSev); the detail panel shows them all
        private static List<CustAnaFinding> RowFindings(CustAnaRow x, Ctx c) {
            // Reads only flags and figures already set on the row, so it must run after Score has
            // finished that row's status, lateness and risk fields.
            var list = new List<CustAnaFinding>();
            Action<string, string> add = (sev, t) => list.Add(new CustAnaFinding { Sev = sev, Text = t });

            // Debt findings need a balance above half a cent; a credit balance gets only the info
            // line below.
            bool hasDebt = x.Balance > 0.005;
            if (hasDebt) {
                // A limit of 1 or less means the card allows no credit sales at all
                if (x.CreditLimit > 0 && x.CreditLimit <= 1.0 && x.Balance > x.CreditLimit)
                    add("bad", c.L("بطاقته لا تسمح بالبيع الآجل (حد الائتمان " + N(x.CreditLimit) + ") ورصيده مدين " + N(x.Balance) + ".", "The card allows no credit (limit " + N(x.CreditLimit) + ") yet the balance is " + N(x.Balance) + "."));
                else if (x.CreditLimit > 0 && x.Balance > x.CreditLimit)
                    add("bad", c.L("تجاوز حد الائتمان: الرصيد " + N(x.Balance) + " والحد " + N(x.CreditLimit) + " (" + Pc(x.LimitUse) + ").", "Over credit limit: balance " + N(x.Balance) + " vs limit " + N(x.CreditLimit) + " (" + Pc(x.LimitUse) + ")."));
                else if (x.CreditLimit > 0 && x.LimitUse >= 80)
                    add("warn", c.L("اقترب من حد الائتمان: استُخدم " + P(x.LimitUse) + " من الحد " + N(x.CreditLimit) + ".", "Close to the credit limit: " + P(x.LimitUse) + " of " + N(x.CreditLimit) + " used."));
                // Debt older than 90 days is bad at 30 percent or more of the balance: 3000 of
                // 10000 is bad, 2000 is a warning. Past-term debt is reported only when no debt is
                // older than 90 days.
                if (x.Over90 > 0.005)
                    add(x.Over90 / x.Balance >= 0.3 ? "bad" : "warn", c.L("ذمة أقدم من 90 يوماً: " + N(x.Over90) + " (" + P(x.Over90 / x.Balance * 100.0) + " من الرصيد).", "Receivable older than 90 days: " + N(x.Over90) + " (" + P(x.Over90 / x.Balance * 100.0) + " of the balance)."));
                else if (x.Overdue > 0.005)
                    add("warn", c.L("متأخر عن مدة الائتمان (" + x.TermDays + " يوماً): " + N(x.Overdue) + " من رصيد " + N(x.Balance) + ".", "Past the credit term (" + x.TermDays + " days): " + N(x.Overdue) + " of " + N(x.Balance) + "."));

                // No receipt at all is a warning; a gap past PayAlert is bad once it is more than
                // twice PayAlert, so with 30 days a 61-day gap is bad.
                int lpd = LastPayDays(x, c);
                if (lpd < 0)
                    add("warn", c.L("لم يُسجَّل له أي سند قبض ورصيده مدين " + N(x.Balance) + ".", "No receipt on record while owing " + N(x.Balance) + "."));
                else if (lpd > c.PayAlert)
                    add(lpd > 2 * c.PayAlert ? "bad" : "warn", c.L("تجاوز السداد " + Days(c, lpd) + " (الحد " + c.PayAlert + " يوماً) ورصيده مدين " + N(x.Balance) + ": مؤشر تعثّر مالي أو احتمال إفلاس.", "No payment for " + lpd + " days (alert at " + c.PayAlert + ") while owing " + N(x.Balance) + ": a sign of financial distress or possible insolvency."));
                if (x.SoleRisk)
                    add("bad", c.L("خطر إفلاس: " + x.LegalFormText + " بذمة مرتفعة " + N(x.Balance) + "؛ عند إفلاسها لا يُسترد للدائن شيء غالباً.", "Insolvency risk: " + x.LegalFormText + " with a high balance of " + N(x.Balance) + "; creditors usually recover nothing if it goes bankrupt."));
                if (x.ProfitDebt)
                    add("warn", c.L("ربحيته عالية (هامش " + P(x.Margin) + ") لكن مديونيته مرتفعة: قلّص حد الائتمان أو حوّله إلى التعامل النقدي فقط.", "Highly profitable (margin " + P(x.Margin) + ") but heavily indebted: reduce the credit limit or move to cash only."));
                // Collection days must exceed one and a half terms: on a 30-day term a Dso of 46
                // or more is reported.
                if (x.Dso > 0 && x.Dso > x.TermDays * 1.5)
                    add("warn", c.L("يحتاج نحو " + N(x.Dso) + " يوماً لسداد ما يشتريه بالآجل، ومدته " + x.TermDays + " يوماً.", "Takes about " + N(x.Dso) + " days to pay for credit purchases against a " + x.TermDays + "-day term."));
            } else if (x.Balance < -0.005) {
                // A negative balance means the ledger holds more credits than debits for this
                // customer.
                add("info", c.L("رصيده دائن " + N(-x.Balance) + " (له مبلغ لدينا).", "Credit balance of " + N(-x.Balance) + " (we owe the customer)."));
            }

            // Purchase status findings cover only none, lost, dormant and new; the other statuses
            // get at most the trend, lateness and champion lines.
            if (x.Status == "none") {
                add("info", c.L("لا توجد له أي فاتورة مبيع في هذه القاعدة.", "No sales invoice in this database."));
            } else if (x.Status == "lost") {
                add("bad", c.L("مفقود: آخر شراء قبل " + x.RecencyDays + " يوماً (" + Ltr(x.LastDate) + ").", "Lost: last purchase " + x.RecencyDays + " days ago (" + Ltr(x.LastDate) + ")."));
            } else if (x.Status == "dormant") {
                add("warn", c.L("خامل: لم يشترِ منذ " + x.RecencyDays + " يوماً (" + Ltr(x.LastDate) + ").", "Dormant: no purchase for " + x.RecencyDays + " days (" + Ltr(x.LastDate) + ")."));
            } else if (x.Status == "new") {
                add("good", c.L("عميل جديد: أُضيفت بطاقته في " + Ltr(x.CardDate) + (x.FirstDate != "" ? "، وأول فاتورة " + Ltr(x.FirstDate) : "، ولم يشترِ بعد") + ".", "New customer: card added on " + Ltr(x.CardDate) + (x.FirstDate != "" ? ", first invoice " + Ltr(x.FirstDate) : ", no purchase yet") + "."));
            }
            // IsLate is only set for statuses other than lost and dormant, so this line never
            // doubles those findings.
            if (x.IsLate)
                add("warn", c.L("تأخّر عن موعد شرائه المعتاد " + Days(c, x.LateDays) + ": يشتري " + Every(c, (int)Math.Round(x.AvgGap)) + " تقريباً، وكان متوقعاً في " + Ltr(x.NextDate) + ".", "Overdue for a purchase by " + x.LateDays + " days: buys about every " + Math.Round(x.AvgGap) + " days, next was expected on " + Ltr(x.NextDate) + "."));
            // A drop of 60 percent or more is bad and 30 to 60 percent a warning; growth of 30
            // percent or more is good.
            if (x.HasTrend) {
                if (x.TrendPct <= -30) {
                    add(x.TrendPct <= -60 ? "bad" : "warn", c.L("تراجعت مشترياته " + P(x.TrendPct) + " عن الفترة السابقة (" + N(x.Net) + " مقابل " + N(x.PrevNet) + ").", "Purchases fell " + P(x.TrendPct) + " vs the previous period (" + N(x.Net) + " vs " + N(x.PrevNet) + ")."));
                } else if (x.TrendPct >= 30) {
                    add("good", c.L("نمت مشترياته " + P(x.TrendPct) + " عن الفترة السابقة (" + N(x.Net) + " مقابل " + N(x.PrevNet) + ").", "Purchases grew " + P(x.TrendPct) + " vs the previous period (" + N(x.Net) + " vs " + N(x.PrevNet) + ")."));
                }
            }
            // Returns of 10 percent or more of gross sales warn, and 20 percent or more are bad.
            if (x.Sales > 0 && x.ReturnPct >= 10)
                add(x.ReturnPct >= 20 ? "bad" : "warn", c.L("نسبة المرتجعات مرتفعة: " + P(x.ReturnPct) + " من مبيعاته.", "High returns: " + P(x.ReturnPct) + " of sales."));

            // Profit findings need profit shown and positive net, since hidden profit has been
            // zeroed on the row.
            if (c.ShowProfit && x.Net > 0) {
                if (x.Profit < 0)
                    add("bad", c.L("البيع له بخسارة: الربح " + N(x.Profit) + ".", "Sold at a loss: profit " + N(x.Profit) + "."));
                else if (x.Margin < 5)
                    add("warn", c.L("هامش ربحه منخفض: " + P(x.Margin) + ".", "Low margin: " + P(x.Margin) + "."));
                else if (x.Margin >= 90)
                    add("info", c.L("هامش " + P(x.Margin) + " غير طبيعي؛ غالباً كلفة بعض أصنافه غير مسجّلة، فالربح هنا غير موثوق.", "A " + P(x.Margin) + " margin is abnormal; item costs are probably missing, so this profit is unreliable."));
            }

            if (x.Status == "champion")
                add("good", c.L("من أفضل العملاء: حديث الشراء ومتكرر وعالي القيمة.", "Top customer: recent, frequent and high value."));
            return list;
        }

        /// <summary>
        /// Adds the detail-only findings and the recommended actions to the customer's own row
        /// findings, then sorts them by severity. It reads d.Rank, d.RankOf, d.SharePct, d.Stopped
        /// and d.TopItems, so DetailAsync fills those first.
        /// </summary>
        private static void BuildFindings(CustAnaRow x, CustAnaDetail d, Ctx c) {
            var f = RowFindings(x, c);
            Action<string, string> add = (sev, t) => f.Add(new CustAnaFinding { Sev = sev, Text = t });

            if (x.Invoices > 0) {
                // Invoice spacing is the period length over the invoice count, rounded and at
                // least 1: a 91-day period with 7 invoices gives about one every 13 days.
                int span = (c.To - c.From).Days + 1;
                add("info", c.L(Cnt(c, x.Invoices, "فاتورة واحدة", "فاتورتان", "فواتير", "فاتورة", "", "") + " في الفترة بمتوسط " + N(x.AvgInvoice) + " للفاتورة، أي فاتورة كل " + Math.Max(1, Math.Round((double)span / x.Invoices)) + " يوماً تقريباً.", x.Invoices + " invoices in the period, " + N(x.AvgInvoice) + " on average, about one every " + Math.Max(1, Math.Round((double)span / x.Invoices)) + " days."));
            } else if (x.RecencyDays >= 0 && x.Status != "lost" && x.Status != "dormant") {
                add("warn", c.L("لم يشترِ شيئاً في هذه الفترة؛ آخر شراء " + Ltr(x.LastDate) + ".", "No purchase in this period; last on " + Ltr(x.LastDate) + "."));
            }

            // The rank is good within the top max(3, RankOf / 10): 50 ranked customers make the
            // top 5 good, 20 make the top 3.
            if (d.Rank > 0)
                add(d.Rank <= Math.Max(3, d.RankOf / 10) ? "good" : "info", c.L("ترتيبه " + d.Rank + " من " + Customers(c, d.RankOf) + " بقيمة المبيعات، ويمثّل " + P(d.SharePct) + " من مبيعات الفترة.", "Ranked " + d.Rank + " of " + d.RankOf + " customers by sales, " + P(d.SharePct) + " of the period's sales."));

            // The rhythm line is shown only when the lateness finding is not, so one customer
            // never gets both.
            if (x.AvgGap > 0 && !x.IsLate && x.Status != "lost" && x.Status != "dormant")
                add("info", c.L("يشتري " + Every(c, (int)Math.Round(x.AvgGap)) + " تقريباً (" + Cnt(c, x.PurchDays, "يوم شراء واحد", "يوما شراء", "أيام شراء", "يوم شراء", "", "") + ")، وموعده المتوقع التالي " + Ltr(x.NextDate) + ".", "Buys about every " + Math.Round(x.AvgGap) + " days (" + x.PurchDays + " purchase days); next expected on " + Ltr(x.NextDate) + "."));

            // At-risk and lost values come from Score and are never both set on one row, since
            // they follow different statuses.
            if (x.AtRisk > 0.005)
                add("warn", c.L("قيمة مبيعات معرّضة للفقد منه نحو " + N(x.AtRisk) + " في فترة بطول هذه الفترة.", "About " + N(x.AtRisk) + " of sales at risk from this customer over a period of this length."));
            else if (x.LostValue > 0.005)
                add("info", c.L("كان يشتري بنحو " + N(x.LostValue) + " في فترة بطول هذه الفترة قبل أن ينقطع.", "Used to buy about " + N(x.LostValue) + " over a period of this length before stopping."));

            if (x.Receipts > 0.005)
                add("info", c.L("حُصّل منه " + N(x.Receipts) + " في الفترة، وآخر دفعة " + Ltr(x.LastReceipt) + ".", "Collected " + N(x.Receipts) + " in the period; last payment " + Ltr(x.LastReceipt) + "."));

            if (d.Stopped.Count == 1)
                add("warn", c.L("توقف عن شراء صنف كان يشتريه في الفترة السابقة: " + d.Stopped[0].Name + ".", "Stopped buying an item bought in the previous period: " + d.Stopped[0].Name + "."));
            else if (d.Stopped.Count > 1)
                add("warn", c.L("توقف عن شراء " + Cnt(c, d.Stopped.Count, "صنف واحد", "صنفين", "أصناف", "صنفاً", "", "") + " كان يشتريها في الفترة السابقة، أهمها: " + string.Join("، ", d.Stopped.Take(3).Select(i => i.Name)) + ".", "Stopped buying " + d.Stopped.Count + " items bought in the previous period, mainly: " + string.Join(", ", d.Stopped.Take(3).Select(i => i.Name)) + "."));

            // Concentration compares the top item's current-period value with the customer's
            // invoice-level net; 6000 of 10000 is 60 percent and reported.
            if (d.TopItems.Count > 0 && x.Net > 0) {
                var t = d.TopItems[0];
                double sh = t.Value / x.Net * 100.0;
                if (sh >= 50) add("info", c.L("يتركّز شراؤه في صنف واحد: " + t.Name + " (" + P(sh) + " من مشترياته).", "Purchases concentrated in one item: " + t.Name + " (" + P(sh) + ")."));
            }

            // The sort puts bad first; findings of equal severity keep their insertion order.
            d.Findings = f.OrderBy(z => SevOrder(z.Sev)).ToList();

            // Recommended actions for the facts above
            var recs = d.Recs;
            // Recommendations go into d.Recs in a fixed order; several can apply to one customer.
            if (x.Balance > 0.005) {
                if (x.RiskLevel == "high" || x.Over90 > 0.005)
                    recs.Add(c.L("تواصل معه لتحصيل المتأخر (" + N(Math.Max(x.Overdue, x.Over90)) + ") واتفق على جدول سداد، وأوقف البيع الآجل حتى يُسدَّد الأقدم.", "Contact the customer to collect the overdue amount (" + N(Math.Max(x.Overdue, x.Over90)) + "), agree a payment plan, and pause credit sales until the oldest items are paid."));
            }
            if (x.SoleRisk)
                recs.Add(c.L("خفّض التعرّض لهذا العميل (" + x.LegalFormText + "): اطلب ضماناً شخصياً أو بنكياً أو سنداً لأمر، وقلّل حد الائتمان، ولا تبع آجلاً قبل سداد المتأخر.", "Cut the exposure to this customer (" + x.LegalFormText + "): ask for a personal or bank guarantee or a promissory note, lower the credit limit, and stop credit sales until the overdue amount is paid."));
            if (x.ProfitDebt)
                recs.Add(c.L("عميل مربح لكن مديونيته مرتفعة: قلّص حد الائتمان إلى ما يسدده فعلاً، أو حوّله إلى التعامل النقدي فقط حتى ينتظم السداد.", "Profitable but heavily indebted: cut the credit limit to what the customer actually pays, or move to cash only until payments are regular."));
            // Not added for SoleRisk customers, whose recommendation already asks to stop credit
            // sales until the overdue amount is paid.
            if (x.PayLate && !x.SoleRisk) {
                int pd = LastPayDays(x, c);
                recs.Add(c.L("لم يسدد منذ " + (pd < 0 ? "فتح حسابه" : Days(c, pd)) + ": اطلب دفعة الآن وراقب وضعه المالي، فالانقطاع الطويل عن السداد يسبق التعثر.", "No payment " + (pd < 0 ? "since the account opened" : "for " + pd + " days") + ": ask for a payment now and watch the customer's finances; long payment gaps precede default."));
            }
            if (x.CreditLimit > 0 && x.Balance > x.CreditLimit)
                recs.Add(c.L("لا تُصدر فواتير آجلة جديدة قبل دفعة تعيد الرصيد تحت الحد (" + N(x.CreditLimit) + ").", "Issue no new credit invoices until a payment brings the balance under the limit (" + N(x.CreditLimit) + ")."));
            // A positive balance on a card with no limit asks for a limit to be set.
            if (x.Balance > 0.005 && x.CreditLimit <= 0)
                recs.Add(c.L("حدّد له حد ائتمان ومدة سداد في بطاقته ليُراقَب تلقائياً.", "Set a credit limit and payment term on the customer card so it is monitored."));
            if (x.Status == "declining" || x.Status == "dormant")
                recs.Add(c.L("اتصل به لمعرفة سبب التراجع" + (d.Stopped.Count > 0 ? " وخاصة توقفه عن " + d.Stopped[0].Name : "") + "، وقدّم عرضاً على أصنافه المعتادة.", "Call to learn why purchases dropped" + (d.Stopped.Count > 0 ? ", especially " + d.Stopped[0].Name : "") + ", and offer a deal on the usual items."));
            if (x.IsLate) recs.Add(c.L("اتصل به الآن: تجاوز موعد شرائه المعتاد (" + Ltr(x.NextDate) + ") ولم يصبح خاملاً بعد؛ اسأله عن احتياجه القادم.", "Call now: past the usual purchase date (" + Ltr(x.NextDate) + ") but not dormant yet; ask about the next order."));
            if (x.Status == "lost") recs.Add(c.L("أدرجه في حملة استرجاع (رسالة/عرض خاص)، أو راجع سبب خسارته إن كان معروفاً.", "Add to a win-back campaign (message / special offer) or review why it was lost."));
            // A new card with no legal form gets both this and the welcome follow-up below.
            if (x.Status == "new" && x.LegalForm == 0) recs.Add(c.L("حدّد الشكل القانوني في بطاقته (مؤسسة فردية/شركة شخص واحد/شركة) ليُقدَّر خطر الائتمان.", "Set the legal form on the card (sole establishment / one-person company / company) so credit risk can be judged."));
            if (x.Status == "new") recs.Add(c.L("متابعة ترحيبية بعد أول فاتورة، وتأكد من اكتمال بياناته (الجوال والرقم الضريبي وحد الائتمان).", "Follow up after the first invoice and complete the card (mobile, VAT number, credit limit)."));
            if (x.Status == "champion" || x.Status == "loyal") {
                if (x.RiskLevel == "low") recs.Add(c.L("حافظ عليه: أولوية في التوريد والخدمة، ويمكن دراسة خصم كمية أو رفع حد الائتمان.", "Retain: priority service and supply; consider a volume discount or a higher credit limit."));
            }
            if (c.ShowProfit && x.Net > 0 && x.Margin < 5) recs.Add(c.L("راجع أسعاره والخصومات الممنوحة له؛ الهامش لا يغطي كلفة خدمته.", "Review prices and discounts; the margin does not cover the cost to serve."));
            if (x.Sales > 0 && x.ReturnPct >= 10) recs.Add(c.L("حلّل أسباب مرتجعاته (جودة، كميات، أخطاء توريد) قبل الطلبات القادمة.", "Analyse the reasons for returns (quality, quantities, supply errors) before the next orders."));
            if (x.Balance < -0.005) recs.Add(c.L("له رصيد دائن: اخصمه من فاتورته القادمة أو ردّه له.", "Credit balance: offset it on the next invoice or refund it."));
            // The fallback applies only when no rule above added an action.
            if (recs.Count == 0) recs.Add(c.L("لا إجراء عاجل: وضعه مستقر، واستمر في المتابعة الدورية.", "No urgent action: stable; keep the regular follow-up."));
        }

        /// <summary>
        /// Aggregates the scored rows into portfolio totals, status counts, trend, concentration,
        /// delegate board and portfolio findings. Each finding lists the account ids behind it in a
        /// chosen order and names a view (sales, debt or buy).
        /// </summary>
        private static CustAnaSummary Summarize(List<CustAnaRow> rows, Ctx c) {
            var s = new CustAnaSummary {
                Customers = rows.Count,
                Active = rows.Count(r => r.Invoices > 0 && r.Status != "new"),
                New = rows.Count(r => r.Status == "new"),
                PayAlertDays = c.PayAlert,
                PayLate = rows.Count(r => r.PayLate),
                SoleRisk = rows.Count(r => r.SoleRisk),
                ProfitDebt = rows.Count(r => r.ProfitDebt),
                Net = rows.Sum(r => r.Net), PrevNet = rows.Sum(r => r.PrevNet),
                Profit = rows.Sum(r => r.Profit),
                Receivables = rows.Where(r => r.Balance > 0).Sum(r => r.Balance),
                Overdue = rows.Sum(r => r.Overdue), Over90 = rows.Sum(r => r.Over90),
                Receipts = rows.Sum(r => r.Receipts),
                OverLimit = rows.Count(r => r.CreditLimit > 0 && r.Balance > r.CreditLimit),
                HighRisk = rows.Count(r => r.RiskLevel == "high"),
                MedRisk = rows.Count(r => r.RiskLevel == "med"),
                From = Iso(c.From), To = Iso(c.To), PrevFrom = Iso(c.PrevFrom), PrevTo = Iso(c.PrevTo1.AddDays(-1)),
                ShowProfit = c.ShowProfit
            };
            // Every one of the ten statuses gets a key even at zero, which the ByStatus lookups
            // below rely on.
            foreach (var st in new[] { "champion", "loyal", "growing", "returning", "regular", "new", "declining", "dormant", "lost", "none" })
                s.ByStatus[st] = rows.Count(r => r.Status == st);
            s.HasTrend = s.PrevNet > 0.005 && !c.PrevPartial;
            s.TrendPct = s.HasTrend ? Math.Round((s.Net - s.PrevNet) / s.PrevNet * 100.0, 1) : 0;

            var pos = rows.Where(r => r.Net > 0).OrderByDescending(r => r.Net).ToList();
            double posNet = pos.Sum(r => r.Net);
            // Share of the ten largest positive nets in all positive net: if they total 6500 of
            // 10000 the share is 65.0.
            s.Top10Share = posNet > 0 ? Math.Round(pos.Take(10).Sum(r => r.Net) / posNet * 100.0, 1) : 0;

            s.AtRisk = rows.Sum(r => r.AtRisk);
            s.AtRiskCust = rows.Count(r => r.AtRisk > 0.005);
            s.LostValue = rows.Sum(r => r.LostValue);
            s.LostCust = rows.Count(r => r.LostValue > 0.005);
            s.LateBuyers = rows.Count(r => r.IsLate);
            s.CallCount = rows.Count(r => r.CallScore > 0);
            s.Delegates = DelegateBoard(rows, c);
            double totalRec = s.Receivables;
            s.TopHow = c.L("أفضل العملاء: أعلى 8 عملاء بصافي المبيعات في الفترة (مبيع − مرتجع، قبل الضريبة، من رؤوس الفواتير كاستعراض الفواتير). «مميز» يعني أنه في أعلى خُمسين بالحداثة والتكرار والقيمة معاً.", "Top customers: the 8 customers with the highest net sales in the period (sales minus returns, before tax, from invoice headers as in the invoice list). \"Champion\" means top two fifths in recency, frequency and value together.");
            s.RiskHow = c.L("درجة المخاطرة من 100 على الرصيد المدين: المتأخر عن مدة الائتمان حتى 35، والأقدم من 90 يوماً حتى 20، وتجاوز حد الائتمان حتى 20، وأيام التحصيل فوق المدة حتى 15، ولا دفعة منذ 60 يوماً 10، ونسبة المرتجعات حتى 10. مرتفعة من 50 فأكثر، ومتوسطة من 25.", "Risk score out of 100 on the debit balance: past the credit term up to 35, older than 90 days up to 20, over the credit limit up to 20, days to pay above the term up to 15, no payment for 60 days 10, returns ratio up to 10. High is 50 or more, medium 25 or more.");

            Action<string, string> add = (sev, t) => s.Findings.Add(new CustAnaFinding { Sev = sev, Text = t });
            // Like add, but also stores the account ids behind the finding and the view they
            // belong to.
            Action<string, string, IEnumerable<CustAnaRow>, string> adds = (sev, t, who, view) => s.Findings.Add(new CustAnaFinding { Sev = sev, Text = t, Aids = who.Select(r => r.Aid).ToList(), View = view });

            // Shown instead of any trend line when the previous period starts too early, and only
            // when a first invoice date was found.
            if (c.PrevPartial && c.DataStart.HasValue)
                add("info", c.L("لا مقارنة بالفترة السابقة: تبدأ قبل أول فاتورة في هذه القاعدة (" + Ltr(Iso(c.DataStart.Value)) + ")؛ اختر فترة تبدأ بعدها بطولها على الأقل.", "No comparison with the previous period: it starts before the first invoice in this database (" + Ltr(Iso(c.DataStart.Value)) + "); pick a period starting at least its own length after that date."));
            if (s.HasTrend)
                adds(s.TrendPct <= -10 ? "warn" : s.TrendPct >= 10 ? "good" : "info",
                    c.L("صافي مبيعات العملاء " + N(s.Net) + " مقابل " + N(s.PrevNet) + " في الفترة السابقة (" + (s.TrendPct >= 0 ? "+" : "−") + P(s.TrendPct) + ").", "Net customer sales " + N(s.Net) + " vs " + N(s.PrevNet) + " in the previous period (" + (s.TrendPct >= 0 ? "+" : "−") + P(s.TrendPct) + ")."),
                    rows.Where(r => Math.Abs(r.Net - r.PrevNet) > 0.005).OrderBy(r => s.TrendPct < 0 ? r.Net - r.PrevNet : r.PrevNet - r.Net), "sales");
            // Existing customers are all but the new ones; 40 of 50 buying gives 80 percent.
            int sleeping = s.Customers - s.New;
            if (sleeping > 0)
                adds("info", c.L(Customers(c, s.Active) + " اشتروا في الفترة من أصل " + sleeping + " عميلاً قائماً (" + P(100.0 * s.Active / sleeping) + ")" + (s.New > 0 ? "، عدا الجدد" : "") + ".", s.Active + " of " + sleeping + " existing customers bought in the period (" + P(100.0 * s.Active / sleeping) + ")" + (s.New > 0 ? ", new ones excluded" : "") + "."),
                    rows.Where(r => r.Invoices > 0 && r.Status != "new").OrderByDescending(r => r.Net), "sales");
            if (s.Top10Share >= 60 && pos.Count > 10)
                adds("warn", c.L("تركّز مرتفع: أكبر 10 عملاء يمثّلون " + P(s.Top10Share) + " من المبيعات؛ خسارة أحدهم مؤثرة.", "High concentration: the top 10 customers make " + P(s.Top10Share) + " of sales; losing one hurts."),
                    pos.Take(10), "sales");
            if (s.ByStatus["declining"] + s.ByStatus["dormant"] > 0)
                adds("warn", c.L(Customers(c, s.ByStatus["declining"] + s.ByStatus["dormant"]) + " بين متراجع وخامل يحتاجون متابعة.", (s.ByStatus["declining"] + s.ByStatus["dormant"]) + " declining or dormant customers need follow-up."),
                    rows.Where(r => r.Status == "declining" || r.Status == "dormant").OrderByDescending(r => r.AtRisk).ThenByDescending(r => r.PrevNet), "sales");

            // Debt older than 90 days is bad at a quarter or more of all receivables.
            if (s.Over90 > 0.005 && totalRec > 0)
                adds(s.Over90 / totalRec >= 0.25 ? "bad" : "warn", c.L("ذمم أقدم من 90 يوماً: " + N(s.Over90) + " (" + P(s.Over90 / totalRec * 100.0) + " من الذمم " + N(totalRec) + ").", "Receivables older than 90 days: " + N(s.Over90) + " (" + P(s.Over90 / totalRec * 100.0) + " of " + N(totalRec) + ")."),
                    rows.Where(r => r.Over90 > 0.005).OrderByDescending(r => r.Over90), "debt");
            // Flags an overall margin of 90 percent or more and lists each customer whose own
            // margin reaches that level.
            if (c.ShowProfit && s.Net > 0 && s.Profit / s.Net >= 0.9)
                adds("warn", c.L("هامش الربح الإجمالي " + P(s.Profit / s.Net * 100.0) + " غير طبيعي: غالباً كلفة كثير من الأصناف غير مسجّلة، فأرقام الربح هنا غير موثوقة.", "Overall margin " + P(s.Profit / s.Net * 100.0) + " is abnormal: many item costs are probably missing, so profit figures are unreliable."),
                    rows.Where(r => r.Net > 0.005 && r.Profit / r.Net >= 0.9).OrderByDescending(r => r.Net), "sales");
            if (s.OverLimit > 0)
                adds("bad", c.L(Customers(c, s.OverLimit) + " تجاوزوا حد الائتمان.", s.OverLimit + " customers are over their credit limit."),
                    rows.Where(r => r.CreditLimit > 0 && r.Balance > r.CreditLimit).OrderByDescending(r => r.Balance - r.CreditLimit), "debt");
            if (s.HighRisk > 0)
                adds("bad", c.L(Customers(c, s.HighRisk) + " بمخاطرة ائتمانية مرتفعة.", s.HighRisk + " customers have a high credit risk."),
                    rows.Where(r => r.RiskLevel == "high").OrderByDescending(r => r.Risk).ThenByDescending(r => r.Balance), "debt");
            if (s.SoleRisk > 0)
                adds("bad", c.L(Customers(c, s.SoleRisk) + " (مؤسسات فردية أو شركات شخص واحد) بذمة مرتفعة: خطر إفلاس لا يُسترد معه شيء؛ اطلب ضمانات.", s.SoleRisk + " sole establishments or one-person companies carry a high balance: insolvency risk with little recovery; ask for guarantees."),
                    rows.Where(r => r.SoleRisk).OrderByDescending(r => r.Balance), "debt");
            // Bad when at least 30 percent of customers who owe money are past the alert: 3 of 10
            // is bad, 2 of 10 a warning.
            if (s.PayLate > 0)
                adds(s.PayLate * 10 >= Math.Max(1, rows.Count(r => r.Balance > 0.005)) * 3 ? "bad" : "warn", c.L(Customers(c, s.PayLate) + " برصيد مدين تجاوزوا " + c.PayAlert + " يوماً بلا سداد: مؤشر تعثّر مالي.", s.PayLate + " customers owing money have not paid for over " + c.PayAlert + " days: a sign of financial distress."),
                    rows.Where(r => r.PayLate).OrderByDescending(r => r.LastPayDays < 0 ? int.MaxValue : r.LastPayDays).ThenByDescending(r => r.Balance), "debt");
            if (s.ProfitDebt > 0)
                adds("warn", c.L(Customers(c, s.ProfitDebt) + " بربحية عالية ومديونية مرتفعة: قلّص حدودهم الائتمانية أو حوّلهم إلى النقدي فقط.", s.ProfitDebt + " highly profitable customers are heavily indebted: cut their credit limits or move them to cash only."),
                    rows.Where(r => r.ProfitDebt).OrderByDescending(r => r.Balance), "debt");
            if (s.AtRisk > 0.005) {
                // The at-risk value is compared with the previous period's net when a trend
                // exists, and with this period's net otherwise; 10 percent or more is bad.
                double denom = s.HasTrend ? s.PrevNet : s.Net;
                string basis = s.HasTrend ? c.L(" من مبيعات الفترة السابقة", " of the previous period's sales") : c.L(" من مبيعات الفترة", " of the period's sales");
                adds(denom > 0 && s.AtRisk / denom >= 0.1 ? "bad" : "warn", c.L("مبيعات معرّضة للفقد: نحو " + N(s.AtRisk) + (denom > 0 ? " (" + P(s.AtRisk / denom * 100.0) + basis + ")" : "") + " من " + Customers(c, s.AtRiskCust) + " بين متراجع وخامل" + (s.LostValue > 0.005 ? "، وفُقد فعلاً نحو " + N(s.LostValue) + " من " + Customers(c, s.LostCust) + " مفقودين" : "") + ".", "Sales at risk: about " + N(s.AtRisk) + (denom > 0 ? " (" + P(s.AtRisk / denom * 100.0) + basis + ")" : "") + " from " + s.AtRiskCust + " declining or dormant customers" + (s.LostValue > 0.005 ? "; about " + N(s.LostValue) + " already lost from " + s.LostCust + " lost customers" : "") + "."),
                    rows.Where(r => r.AtRisk > 0.005 || r.LostValue > 0.005).OrderByDescending(r => r.AtRisk + r.LostValue), "sales");
            }
            if (s.LateBuyers > 0)
                adds("warn", c.L(Customers(c, s.LateBuyers) + " تجاوزوا موعد شرائهم المعتاد ولم يصبحوا خاملين بعد؛ الاتصال بهم الآن أسهل من استرجاعهم لاحقاً.", s.LateBuyers + " customers are past their usual purchase date but not dormant yet; calling now is easier than winning them back later."),
                    rows.Where(r => r.IsLate).OrderByDescending(r => r.LateDays), "buy");
            if (s.CallCount > 0)
                adds("info", c.L(Customers(c, s.CallCount) + " في قائمة «اتصل اليوم» للتحصيل، مرتّبين بالأولوية.", s.CallCount + " customers on the collection call list, by priority."),
                    rows.Where(r => r.CallScore > 0).OrderByDescending(r => r.CallScore), "debt");

            // The weakest collector against the portfolio average; ignored when nobody is meaningfully rated worse
            var worst = s.Delegates.Where(g => s.Delegates.Count > 1 && g.Receivables > 0 && s.Receivables > 0 && g.Receivables / s.Receivables >= 0.1)
                .OrderByDescending(g => g.OverduePct).FirstOrDefault();
            // The worst collector must share the board with another delegate and hold at least 10
            // percent of all receivables, and is reported only at 50 percent or more overdue and
            // at least 10 points above the portfolio rate: 52 against an average of 35 is
            // reported.
            double avgOv = s.Receivables > 0 ? Math.Min(100, s.Overdue / s.Receivables * 100.0) : 0;
            if (worst != null && worst.OverduePct >= 50 && worst.OverduePct >= avgOv + 10)
                adds("warn", c.L("أعلى نسبة متأخرات لدى المندوب " + worst.Name + ": " + P(worst.OverduePct) + " من ذممه " + N(worst.Receivables) + "، والمعدل العام " + P(avgOv) + ".", "Highest overdue share: delegate " + worst.Name + " with " + P(worst.OverduePct) + " of " + N(worst.Receivables) + " receivables (overall " + P(avgOv) + ")."),
                    rows.Where(r => DelegKey(r) == worst.Key && r.Balance > 0.005).OrderByDescending(r => r.Overdue).ThenByDescending(r => r.Balance), "debt");

            if (s.New > 0)
                adds("good", c.L("عملاء جدد (أُضيفت بطاقاتهم في الفترة): " + s.New + "، اشترى منهم " + rows.Count(r => r.Status == "new" && r.Invoices > 0) + ".", s.New + " new customers (cards added in the period), " + rows.Count(r => r.Status == "new" && r.Invoices > 0) + " of them bought."), rows.Where(r => r.Status == "new").OrderByDescending(r => r.Net), "sales");

            // Portfolio findings are sorted by severity; equal severities keep the order they were
            // added.
            s.Findings = s.Findings.OrderBy(z => SevOrder(z.Sev)).ToList();
            return s;
        }

        // Digits only in international form: a 00 prefix is dropped, a leading 0 is replaced by the country code, and a short number without the code gets it in front
        public static string NormalizePhone(string phone, string countryCode) {
            // A 00 prefix is stripped first, so 00 followed by 966 and nine digits stays as 966
            // plus nine digits. A single leading 0 is swapped for the code. A number of up to 10
            // digits that does not already start with the code gets it in front; with no code a
            // number is returned with only the 00 and leading 0 steps applied.
            var sb = new System.Text.StringBuilder();
            foreach (char ch in phone ?? "") if (ch >= '0' && ch <= '9') sb.Append(ch);
            string s = sb.ToString();
            if (s.StartsWith("00")) s = s.Substring(2);
            string cc = (countryCode ?? "").Trim().TrimStart('0', '+');
            // TrimStart drops every leading zero, not just one, before the code is attached.
            if (s.StartsWith("0")) s = cc + s.TrimStart('0');
            else if (cc.Length > 0 && s.Length > 0 && s.Length <= 10 && !s.StartsWith(cc)) s = cc + s;
            return s;
        }

        // Grouping key for a delegate: placeholder names count as none, and a missing name falls back to the delegate id
        private static string DelegKey(CustAnaRow r) {
            // Placeholder delegate names are treated as blank, and the comparison with the English
            // placeholder ignores case.
            string k = (r.Delegate ?? "").Trim();
            if (k == "بدون تحديد" || k == "غير محدد" || k == "لا يوجد" || k.Equals("Not defined", StringComparison.OrdinalIgnoreCase)) k = "";
            if (k != "") return k;
            // Rows without a usable name group under #id when they have a delegate id, and under
            // an empty key when they have none.
            return r.DelegId > 0 ? "#" + r.DelegId : "";
        }

        // Portfolio split by delegate; a customer with no delegate name groups under the delegate id so distinct delegates stay apart
        private static List<CustAnaDelegate> DelegateBoard(List<CustAnaRow> rows, Ctx c) {
            // Groups rows by DelegKey and sums each group; the unnamed group shows a localized
            // no-delegate label and sorts last, the rest by net and then receivables, highest
            // first.
            string noName = c.L("بلا مندوب", "No delegate");
            return rows.GroupBy(DelegKey).Select(g => {
                var to = new CustAnaDelegate {
                    Id = g.Max(r => r.DelegId), Key = g.Key, Name = g.Key != "" ? g.Key : noName, Customers = g.Count(),
                    Active = g.Count(r => r.Invoices > 0 && r.Status != "new"),
                    Net = g.Sum(r => r.Net), PrevNet = g.Sum(r => r.PrevNet), Profit = g.Sum(r => r.Profit),
                    Receivables = g.Where(r => r.Balance > 0).Sum(r => r.Balance), Overdue = g.Sum(r => r.Overdue), Over90 = g.Sum(r => r.Over90),
                    Receipts = g.Sum(r => r.Receipts), New = g.Count(r => r.Status == "new"), Lost = g.Count(r => r.Status == "lost"),
                    AtRiskCust = g.Count(r => r.AtRisk > 0.005), AtRisk = g.Sum(r => r.AtRisk),
                    HighRisk = g.Count(r => r.RiskLevel == "high"), Late = g.Count(r => r.IsLate)
                };
                to.HasTrend = to.PrevNet > 0.005 && !c.PrevPartial;
                to.TrendPct = to.HasTrend ? Math.Round((to.Net - to.PrevNet) / to.PrevNet * 100.0, 1) : 0;
                // Overdue share of the group's receivables, capped at 100 and 0 when the group has
                // no positive balance.
                to.OverduePct = to.Receivables > 0.005 ? Math.Round(Math.Min(100, to.Overdue / to.Receivables * 100.0), 1) : 0;
                return to;
            }).OrderBy(d => d.Name == noName ? 1 : 0).ThenByDescending(d => d.Net).ThenByDescending(d => d.Receivables).ToList();
        }

        /// <summary>
        /// Returns one entry per month for the month containing To and the eleven before it, filled
        /// with sales, returns and receipts for one account. Sales and returns use CustKey, so #ca
        /// must exist; receipts read the ledger by account id.
        /// </summary>
        private static async Task<List<CustAnaMonth>> MonthsAsync(SqlConnection conn, int aid, Ctx c) {
            DateTime firstMonth = new DateTime(c.To.Year, c.To.Month, 1).AddMonths(1); // first day of the month after the period, end exclusive
            // Twelve months back from the exclusive end.
            DateTime ms = firstMonth.AddMonths(-12);
            var map = new SortedDictionary<string, CustAnaMonth>(StringComparer.Ordinal);
            // Fixed-width yyyy-MM keys with ordinal sorting keep the months in date order.
            for (DateTime m = ms; m < firstMonth; m = m.AddMonths(1)) map[m.ToString("yyyy-MM", CultureInfo.InvariantCulture)] = new CustAnaMonth { Label = m.ToString("yyyy-MM", CultureInfo.InvariantCulture) };

            // CONVERT style 126 is ISO 8601, so its first seven characters are yyyy-MM and match
            // the keys above. The batch returns two result sets, sales and returns first, then
            // receipts.
            string sql = "SELECT CONVERT(char(7), s.IDate, 126) AS Ym, " +
                "SUM(CASE WHEN s.IType = 22 THEN " + NetExpr + " ELSE 0 END) AS Sales, " +
                "SUM(CASE WHEN s.IType = 23 THEN " + NetExpr + " ELSE 0 END) AS Ret " +
                "FROM tblSaleInvoice s " + CustKey +
                "WHERE ISNULL(s.IsDelete,0) = 0 AND s.IType IN (22,23) AND k.CAID = @aid AND s.IDate >= @ms AND s.IDate < @me" + (c.Branch > 0 ? " AND s.BranchID = @b" : "") + " GROUP BY CONVERT(char(7), s.IDate, 126); " +
                "SELECT CONVERT(char(7), t.TDate, 126) AS Ym, SUM(ISNULL(t.LTotal,0)) AS Rcpt FROM tblTeacher t WHERE t.AID = @aid AND t.Ttype = 2 AND t.Mtype IN (7,9) AND t.TDate >= @ms AND t.TDate < @me GROUP BY CONVERT(char(7), t.TDate, 126)";

            using (var cmd = Cmd(conn, sql, c)) {
                cmd.Parameters.Add("@aid", SqlDbType.Int).Value = aid;
                cmd.Parameters.Add("@ms", SqlDbType.DateTime).Value = ms;
                cmd.Parameters.Add("@me", SqlDbType.DateTime).Value = firstMonth;
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false)) {
                    while (await r.ReadAsync().ConfigureAwait(false)) {
                        if (map.TryGetValue(S(r, "Ym"), out var m)) { m.Sales = D(r, "Sales"); m.Returns = D(r, "Ret"); }
                    }
                    // Moves to the receipts result set; rows for months outside the map are
                    // ignored.
                    await r.NextResultAsync().ConfigureAwait(false);
                    while (await r.ReadAsync().ConfigureAwait(false)) {
                        if (map.TryGetValue(S(r, "Ym"), out var m)) { m.Receipts = D(r, "Rcpt"); }
                    }
                }
            }
            // Leading months with no activity are removed, but at least one month always remains.
            var list = map.Values.ToList();
            while (list.Count > 1 && list[0].Sales == 0 && list[0].Returns == 0 && list[0].Receipts == 0) list.RemoveAt(0);
            return list;
        }

        /// <summary>
        /// Splits one account's invoice lines by item for the current and previous periods and
        /// stores the top items and the stopped items on d.
        /// </summary>
        private static async Task ItemsAsync(SqlConnection conn, int aid, Ctx c, CustAnaDetail d) {
            // Line value is quantity times price less both line discounts as percentages: 10 at 5
            // with discounts of 10 and 5 gives 50 - 50 * 15 / 100 = 42.5.
            string val = "(ISNULL(m.Quant,0) * ISNULL(m.LPrice,0) - ISNULL(m.Quant,0) * ISNULL(m.LPrice,0) * (ISNULL(m.Dis,0) + ISNULL(m.Dis2,0)) / 100)";
            string sgn = "(CASE WHEN s.IType = 22 THEN 1 ELSE -1 END)";
            // Type 22 lines add and other lines subtract; the date filter spans from PrevFrom to
            // To1, so both periods come from one pass, grouped by item.
            string sql = "SELECT m.MID, MAX(ISNULL(i.MNo,'')) AS Code, MAX(ISNULL(i.ANa,'')) AS ANa, MAX(ISNULL(i.ENa,'')) AS ENa, " +
                " SUM(CASE WHEN s.IDate >= @f AND s.IDate < @t1 THEN " + sgn + " * ISNULL(m.Quant,0) ELSE 0 END) AS QCur, " +
                " SUM(CASE WHEN s.IDate >= @f AND s.IDate < @t1 THEN " + sgn + " * " + val + " ELSE 0 END) AS VCur, " +
                " SUM(CASE WHEN s.IDate >= @pf AND s.IDate < @pt1 THEN " + sgn + " * " + val + " ELSE 0 END) AS VPrev, " +
                " MAX(CASE WHEN s.IType = 22 THEN s.IDate END) AS LastD " +
                "FROM tblSaleInvoice s " + CustKey + "JOIN tblMatMoves m ON m.IID = s.IID AND m.IType = s.IType LEFT JOIN tblMats i ON i.MID = m.MID " +
                "WHERE ISNULL(s.IsDelete,0) = 0 AND ISNULL(m.IsDelete,0) = 0 AND s.IType IN (22,23) AND k.CAID = @aid " +
                " AND s.IDate >= @pf AND s.IDate < @t1" + (c.Branch > 0 ? " AND s.BranchID = @b" : "") + " GROUP BY m.MID";
            var all = new List<CustAnaItem>();
            using (var cmd = Cmd(conn, sql, c)) {
                cmd.Parameters.Add("@aid", SqlDbType.Int).Value = aid;
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false)) {
                        var ld = Dt(r, "LastD");
                        all.Add(new CustAnaItem { Code = S(r, "Code"), Name = c.Ar ? (S(r, "ANa") != "" ? S(r, "ANa") : S(r, "ENa")) : (S(r, "ENa") != "" ? S(r, "ENa") : S(r, "ANa")), Qty = D(r, "QCur"), Value = D(r, "VCur"), PrevValue = D(r, "VPrev"), LastDate = ld.HasValue ? Iso(ld.Value) : "" });
                    }
            }
            // Top items are the ten largest positive current values.
            d.TopItems = all.Where(i => i.Value > 0.005).OrderByDescending(i => i.Value).Take(10).ToList();
            // Stopped items had value in the previous period and none in the current one, the ten
            // largest previous values first.
            d.Stopped = all.Where(i => i.PrevValue > 0.005 && i.Value <= 0.005).OrderByDescending(i => i.PrevValue).Take(10).ToList();
        }

        /// <summary>
        /// Throws ArgumentNullException for a null, empty or whitespace connection string.
        /// </summary>
        private static string Need(string cs) {
            if (string.IsNullOrWhiteSpace(cs)) throw new ArgumentNullException("connStr", "Analytics engine needs the company connection string");
            return cs;
        }

        private static SqlCommand Cmd(SqlConnection conn, string sql, Ctx c) {
            var cmd = new SqlCommand(sql, conn) { CommandTimeout = 180 };
            cmd.Parameters.Add("@f", SqlDbType.DateTime).Value = c.From;
            cmd.Parameters.Add("@t1", SqlDbType.DateTime).Value = c.To1;
            cmd.Parameters.Add("@pf", SqlDbType.DateTime).Value = c.PrevFrom;
            cmd.Parameters.Add("@pt1", SqlDbType.DateTime).Value = c.PrevTo1;
            // @d90 is 90 days before To1, so the window covers the last 90 days up to and
            // including To.
            cmd.Parameters.Add("@d90", SqlDbType.DateTime).Value = c.To1.AddDays(-90);
            cmd.Parameters.Add("@now", SqlDbType.DateTime).Value = c.Today;
            cmd.Parameters.Add("@b", SqlDbType.Int).Value = c.Branch;
            return cmd;
        }

        /// <summary>
        /// Fixed yyyy-MM-dd text; LastPayDays parses this same format back.
        /// </summary>
        private static string Iso(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        /// <summary>
        /// The reader helpers turn null and DBNull into 0, 0.0, an empty string or null; S also
        /// trims.
        /// </summary>
        private static int I(IDataRecord r, string c) { object v = r[c]; return v == null || v is DBNull ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture); }
        private static double D(IDataRecord r, string c) { object v = r[c]; return v == null || v is DBNull ? 0.0 : Convert.ToDouble(v, CultureInfo.InvariantCulture); }
        private static string S(IDataRecord r, string c) { object v = r[c]; return v == null || v is DBNull ? "" : Convert.ToString(v, CultureInfo.InvariantCulture).Trim(); }
        private static DateTime? Dt(IDataRecord r, string c) { object v = r[c]; return v == null || v is DBNull ? (DateTime?)null : Convert.ToDateTime(v, CultureInfo.InvariantCulture); }

        // Dialing codes by ISO alpha-2 country, used when the settings hold no dialing code
        private static readonly Dictionary<string, string> DialCodes = new Dictionary<string, string> {
            { "SA", "966" }, { "AE", "971" }, { "KW", "965" }, { "QA", "974" }, { "BH", "973" }, { "OM", "968" }, { "YE", "967" }, { "JO", "962" },
            { "IQ", "964" }, { "SY", "963" }, { "LB", "961" }, { "PS", "970" }, { "EG", "20" }, { "SD", "249" }, { "LY", "218" }, { "TN", "216" },
            { "DZ", "213" }, { "MA", "212" }, { "TR", "90" }, { "CA", "1" }, { "US", "1" }, { "GB", "44" }
        };

        /// <summary>
        /// Card data read by LoadCustomersAsync and copied into the rows by ComputeRowsAsync; Wa,
        /// CardName and CardColor are filled after the main read.
        /// </summary>
        private class Cust {
            public int Aid, Mid, CDays, DelegId, LegalForm, CardStatus;
            public double Limit;
            public DateTime? Created;
            public string No, ArName, EnName, Deleg, City, Phone, Wa, Mobile, Tel, CardName, CardColor;
        }

        /// <summary>
        /// Per-request state: MakeCtx sets the dates, language, branch and alert days, and
        /// ComputeRowsAsync later sets DataStart, PrevPartial, MinDebt and PortMargin for Score,
        /// the flag helpers and Summarize.
        /// </summary>
        private sealed class Ctx {
            public bool Ar, ShowProfit;
            public DateTime From, To, To1, PrevFrom, PrevTo1, Today;
            public int PayAlert = 30, Branch;
            public DateTime? DataStart;
            public bool PrevPartial;
            public double MinDebt; // Half the average debit balance across customers; smaller balances are not flagged
            /// <summary>
            /// A value of -1 means no portfolio margin, either because profit is hidden or because
            /// no customer has positive net sales.
            /// </summary>
            public double PortMargin = -1;
            public string L(string a, string e) { return Ar ? a : e; }
        }
    }
}
