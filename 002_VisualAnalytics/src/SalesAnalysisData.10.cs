/*
 * Reconciles the total of type-22 sales invoices in a date range, and optionally a branch, against
 * the signed sum of their sale-account ledger rows, then reconciles that sum against the full
 * ledger of those accounts. Everything runs on one open SqlConnection. It probes the schema for
 * optional tables and columns, then fills the session temp tables #ra, #rc, #rs and #ri, which
 * later queries join to; that is why the create, fill, query and drop steps must stay in this
 * order on the same connection. Per-invoice and per-document gaps are sorted into reasons keyed by
 * strings. Amounts below RecEps are pooled as "crumbs", and whatever the reasons do not cover is
 * reported as unexplained.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Visual.Analytics
{
    public static partial class SalesAnalysisData
    {
        /// <summary>
        /// Fills one LormetroRecResult. The ar flag goes only to MakeCtx, and connStr is passed
        /// through Need before the connection is opened.
        /// </summary>
        public static async Task<LormetroRecResult> ReconcileAsync(LormetroAnaRequest req, bool ar, string connStr)
        {
            LormetroRecResult res;
            bool hasCp;
            Dictionary<int, string> bsAcc;
            Dictionary<string, LormetroRecReason> rs;
            // crumbs and crumbN hold the sum and count of nonzero gaps smaller than RecEps that
            // the add delegate diverts from the reasons.
            double crumbs;
            // o and q become the count and local-currency sum of invoices that balance in Total
            // but not in LTotal. They are reused and reset before the invoice loop.
            int crumbN, o;
            double q = 0;
            Func<string, LormetroRecReason> get;
            Func<double, bool> add;
            // A null request falls back to a default LormetroAnaRequest.
            Ctx c = MakeCtx(req ?? new LormetroAnaRequest(), ar, false);
            // From and To are kept as strings because documents are later compared with them by
            // ordinal string comparison.
            res = new LormetroRecResult { From = Iso(c.From), To = Iso(c.To), Branch = c.Branch };
            // A Branch of zero or less means all branches, and every @b filter below is then left
            // out.
            bool brn = c.Branch > 0;
            using (SqlConnection conn = new SqlConnection(Need(connStr)))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // Columns that may or may not exist
                HashSet<string> tc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Columns of tblTeacher go into tc and those of tblSaleInvoice into c.Si, which
                // later decides whether x.IsDelete may be read.
                using (SqlCommand cmd = new SqlCommand("SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME IN ('tblSaleInvoice','tblTeacher')", conn))
                using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                        (S(r, "TABLE_NAME").Equals("tblTeacher", StringComparison.OrdinalIgnoreCase) ? tc : c.Si).Add(S(r, "COLUMN_NAME"));
                // Without an IsOld column, tbKeep depends only on TbOk, and the document query
                // returns constant zeros for the old flags.
                bool hasIsOld = tc.Contains("IsOld");

                // Uses a half-open range: rows count when @f <= TDate < @t1.
                string tbRow = "t.TDate >= @f AND t.TDate < @t1" + (brn ? " AND t.BranchID = @b" : "");   // ledger on OUR date
                // Same half-open range, but on the invoice's own date. Only these invoices go into
                // #ri and into the header list.
                string invWhere = "s.IType = 22 AND s.IDate >= @f AND s.IDate < @t1" + (brn ? " AND s.BranchID = @b" : "");

                // Optional tables and columns
                bool hasFinal, hasMatAcc, hasMatDef, hasMmSale;
                // A SELECT without FROM returns exactly one row of four 0/1 flags. Each flag is 1
                // only when every object it names exists.
                using (SqlCommand cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID('tblFinalAcc') IS NOT NULL AND COL_LENGTH('tblFinalAcc','FAType') IS NOT NULL AND COL_LENGTH('tblAccounts','FAID1') IS NOT NULL THEN 1 ELSE 0 END, "
                                                     + "CASE WHEN COL_LENGTH('tblPropInvoice','MatAcc3') IS NOT NULL AND COL_LENGTH('tblPropInvoice','Opt3') IS NOT NULL AND COL_LENGTH('tblPropInvoice','Tp') IS NOT NULL THEN 1 ELSE 0 END, "
                                                     + "CASE WHEN COL_LENGTH('tblAccMatDef','ANa') IS NOT NULL AND COL_LENGTH('tblAccMatDef','Aid') IS NOT NULL THEN 1 ELSE 0 END, "
                                                     + "CASE WHEN COL_LENGTH('tblMatMoves','AIDsale') IS NOT NULL AND COL_LENGTH('tblMatMoves','IType') IS NOT NULL THEN 1 ELSE 0 END", conn))
                using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    // The one row is always present, so the result of ReadAsync is not checked.
                    await r.ReadAsync().ConfigureAwait(false);
                    hasFinal = r.GetInt32(0) == 1;
                    hasMatAcc = r.GetInt32(1) == 1;
                    hasMatDef = r.GetInt32(2) == 1;
                    hasMmSale = r.GetInt32(3) == 1;
                }

                // itemLegOf builds a SQL predicate for item rows. The row's account must be in #rc
                // and be a Ttype 2 row. It must not be the invoice's credit account, and its
                // opposite side must be the invoice party while the account is none of party, tax,
                // cash, visa or bank. "s" reads these from tblSaleInvoice, and any other alias
                // reads them from #ri. Without both counterpart columns it returns (1=0), so it
                // never matches. saleLeg is either the credit-account row or an item row.
                hasCp = tc.Contains("AIDDebt") && tc.Contains("AIDCredit"); Func<string, string> itemLegOf = p => { if (!hasCp) return "(1=0)"; string keys, pty, alist; if (p == "s") { keys = "ISNULL(s.AIDcredit,0)"; pty = c.SI("AIDDebt"); alist = pty + ", " + c.SI("AIDtax") + ", " + c.SI("AIDCash") + ", " + c.SI("AIDVisa") + ", " + c.SI("AIDBank"); } else { keys = p + ".Acc"; pty = p + ".Pty"; alist = p + ".Pty, " + p + ".Tx, " + p + ".Ca, " + p + ".Vi, " + p + ".Bk"; } return "(k.AID IS NOT NULL AND t.Ttype = 2 AND t.AID <> " + keys + " AND (CASE WHEN t.AIDDebt = t.AID THEN t.AIDCredit ELSE t.AIDDebt END) = " + pty + " AND t.AID NOT IN (" + alist + "))"; }; string itemLeg = itemLegOf("i"); string saleLeg = "(t.AID = i.Acc OR " + itemLeg + ")";

                // Drops any leftovers from an earlier call on the same session before creating the
                // tables again. The #ri column names match what itemLegOf expects for a non-"s"
                // alias.
                string d = "IF OBJECT_ID('tempdb..#rs') IS NOT NULL DROP TABLE #rs; "
                         + "IF OBJECT_ID('tempdb..#ri') IS NOT NULL DROP TABLE #ri; "
                         + "IF OBJECT_ID('tempdb..#ra') IS NOT NULL DROP TABLE #ra; "
                         + "IF OBJECT_ID('tempdb..#rc') IS NOT NULL DROP TABLE #rc; "
                         + "CREATE TABLE #ra (AID int PRIMARY KEY); CREATE TABLE #rs (AID int PRIMARY KEY, TbOk int); CREATE TABLE #ri (IID int, Acc int, Pty int, Tx int, Ca int, Vi int, Bk int); CREATE TABLE #rc (AID int PRIMARY KEY); ";
                using (SqlCommand cmd = new SqlCommand(d, conn))
                {
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                    // Collects up to three sources of candidate item accounts, each only when its
                    // probe flag is set. The first source keeps only invoice properties with bit
                    // 262144 set in Opt3.
                    List < string > rc = new List<string>(); if (hasMatAcc) rc.Add("SELECT ISNULL(MatAcc3,0) AS AID FROM tblPropInvoice WHERE Tp = 22 AND (ISNULL(Opt3,0) & 262144) <> 0"); if (hasMatDef) rc.Add("SELECT ISNULL(Aid,0) AS AID FROM tblAccMatDef WHERE UPPER(ANa) = 'ACC412'"); if (hasMmSale) rc.Add("SELECT ISNULL(AIDsale,0) AS AID FROM tblMatMoves WHERE IType = 22");
                    // Runs as one batch. #ra first gets the credit accounts of all type-22
                    // invoices, without a date limit. #rc gets the positive union of item
                    // accounts. Item-leg accounts are added to #ra only if they are not there yet,
                    // because AID is its primary key. #rs copies #ra with TbOk = 0 for AType 32;
                    // when hasFinal is set, accounts whose final-account FAType is 0 are dropped,
                    // and accounts with no final account are kept through the -1 default. #ri
                    // holds the in-range invoices, indexed on IID for the joins below.
                    string d2 = "INSERT INTO #ra (AID) SELECT DISTINCT s.AIDcredit FROM tblSaleInvoice s WHERE s.IType = 22 AND ISNULL(s.AIDcredit,0) > 0; " + (rc.Count > 0 ? "INSERT INTO #rc (AID) SELECT DISTINCT x.AID FROM (" + string.Join(" UNION ", rc) + ") x WHERE x.AID > 0; " : "") + (hasCp && rc.Count > 0 ? "INSERT INTO #ra (AID) SELECT DISTINCT t.AID FROM tblTeacher t JOIN tblSaleInvoice s ON s.IID = t.Mnum AND s.IType = 22 JOIN #rc k ON k.AID = t.AID WHERE t.Mtype = 22 AND " + itemLegOf("s") + " AND NOT EXISTS (SELECT 1 FROM #ra a WHERE a.AID = t.AID); " : "") + "INSERT INTO #rs (AID, TbOk) SELECT a.AID, CASE WHEN a.AType <> 32 THEN 1 ELSE 0 END FROM tblAccounts a JOIN #ra x ON x.AID = a.AID" + (hasFinal ? " LEFT JOIN tblFinalAcc f ON f.FAID = a.FAID1 WHERE ISNULL(f.FAType,-1) <> 0" : "") + "; INSERT INTO #ri (IID, Acc, Pty, Tx, Ca, Vi, Bk) SELECT s.IID, ISNULL(s.AIDcredit,0), " + c.SI("AIDDebt") + ", " + c.SI("AIDtax") + ", " + c.SI("AIDCash") + ", " + c.SI("AIDVisa") + ", " + c.SI("AIDBank") + " FROM tblSaleInvoice s WHERE " + invWhere + "; CREATE CLUSTERED INDEX IX_ri ON #ri (IID);";
                    // Goes through Cmd because the batch uses @f, @t1 and @b; the parameter-free
                    // commands use a plain SqlCommand.
                    using (SqlCommand cmd2 = Cmd(conn, d2, c)) await cmd2.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                // bsAcc holds the accounts that are in #ra but were filtered out of #rs, labelled
                // as "ANo name" with the ends trimmed.
                bsAcc = new Dictionary<int, string>(); 
                using (SqlCommand cmd = new SqlCommand("SELECT a.AID, ISNULL(a.ANo,'') AS ANo, ISNULL(a.ANa,'') AS ANa, ISNULL(a.ENa,'') AS ENa FROM tblAccounts a JOIN #ra x ON x.AID = a.AID WHERE NOT EXISTS (SELECT 1 FROM #rs r WHERE r.AID = a.AID)", conn))
                using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false)) bsAcc[I(r, "AID")] = (S(r, "ANo") + " " + Nm(c, S(r, "ANa"), S(r, "ENa"))).Trim();

                // ── Invoice headers ──
                Dictionary<int, RecInv> invs = new Dictionary<int, RecInv>();
                // VC is the sum of the VComp and VSuq columns. RecExpected and the vcomp reason
                // compare against it later.
                string g = "SELECT s.IID, " + c.SI("PropID") + " AS PropId, " + c.ST("INum") + " AS INum, s.IDate, ISNULL(s.Total,0) AS Total, " +
                           c.SI("LTotal") + " AS LTotal, ISNULL(s.Dis,0) AS Dis, " + c.SI("TaxTotal") + " AS Tax, " + c.SI("IsDelete") + " AS IsDel, " +
                           c.SI("IsPost") + " AS IsPost, " + c.SI("HowBill") + " AS HowBill, " + c.SI("EditCnt") + " AS EditCnt, ISNULL(s.AIDcredit,0) AS Acc, ISNULL(s.BranchID,0) AS BranchID, " +
                           c.SI("AIDdis") + " AS AccDis, (" + c.SI("VComp") + " + " + c.SI("VSuq") + ") AS VC FROM tblSaleInvoice s WHERE " + invWhere;
                using (SqlCommand cmd = Cmd(conn, g, c))
                using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    { 
                        DateTime? dt = Dt(r, "IDate"); RecInv x = new RecInv
                        {
                            Iid = I(r, "IID"), PropId = I(r, "PropId"),
                            No = S(r, "INum"), Date = dt.HasValue ? Iso(dt.Value) : "", Total = D(r, "Total"),
                            LTotal = D(r, "LTotal"), Dis = D(r, "Dis"), Tax = D(r, "Tax"),
                            Deleted = I(r, "IsDel") != 0, Posted = I(r, "IsPost") != 0,
                            HowBill = I(r, "HowBill"), EditCnt = I(r, "EditCnt"),
                            Acc = I(r, "Acc"), BranchId = I(r, "BranchID"), AccDis = I(r, "AccDis"),
                            VC = D(r, "VC")
                        };
                        // If an IID comes back twice, the first row read is kept.
                        if (!invs.ContainsKey(x.Iid)) invs[x.Iid] = x;
                    }

                // ── Aggregate from Tb, based on the invoice GID ──
                string h = "(ISNULL(t.TDate,'19000101') >= @f AND ISNULL(t.TDate,'19000101') < @t1)";
                string i = brn ? "(ISNULL(t.BranchID,0) = @b)" : "(1=1)";
                // When IsOld exists, a null IsOld counts as old, so such rows are kept out of the
                // trial-balance total.
                string tbKeep = (hasIsOld ? "(ISNULL(t.IsOld,1) = 0 AND " : "(") + "r.TbOk = 1)";
                // Ttype 2 adds and Ttype 1 subtracts; any other Ttype counts as 0. For example,
                // Ttype 1 with LTotal 100 gives -100.
                string rawSign = "(CASE WHEN t.Ttype = 2 THEN 1 WHEN t.Ttype = 1 THEN -1 ELSE 0 END) * ISNULL(t.LTotal,0)";
                // Builds one row per in-range invoice. For rows on #rs accounts, GAll splits
                // exactly into GIn, GDate, GBranch and GExcl: out of range, in range but wrong
                // branch, in range and branch but not kept, and kept. PT is the Total over sale
                // legs, and PTrs is the same limited to #rs accounts. OutBook and OutItem are the
                // sale legs outside #rs; they cannot overlap because an item leg excludes the
                // credit account. BalT and BalL are the negated sums over all rows, so they are
                // zero when the entry balances.
                g = "SELECT t.Mnum AS IID, SUM(CASE WHEN r.AID IS NOT NULL THEN " + rawSign + " ELSE 0 END) AS GAll, "
                  + "SUM(CASE WHEN r.AID IS NOT NULL THEN (CASE WHEN t.Ttype = 2 THEN 1 WHEN t.Ttype = 1 THEN -1 ELSE 0 END) * ISNULL(t.Total,0) ELSE 0 END) AS GAllT, "
                  + "SUM(CASE WHEN r.AID IS NOT NULL AND " + h + " AND " + i + " AND " + tbKeep + " THEN " + rawSign + " ELSE 0 END) AS GIn, "
                  + "SUM(CASE WHEN r.AID IS NOT NULL AND NOT " + h + " THEN " + rawSign + " ELSE 0 END) AS GDate, "
                  + "SUM(CASE WHEN r.AID IS NOT NULL AND " + h + " AND NOT " + i + " THEN " + rawSign + " ELSE 0 END) AS GBranch, "
                  + "SUM(CASE WHEN r.AID IS NOT NULL AND " + h + " AND " + i + " AND NOT " + tbKeep + " THEN " + rawSign + " ELSE 0 END) AS GExcl, "
                  + "SUM(CASE WHEN " + saleLeg + " THEN (CASE WHEN t.Ttype = 2 THEN 1 WHEN t.Ttype = 1 THEN -1 ELSE 0 END) * ISNULL(t.Total,0) ELSE 0 END) AS PT, "
                  + "SUM(CASE WHEN r.AID IS NOT NULL AND " + saleLeg + " THEN (CASE WHEN t.Ttype = 2 THEN 1 WHEN t.Ttype = 1 THEN -1 ELSE 0 END) * ISNULL(t.Total,0) ELSE 0 END) AS PTrs, "
                  + "SUM(CASE WHEN r.AID IS NULL AND t.AID = i.Acc THEN (CASE WHEN t.Ttype = 2 THEN 1 WHEN t.Ttype = 1 THEN -1 ELSE 0 END) * ISNULL(t.Total,0) ELSE 0 END) AS OutBook, "
                  + "SUM(CASE WHEN r.AID IS NULL AND " + itemLeg + " THEN (CASE WHEN t.Ttype = 2 THEN 1 WHEN t.Ttype = 1 THEN -1 ELSE 0 END) * ISNULL(t.Total,0) ELSE 0 END) AS OutItem, "
                  + "MIN(CASE WHEN r.AID IS NULL AND " + itemLeg + " THEN t.AID END) AS OutAcc, "
                  + "SUM(-(CASE WHEN t.Ttype = 2 THEN 1 WHEN t.Ttype = 1 THEN -1 ELSE 0 END) * ISNULL(t.Total,0)) AS BalT, "
                  + "SUM(-(CASE WHEN t.Ttype = 2 THEN 1 WHEN t.Ttype = 1 THEN -1 ELSE 0 END) * ISNULL(t.LTotal,0)) AS BalL, "
                  + "COUNT(r.AID) AS NS, SUM(CASE WHEN " + saleLeg + " THEN 1 ELSE 0 END) AS NSL, "
                  + "COUNT(*) AS NAll, MIN(CASE WHEN r.AID IS NOT NULL OR " + saleLeg + " THEN t.TDate END) AS TD "
                  + "FROM tblTeacher t JOIN #ri i ON i.IID = t.Mnum LEFT JOIN #rs r ON r.AID = t.AID LEFT JOIN #rc k ON k.AID = t.AID "
                  + "WHERE t.Mtype = 22 GROUP BY t.Mnum";
                using (SqlCommand cmd = Cmd(conn, g, c))
                using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        RecInv x;
                        // Aggregates for an invoice missing from the header list are dropped.
                        // Invoices with no ledger rows keep their default fields, and NAll stays
                        // 0.
                        if (invs.TryGetValue(I(r, "IID"), out x))
                        {
                            x.GAll = D(r, "GAll"); x.GAllT = D(r, "GAllT"); x.GIn = D(r, "GIn"); x.GDate = D(r, "GDate"); x.GBranch = D(r, "GBranch"); x.GExcl = D(r, "GExcl");
                            x.PT = D(r, "PT"); x.PTrs = D(r, "PTrs"); x.OutBook = D(r, "OutBook"); x.OutItem = D(r, "OutItem");
                            x.OutAcc = I(r, "OutAcc"); x.BalT = D(r, "BalT"); x.BalL = D(r, "BalL"); x.NS = I(r, "NS"); x.NSL = I(r, "NSL"); x.NAll = I(r, "NAll");
                            DateTime? td = Dt(r, "TD"); x.EntryDate = td.HasValue ? Iso(td.Value) : "";
                        }
                    }

                // ── Non-sale rows and invoice items with selection not matching Tb, by GID ──
                List < RecDoc > docs = new List<RecDoc>(), excl = new List<RecDoc>(); g = "SELECT ISNULL(t.Mtype,0) AS Mtype, ISNULL(t.Mnum,0) AS Mnum, MAX(ISNULL(t.PropID,0)) AS PropId, MAX(ISNULL(t.MNo,'')) AS MNo, MIN(t.TDate) AS TD, "
                      + "MIN(t.AID) AS Aid, SUM((CASE WHEN t.Ttype = 2 THEN 1 WHEN t.Ttype = 1 THEN -1 ELSE 0 END) * ISNULL(t.LTotal,0)) AS V, "
                      + (hasIsOld ? "MAX(CASE WHEN t.IsOld IS NULL THEN 1 ELSE 0 END) AS OldNull, MAX(CASE WHEN t.IsOld <> 0 THEN 1 ELSE 0 END) AS IsOld, "
                                  : "0 AS OldNull, 0 AS IsOld, ")
                      + "MAX(CASE WHEN r.TbOk = 1 THEN 0 ELSE 1 END) AS Final, CASE WHEN " + tbKeep + " THEN 1 ELSE 0 END AS InTb, "
                      + "MAX(CASE WHEN x.IID IS NULL THEN 0 ELSE 1 END) AS XF, MAX(" + (c.Si.Contains("IsDelete") ? "CAST(ISNULL(x.IsDelete,0) AS int)" : "0") + ") AS XDel, "
                      + "MIN(x.IDate) AS XD, MAX(ISNULL(x.BranchID,0)) AS XB "
                      + "FROM tblTeacher t JOIN #rs r ON r.AID = t.AID "
                      + "LEFT JOIN #ri i ON t.Mtype = 22 AND i.IID = t.Mnum "
                      + "LEFT JOIN tblSaleInvoice x ON t.Mtype = 22 AND x.IID = t.Mnum AND x.IType = 22 "
                      + "WHERE " + tbRow + " " +
                      "AND NOT (" + tbKeep + " AND t.Mtype = 22 AND i.IID IS NOT NULL) " +
                      "GROUP BY ISNULL(t.Mtype,0), ISNULL(t.Mnum,0), CASE WHEN " + tbKeep + " THEN 1 ELSE 0 END";
                // Reads rows on #rs accounts dated in range, except kept rows that belong to an
                // in-range invoice, because those were already counted in GIn. The grouping
                // includes the kept flag, so a document with mixed rows yields two entries. V is
                // the signed LTotal sum, and the X columns describe the matching sales invoice, if
                // one exists.
                using (SqlCommand cmd = Cmd(conn, g, c))
                using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        DateTime? td = Dt(r, "TD"); DateTime? xd = Dt(r, "XD");
                        RecDoc x = new RecDoc
                        {
                            Mtype = I(r, "Mtype"), Mnum = I(r, "Mnum"), PropId = I(r, "PropId"), No = S(r, "MNo"),
                            TDate = td.HasValue ? Iso(td.Value) : "", Aid = I(r, "Aid"), V = D(r, "V"),
                            IsOldNull = I(r, "OldNull") != 0, IsOld = I(r, "IsOld") != 0,
                            Final = I(r, "Final") != 0, InvFound = I(r, "XF") != 0, InvDeleted = I(r, "XDel") != 0,
                            InvDate = xd.HasValue ? Iso(xd.Value) : "", InvBranch = I(r, "XB")
                        };
                        // Entries that are not kept explain the gap between trial balance and
                        // ledger; kept entries explain the gap between list and trial balance.
                        if (I(r, "InTb") == 0) excl.Add(x); else docs.Add(x);
                    }

                // The LEFT JOIN from #rs gives every account a row. COUNT(t.AID) is 0 when no
                // ledger row matched. rawTb and rawLed add up the unrounded sums.
                Dictionary<int, LormetroRecAccount> accs = new Dictionary<int, LormetroRecAccount>(); double rawTb = 0, rawLed = 0; g = "SELECT r.AID, SUM(CASE WHEN " + tbKeep + " THEN (CASE WHEN t.Ttype = 2 THEN 1 WHEN t.Ttype = 1 THEN -1 ELSE 0 END) * ISNULL(t.LTotal,0) ELSE 0 END) AS Tb, "
                      + "SUM((CASE WHEN t.Ttype = 2 THEN 1 WHEN t.Ttype = 1 THEN -1 ELSE 0 END) * ISNULL(t.LTotal,0)) AS Led, "
                      + "SUM(CASE WHEN " + tbKeep + " AND t.Mtype = 22 THEN (CASE WHEN t.Ttype = 2 THEN 1 WHEN t.Ttype = 1 THEN -1 ELSE 0 END) * ISNULL(t.LTotal,0) ELSE 0 END) AS FromSales, "
                      + "COUNT(t.AID) AS N FROM #rs r LEFT JOIN tblTeacher t ON t.AID = r.AID AND " + tbRow + " GROUP BY r.AID";
                using (SqlCommand cmd = Cmd(conn, g, c))
                using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    { 
                        LormetroRecAccount x = new LormetroRecAccount
                        {
                            Aid = I(r, "AID"), Tb = R2(D(r, "Tb")), Ledger = R2(D(r, "Led")),
                            FromSales = R2(D(r, "FromSales")), Rows = I(r, "N")
                        };
                        // Other is the part of the account's trial-balance amount that did not
                        // come from type-22 documents.
                        x.Other = R2(x.Tb - x.FromSales); accs[x.Aid] = x; rawTb += D(r, "Tb"); rawLed += D(r, "Led");
                    }
                using (SqlCommand cmd = new SqlCommand("SELECT a.AID, ISNULL(a.ANo,'') AS ANo, ISNULL(a.ANa,'') AS ANa, ISNULL(a.ENa,'') AS ENa, r.TbOk FROM tblAccounts a JOIN #rs r ON r.AID = a.AID", conn))
                using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    { 
                        // Final marks the AType 32 accounts, which were given TbOk = 0.
                        LormetroRecAccount x; if (accs.TryGetValue(I(r, "AID"), out x)) {
                            x.No = S(r, "ANo"); x.Name = Nm(c, S(r, "ANa"), S(r, "ENa")); x.Final = I(r, "TbOk") == 0;
                        }
                    }
                // All temp-table queries must come before this drop.
                using (SqlCommand cmd = new SqlCommand("DROP TABLE #rs; DROP TABLE #ri; DROP TABLE #ra; DROP TABLE #rc;", conn)) await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);

                // Label lookup works in this order: kept accounts, then filtered-out accounts from
                // bsAcc, then a "#AID" fallback for any other account seen on a document.
                Dictionary<int, string> labels = accs.Values.ToDictionary(a => a.Aid, a => (a.No + " " + a.Name).Trim());
                // Accounts with no ledger rows in range are left out of the output but keep their
                // labels.
                res.Accounts = accs.Values.Where(a => a.Rows > 0).OrderBy(a => a.No, StringComparer.Ordinal).ToList();
                foreach (KeyValuePair<int, string> kv in bsAcc) if (!labels.ContainsKey(kv.Key)) labels[kv.Key] = kv.Value;
                foreach (RecDoc x in docs.Concat(excl)) if (x.Aid > 0 && !labels.ContainsKey(x.Aid)) labels[x.Aid] = "#" + x.Aid;
                // list_ stays unrounded so that the difference totals are rounded only once.
                List < RecInv > list = invs.Values.ToList(); double list_ = list.Sum(x => x.Total);
                res.ListCount = list.Count; res.ListTotal = R2(list_); res.ListDis = R2(list.Sum(x => x.Dis));
                // Net per invoice is Total - Dis + Tax; for example, 100 - 10 + 15 gives 105.
                res.ListTax = R2(list.Sum(x => x.Tax)); res.ListNet = R2(list.Sum(x => x.Total - x.Dis + x.Tax)); res.ListDeletedCount = list.Count(x => x.Deleted);
                // DiffListTb is the amount the reasons below try to account for; for example, a
                // list of 1000 against a Tb of 950 gives 50.
                res.Tb = R2(rawTb); res.Ledger = R2(rawLed); res.DiffListTb = R2(list_ - rawTb); res.DiffTbLedger = R2(rawTb - rawLed);
                // Labels of filtered-out accounts used as an invoice credit account, without
                // duplicates and in ordinal order.
                res.BsAccounts = list.Where(x => bsAcc.ContainsKey(x.Acc)).Select(x => bsAcc[x.Acc]).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();

                // get creates a reason through NewReason the first time its key is asked for, so a
                // reason exists only if something was added to it.
                rs = new Dictionary<string, LormetroRecReason>(); get = k => { LormetroRecReason x; if (!rs.TryGetValue(k, out x)) { x = NewReason(c, k); rs[k] = x; } return x; };
                crumbs = 0; crumbN = 0;
                // add returns true when the gap is large enough to record. A smaller nonzero gap
                // goes into crumbs, and an exact zero is ignored.
                add = v => { if (Math.Abs(v) >= RecEps) return true; if (v != 0) { crumbs += v; crumbN++; } return false; };

                // s gathers the labels of the accounts behind item-leg gaps.
                o = 0; q = 0; HashSet<string> s = new HashSet<string>();
                foreach (RecInv x in list)
                {
                    // dv = Total - GAll is the invoice's whole gap before it is split into date,
                    // branch and exclusion parts.
                    string nm; labels.TryGetValue(x.Acc, out nm); double dv = x.Total - x.GAll;
                    // A deleted invoice puts its whole gap under "deleted". An invoice with no
                    // ledger rows uses "noEntryKind" when HowBill is 5 (without an expected
                    // value), and otherwise "unposted" or "postedNoEntry" depending on Posted.
                    if (x.Deleted) { if (add(dv)) AddInv(get("deleted"), x, dv, null, nm, c); }
                    else if (x.NAll == 0) { if (add(dv)) AddInv(get(x.HowBill == 5 ? "noEntryKind" : !x.Posted ? "unposted" : "postedNoEntry"), x, dv, x.HowBill == 5 ? (double?)null : RecExpected(x), nm, c); }
                    else
                    {
                        // fs becomes ex + VC only when VC is significant, PT misses ex and PT
                        // matches ex + VC. For example, with ex 100 and VC 5, a PT of 105 gives fs
                        // 105, and a PT of 100 gives fs 100.
                        double ex = RecExpected(x), fc = ex + x.VC, fs = Math.Abs(x.VC) >= RecEps && Math.Abs(x.PT - ex) >= RecEps && Math.Abs(x.PT - fc) < RecEps ? fc : ex;
                        double fx = x.Total - x.PT; 
                        // fx = Total - PT is the first link of a chain whose parts add back to dv:
                        // fx, then OutBook + OutItem (= PT - PTrs), then gb, then gp. Its key is
                        // chosen in this order: no sale leg, PT off fs, VC-only difference,
                        // positive discount, otherwise negative discount.
                        if (add(fx)) AddInv(get(x.NSL == 0 ? "otherAccount" : Math.Abs(x.PT - fs) >= RecEps ? "mismatch" : fs == ex && Math.Abs(x.VC) >= RecEps ? "vcomp" : x.Dis > 0 ? "disInside" : "disNegative"), x, fx, fs, nm, c);
                        if (add(x.OutBook)) AddInv(get("bsAccount"), x, x.OutBook, fs, nm, c);
                        // The item-leg gap is labelled with the item account, and that label is
                        // also collected into s.
                        if (add(x.OutItem)) { string oa; if (!labels.TryGetValue(x.OutAcc, out oa)) oa = "#" + x.OutAcc; s.Add(oa); AddInv(get("itemBs"), x, x.OutItem, fs, oa, c); }
                        double gb = x.PTrs - x.GAllT; if (add(gb)) AddInv(get("nonSaleRows"), x, gb, fs, nm, c);
                        // gp is the gap between Total and LTotal over kept sale rows. It is
                        // "ltotalUnbal" when the entry balances in Total and gp matches BalL
                        // within 0.01, "currency" when the header LTotal differs from Total, and
                        // "ltotal" otherwise.
                        double gp = x.GAllT - x.GAll; if (add(gp)) AddInv(get(Math.Abs(x.BalT) < RecEps && Math.Abs(gp - x.BalL) < 0.01 ? "ltotalUnbal" : Math.Abs(x.LTotal - x.Total) >= RecEps ? "currency" : "ltotal"), x, gp, fs, nm, c);
                    }
                    // Deleted invoices are not counted among the unbalanced ones.
                    if (!x.Deleted && Math.Abs(x.BalT) < RecEps && Math.Abs(x.BalL) >= RecEps) { o++; q += x.BalL; }
                    // These three checks run for every invoice, deleted ones included, and split
                    // GAll - GIn into its out-of-range, other-branch and excluded parts.
                    if (add(x.GDate)) AddInv(get("dateOut"), x, x.GDate, null, nm, c);
                    if (add(x.GBranch)) AddInv(get("branchOut"), x, x.GBranch, null, nm, c);
                    if (add(x.GExcl)) AddInv(get("tbExcludedInv"), x, x.GExcl, null, nm, c);
                }
                // The amount is negated so that it matches Total minus ledger: a ledger row that
                // is not an invoice lowers the gap.
                foreach (RecDoc x in docs) if (add(-x.V))
                {
                    // For type 22, the key depends on whether the invoice was found, whether its
                    // date falls outside From..To by ordinal string comparison, and whether it is
                    // on another branch. Other types map to fixed keys, and any unlisted type
                    // becomes "mtype" followed by its number.
                    string k = x.Mtype == 22 ? !x.InvFound ? "orphan" : string.CompareOrdinal(x.InvDate, res.From) < 0 || string.CompareOrdinal(x.InvDate, res.To) > 0 ? "invOutside" : brn && x.InvBranch != c.Branch ? "invOtherBranch" : "invOther" : x.Mtype == 23 ? "returns" : x.Mtype == 1 || x.Mtype == 17 ? "manual" : x.Mtype == 42 || x.Mtype == NoteHowBill ? "dnotes" : x.Mtype == 7 || x.Mtype == 8 || x.Mtype == 9 || x.Mtype == 10 ? "vouchers" : x.Mtype == 0 ? "noType" : "mtype" + x.Mtype.ToString(CultureInfo.InvariantCulture); AddDoc(get(k), x, -x.V, labels, c); }
                // The crumbs reason is created only if some nonzero gap was diverted into it.
                if (crumbN > 0) { LormetroRecReason x = get("crumbs"); x.Amount += crumbs; x.Count += crumbN; }
                res.ItemBsAccounts = s.OrderBy(x => x, StringComparer.Ordinal).ToList();
                res.UnbalancedCount = o; res.UnbalancedLocal = R2(q);
                // cx adds up every reason, crumbs included, before the display filter, so reasons
                // that are hidden still count toward the explained total.
                double cx = rs.Values.Sum(x => x.Amount); res.Reasons = rs.Values.Where(x => Math.Abs(x.Amount) >= RecEps || x.Items.Count > 0).ToList();
                foreach (LormetroRecReason x in res.Reasons) Finish(x);
                res.Reasons = res.Reasons.OrderByDescending(x => Math.Abs(x.Amount)).ToList(); 
                // This is what is left of list minus Tb after all invoice and document reasons.
                res.Unexplained = R2(list_ - rawTb - cx);

                // Ledger side: why the Tb doesn't equal to the ledger
                Dictionary<string, LormetroRecReason> us = new Dictionary<string, LormetroRecReason>(); double crL = 0;
                foreach (RecDoc x in excl)
                {
                    // crL adds up every excluded entry, including zero ones, which are only
                    // skipped for listing.
                    crL -= x.V; if (x.V == 0) continue;
                    // The key is chosen in this order: final account, then a null IsOld with no
                    // nonzero value, otherwise "isOld".
                    string k = x.Final ? "finalAcc" : x.IsOldNull && !x.IsOld ? "isOldNull" : "isOld"; LormetroRecReason row; if (!us.TryGetValue(k, out row)) { row = NewReason(c, k); us[k] = row; }
                    AddDoc(row, x, -x.V, labels, c);
                }
                res.LedgerReasons = us.Values.ToList(); foreach (LormetroRecReason x in res.LedgerReasons) Finish(x); res.LedgerReasons = res.LedgerReasons.OrderByDescending(x => Math.Abs(x.Amount)).ToList();
                // This is what is left of Tb minus Ledger after the excluded entries.
                res.LedgerUnexplained = R2(rawTb - rawLed - crL);
                // Runs on the same connection, which is still open.
                res.MatAcc = await MatAccListAsync(conn, c).ConfigureAwait(false);
                // Counts deleted invoices whose ledger rows still fully match their Total on kept
                // sale accounts.
                var del = list.Where(x => x.Deleted && x.NS > 0 && Math.Abs(x.Total - x.GAll) < RecEps).ToList();
                res.Findings = RecFindings(c, res, del.Count, R2(del.Sum(x => x.Total)));
            }
            // The connection has been disposed by the time the result is returned.
            return res;
        }
    }
}
