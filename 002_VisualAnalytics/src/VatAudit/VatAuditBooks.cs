using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics.VatAudit
{
    /// <summary>كشاف ضريبة أعمق: قيود اليومية والأصناف والفروع</summary>
    public static class VatAuditBooks
    {
        /// <summary>
        /// Takes the line branch when it is set above 0, else the voucher header branch, else 0.
        /// </summary>
        const string EnBranch = "(CASE WHEN ISNULL(d.BranchID,0) > 0 THEN d.BranchID ELSE ISNULL(e.BranchID,0) END)";
        /// <summary>
        /// Uses the debit account when EDtype is 1, else the credit account.
        /// </summary>
        const string EnAccount = "(CASE WHEN d.EDtype = 1 THEN d.AIDDebt ELSE d.AIDCredit END)";

        /// <summary>
        /// Prefers the Arabic name when ar is set, else the English one. It falls back to the other
        /// name when the preferred one is blank after trimming.
        /// </summary>
        static string Pick(bool ar, string a, string e) { a = (a ?? "").Trim(); e = (e ?? "").Trim(); return !ar ? (e.Length > 0 ? e : a) : (a.Length > 0 ? a : e); }
        static string S(SqlDataReader r, int i) { return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture); }
        static int I(SqlDataReader r, int i) { return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture); }
        static decimal M(SqlDataReader r, int i) { return r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture); }
        static string D(SqlDataReader r, int i) { return r.IsDBNull(i) ? "" : Convert.ToDateTime(r.GetValue(i), CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        static decimal R2(decimal v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Returns 0 when the whole is 0. Example: 30 of 200 gives 15.00.
        /// </summary>
        static decimal Pct(decimal part, decimal whole) { return whole == 0 ? 0m : Math.Round(part * 100m / whole, 2, MidpointRounding.AwayFromZero); }

        static bool TableExists(SqlConnection cn, string table)
        {
            // OBJECT_ID with 'U' matches only user tables in dbo. It returns NULL otherwise.
            using (var c = new SqlCommand("SELECT OBJECT_ID(@t, 'U')", cn)) { c.Parameters.AddWithValue("@t", "dbo." + table); var o = c.ExecuteScalar(); return o != null && o != DBNull.Value; }
        }

        /// <summary>فئات ضريبة الأصناف</summary>
        public static Dictionary<int, TaxClassInfo> TaxClasses(SqlConnection cn, bool ar)
        {
            var d = new Dictionary<int, TaxClassInfo>();
            // Returns an empty map when the table is absent. A duplicate CLAID keeps the last row.
            if (!TableExists(cn, "tblMatClass")) return d;
            using (var c = new SqlCommand("SELECT CLAID, ISNULL(CLANum,''), ISNULL(ANa,''), ISNULL(ENa,''), ISNULL(AddPCent,0), ISNULL(Opt2,0) FROM dbo.tblMatClass", cn))
            using (var r = c.ExecuteReader())
                while (r.Read())
                {
                    int opt = I(r, 5);
                    d[I(r, 0)] = new TaxClassInfo { Id = I(r, 0), Code = S(r, 1).Trim(), Name = Pick(ar, S(r, 2), S(r, 3)), Rate = M(r, 4),
                        Side = opt == 26 || opt == 28 ? 1 : opt == 25 || opt == 27 ? 2 : 0 };
                }
            return d;
        }
        static string ClassName(Dictionary<int, TaxClassInfo> cls, int id)
        {
            if (id <= 0) return "";
            TaxClassInfo c;
            // A positive id missing from the classes shows as "#id". An id of 0 or less shows as
            // empty.
            return !cls.TryGetValue(id, out c) ? "#" + id.ToString(CultureInfo.InvariantCulture) : (string.IsNullOrEmpty(c.Code) ? c.Name : c.Name + " (" + c.Code + ")");
        }

        /// <summary>الفروع</summary>
        public static List<BranchInfo> Branches(string cs, bool ar)
        {
            using (var cn = new SqlConnection(cs)) { cn.Open(); return Branches(cn, ar); }
        }

        /// <summary>الفروع</summary>
        public static List<BranchInfo> Branches(SqlConnection cn, bool ar)
        {
            var l = new List<BranchInfo>();
            if (!TableExists(cn, "tblBranch")) return l;
            using (var c = new SqlCommand("SELECT BID, ISNULL(BNo,''), ISNULL(ANa,''), ISNULL(ENa,'') FROM dbo.tblBranch ORDER BY BNo, BID", cn))
            using (var r = c.ExecuteReader())
                while (r.Read())
                {
                    string no = S(r, 1).Trim(), nm = Pick(ar, S(r, 2), S(r, 3));
                    l.Add(new BranchInfo { Id = I(r, 0), Name = string.IsNullOrEmpty(no) ? nm : no + " - " + nm });
                }
            return l;
        }

        /// <summary>فترات الضريبة</summary>
        public static List<TaxPeriodInfo> TaxPeriods(string cs, bool ar)
        {
            using (var cn = new SqlConnection(cs)) { cn.Open(); return TaxPeriods(cn, ar); }
        }

        /// <summary>فترات الضريبة</summary>
        public static List<TaxPeriodInfo> TaxPeriods(SqlConnection cn, bool ar)
        {
            var l = new List<TaxPeriodInfo>();
            if (!TableExists(cn, "tblTaxTime")) return l;
            using (var c = new SqlCommand("SELECT Xid, ISNULL(ANa,''), ISNULL(ENa,''), tDate1, tDate2 FROM dbo.tblTaxTime ORDER BY Xid", cn))
            using (var r = c.ExecuteReader())
                while (r.Read())
                {
                    var p = new TaxPeriodInfo { Id = I(r, 0), Name = Pick(ar, S(r, 1), S(r, 2)), From = D(r, 3), To = D(r, 4) };
                    if (p.Name.Length == 0) p.Name = "#" + p.Id.ToString(CultureInfo.InvariantCulture);
                    l.Add(p);
                }
            return l;
        }

        internal static string BranchName(Dictionary<int, string> map, int id, bool ar)
        {
            // Ids of 0 or less mean the line carries no branch.
            return id <= 0 ? (ar ? "بلا فرع" : "No branch") : (map.TryGetValue(id, out string n) ? n : "#" + id.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>ضريبة القيود المحاسبية</summary>
        public static EntryTaxResult EntryTax(string cs, DateTime from, DateTime toExclusive, int branch, int threshold, bool ar, VatIncl incl = default(VatIncl))
        {
            // Clamps the threshold to 1..100.
            if (threshold < 1) threshold = 1; if (threshold > 100) threshold = 100;
            var res = new EntryTaxResult { Threshold = threshold };
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!TableExists(cn, "tblEntryDetails") || !TableExists(cn, "tblEntry")) return res;
                // مصدر الأسطر والرؤوس بحسب وجود جدول tblTakePayment
                bool vatSep = TableExists(cn, "tblTakePayment");
                string lines = VatVoucherSql.LinesFor(vatSep), heads = VatVoucherSql.HeadsFor(vatSep);
                var cls = TaxClasses(cn, ar);
                var brMap = Branches(cn, ar).ToDictionary(b => b.Id, b => b.Name);
                // Without a TaxID column every card tax reads as 0, and NoAccountTax is set.
                bool hasCardTax = VatAuditStats.HasColumn(cn, "tblAccounts", "TaxID");
                res.NoAccountTax = !hasCardTax;
                // تعداد أسطر كل حساب حسب (بند الضريبة، الجهة، قيد إجمالي أو مباشر)
                var taxIdsPerAid = new Dictionary<int, List<int[]>>(); // AID -> [tax, side(1 مدين/2 دائن), cnt, gross]
                // Counts how each account is usually taxed over all dates and branches. The period
                // and branch filter applies only to the line scan further down.
                using (var c = new SqlCommand(
                    "SELECT x.AID, x.Tx, x.Sd, COUNT(*), x.Gp FROM (" +
                    "SELECT (CASE WHEN d.EDtype = 1 THEN d.AIDDebt ELSE d.AIDCredit END) AS AID, " +
                    "CASE WHEN ISNULL(d.TaxID,0) > 0 THEN d.TaxID ELSE 0 END AS Tx, " +
                    "CASE WHEN d.EDtype = 1 THEN 1 ELSE 2 END AS Sd, " +
                    "CASE WHEN d.Etype IN (7,8) THEN 1 ELSE 0 END AS Gp " +
                    "FROM " + lines + " d INNER JOIN " + heads + " e ON e.EID = d.EID AND e.VSrc = d.VSrc " +
                    "WHERE d.Etype IN (1,7,8) AND ISNULL(e.IsDelete,0) = 0" +
                    ") x WHERE x.AID > 0 GROUP BY x.AID, x.Tx, x.Sd, x.Gp", cn) { CommandTimeout = 300 })
                using (var r = c.ExecuteReader())
                    while (r.Read())
                    {
                        int aid = I(r, 0);
                        List<int[]> l;
                        if (!taxIdsPerAid.TryGetValue(aid, out l)) taxIdsPerAid[aid] = l = new List<int[]>();
                        l.Add(new int[] { I(r, 1), I(r, 2), I(r, 3), I(r, 4) });
                    }
                var accs = new Dictionary<int, EntryAccRow>();
                // Only accounts with a card tax, or that appear on a taxed line, are loaded. Lines
                // on any other account only add to the period counts.
                using (var c = new SqlCommand("SELECT a.AID, ISNULL(a.ANo,''), ISNULL(a.ANa,''), ISNULL(a.ENa,''), " + (hasCardTax ? "ISNULL(a.TaxID,0)" : "0") +
                    " FROM dbo.tblAccounts a WHERE " + (hasCardTax ? "ISNULL(a.TaxID,0) > 0 OR " : "") +
                    "a.AID IN (SELECT (CASE WHEN d.EDtype = 1 THEN d.AIDDebt ELSE d.AIDCredit END) FROM " + lines + " d WHERE d.Etype IN (1,7,8) AND ISNULL(d.TaxID,0) > 0)", cn) { CommandTimeout = 300 })
                using (var r = c.ExecuteReader())
                    while (r.Read())
                    {
                        int a = I(r, 0), cardTax = I(r, 4);
                        List<int[]> ids; if (!taxIdsPerAid.TryGetValue(a, out ids)) ids = new List<int[]>();
                        var dirOnly = ids.Where(k => k[3] == 0).ToList();
                        var grossOnly = ids.Where(k => k[3] == 1).ToList();
                        // البند الأعلى تكراراً في القيود المباشرة، وإلا في قيود الإجمالي
                        Func<List<int[]>, int> freqBestTx = l => l.Where(k => k[0] > 0).GroupBy(k => k[0]).Select(g => new { T = g.Key, N = g.Sum(k => k[2]) }).OrderByDescending(g => g.N).ThenBy(g => g.T).Select(g => g.T).FirstOrDefault();
                        // Takes the most frequent tax from direct lines first, and from gross
                        // lines (Etype 7, 8) only when direct lines have none. On a tie the lower
                        // tax id wins. 0 means no taxed line.
                        int mTx = freqBestTx(dirOnly); if (mTx == 0) mTx = freqBestTx(grossOnly);
                        int bTx = cardTax > 0 ? cardTax : mTx; // ضريبة البطاقة هي العقد المعلن
                        TaxClassInfo ci; cls.TryGetValue(bTx, out ci);
                        // The natural side of an account is the reverse of the class side. An
                        // input class (Side 2) is expected on debit (1), an output class (Side 1)
                        // on credit (2). With no known class it is 0, and both sides count.
                        int natS = ci == null ? 0 : (ci.Side == 2 ? 1 : ci.Side == 1 ? 2 : 0); // الجهة الاعتيادية للضريبة
                        // Returns [taxed, untaxed] line counts, limited to the natural side when
                        // one is known.
                        Func<List<int[]>, int[]> cnt = l => { var f = l.Where(k => natS == 0 || k[1] == natS).ToList(); return new int[] { f.Where(k => k[0] > 0).Sum(k => k[2]), f.Where(k => k[0] == 0).Sum(k => k[2]) }; };
                        // Rounds to one decimal. Example: 7 taxed of 9 gives 77.8. Zero lines give
                        // 0.
                        Func<int[], decimal> pct = v => v[0] + v[1] == 0 ? 0m : Math.Round((decimal)v[0] * 100m / (v[0] + v[1]), 1, MidpointRounding.AwayFromZero);
                        var cA = cnt(dirOnly); var cG = cnt(grossOnly);
                        // An account is required to carry tax only if it has at least one taxed
                        // line and the taxed share reaches the threshold.
                        bool dirReq = cA[0] > 0 && pct(cA) >= threshold, grossReq = cG[0] > 0 && pct(cG) >= threshold;
                        // Prefers direct counts if they qualify, then gross counts. Otherwise it
                        // takes direct counts when there are any, else gross counts.
                        var best = dirReq ? cA : grossReq ? cG : (cA[0] + cA[1] > 0 ? cA : cG);
                        int taxed = best[0], untaxed = best[1];
                        decimal share = pct(best);
                        // Basis 1 comes from the account card, 2 from usage above the threshold, 0
                        // from neither. Untaxed Basis 0 lines are only counted below the
                        // threshold, never listed.
                        int basis = cardTax > 0 ? 1 : (dirReq || grossReq) ? 2 : 0;
                        accs[a] = new EntryAccRow { AID = a, ANo = S(r, 1).Trim(), AName = Pick(ar, S(r, 2), S(r, 3)),
                            CardTaxId = cardTax, CardTax = ClassName(cls, cardTax), MainTaxId = mTx, MainTax = ClassName(cls, mTx),
                            TaxedAll = taxed, UntaxedAll = untaxed, SharePct = share, Basis = basis, NaturalSide = natS,
                            SuggestTaxId = bTx, SuggestTax = ClassName(cls, bTx), SuggestRate = ci != null ? ci.Rate : 0m };
                    }
                var belowAcc = new HashSet<int>();                 // حسابات دون الحد
                var missingE = new HashSet<long>();               // قيود مخالفة
                using (var c = new SqlCommand(
                    "SELECT d.EID, ISNULL(e.Enum,''), d.Edate, ISNULL(e.PropID,0), " + EnBranch + ", d.EDtype, " + EnAccount +
                    ", " + VatVoucherSql.LineAmount + ", ISNULL(d.TaxID,0), ISNULL(d.Note,''), ISNULL(d.Etype,1), d.EDID, d.VSrc " +
                    "FROM " + lines + " d INNER JOIN " + heads + " e ON e.EID = d.EID AND e.VSrc = d.VSrc " +
                    "WHERE d.Etype IN (1,7,8) AND ISNULL(e.IsDelete,0) = 0 AND d.Edate >= @f AND d.Edate < @t" +
                    (branch > 0 ? " AND " + EnBranch + " = @b" : "") + " ORDER BY d.Edate, d.EID, d.VSrc, d.EDID", cn) { CommandTimeout = 300 })
                {
                    // Time of day is dropped. The range is from-date inclusive up to toExclusive
                    // exclusive.
                    c.Parameters.AddWithValue("@f", from.Date);
                    c.Parameters.AddWithValue("@t", toExclusive.Date);
                    if (branch > 0) c.Parameters.AddWithValue("@b", branch);
                    using (var r = c.ExecuteReader())
                        while (r.Read())
                        {
                            // Counts every line in the period, even on accounts that are not
                            // checked.
                            res.PeriodLines++;
                            int aidLn = I(r, 6), lineTax = I(r, 8);
                            if (lineTax > 0) res.PeriodTaxedLines++;
                            EntryAccRow acc;
                            // Lines on accounts outside the loaded set are skipped after the two
                            // period counters.
                            if (aidLn > 0 && accs.TryGetValue(aidLn, out acc))
                            {
                                int sideLn = I(r, 5) == 1 ? 1 : 2;
                                bool nat = acc.NaturalSide == 0 || sideLn == acc.NaturalSide; // الجهة الاعتيادية للضريبة (مصروف/خصم = مدين، إيراد/مصدر ضريبي = دائن)
                                if (lineTax > 0)
                                {
                                    if (nat) acc.PeriodTaxed++;
                                }
                                else if (acc.Basis == 0)
                                {
                                    // Below-threshold accounts are counted once each, but every
                                    // such line is counted.
                                    if (nat) { belowAcc.Add(aidLn); res.BelowLines++; }
                                }
                                else
                                {
                                    decimal amt = M(r, 7);
                                    TaxClassInfo ci; cls.TryGetValue(acc.SuggestTaxId, out ci);
                                    // For an output class a credit line adds and a debit line
                                    // subtracts. For any other known class a debit line adds. An
                                    // unknown class gives sign 0, so the potential VAT is 0.
                                    int sgn = ci == null ? 0 : (ci.Side == 1 ? (sideLn == 2 ? 1 : -1) : (sideLn == 1 ? 1 : -1));
                                    decimal rate = ci != null ? ci.Rate : 0m;
                                    // Only lines with VSrc 0 are read as tax-inclusive when the
                                    // inclusive option is on. Example: 115 at 15% gives 115*15/115
                                    // = 15.00, or 17.25 when exclusive. The result is rounded per
                                    // line before it is summed.
                                    decimal pot = incl.Ent && I(r, 12) == 0 && rate > 0m ? R2(amt * rate / (100m + rate) * sgn) : R2(amt * rate / 100m * sgn);
                                    int br = I(r, 4), eid = I(r, 0), etypeLn = I(r, 10);
                                    string num = S(r, 1).Trim(), voucher = VatVoucherSql.KindName(etypeLn, ar);
                                    res.Lines.Add(new EntryLineRow { EID = eid, ENum = num, Etype = etypeLn, DocNo = voucher.Length == 0 ? num : voucher + " " + num,
                                        EDate = D(r, 2), PropId = I(r, 3), BranchId = br,
                                        Branch = BranchName(brMap, br, ar), AID = aidLn, ANo = acc.ANo, AName = acc.AName, Side = sideLn,
                                        Debit = sideLn == 1 ? amt : 0m, Credit = sideLn == 2 ? amt : 0m, Note = S(r, 9).Trim(),
                                        Basis = acc.Basis, SuggestTaxId = acc.SuggestTaxId, SuggestTax = acc.SuggestTax, SuggestRate = acc.SuggestRate,
                                        PotentialVat = pot, Natural = nat, LineId = I(r, 11), VSrc = I(r, 12) });
                                    if (nat)
                                    {
                                        // Packs the voucher type into the high 32 bits and the
                                        // entry id into the low 32 bits, so one EID under two
                                        // voucher types counts as two entries. Example: type 7,
                                        // EID 15 gives (7 << 32) | 15.
                                        missingE.Add(((long)etypeLn << 32) | (uint)eid);
                                        acc.MissingLines++; acc.MissingAmount += amt; acc.MissingVat += pot;
                                    }
                                    else { acc.OppLines++; acc.OppAmount += amt; }
                                }
                            }
                        }
                }
                // Accounts with natural-side missing lines come first, then card basis before
                // usage basis. Then larger absolute missing VAT first, then more missing lines.
                res.Accounts = accs.Values.Where(a => a.MissingLines > 0 || a.OppLines > 0).OrderBy(a => a.MissingLines <= 0 ? 1 : 0)
                    .ThenBy(a => a.Basis).ThenByDescending(a => Math.Abs(a.MissingVat)).ThenByDescending(a => a.MissingLines).ToList();
                // Sums are rounded only after all lines are accumulated.
                foreach (var a in res.Accounts) { a.MissingAmount = R2(a.MissingAmount); a.MissingVat = R2(a.MissingVat); a.OppAmount = R2(a.OppAmount); }
                res.BelowThreshold = belowAcc.Count;
                var nats = res.Lines.Where(l => l.Natural).ToList();
                res.MissingLines = nats.Count;
                res.MissingEntries = missingE.Count;
                // Debit + Credit equals the line amount, because one of them is always 0.
                res.MissingAmount = R2(nats.Sum(l => l.Debit + l.Credit));
                res.MissingVat = R2(nats.Sum(l => l.PotentialVat));
                res.OppLines = res.Lines.Count - nats.Count;
                res.OppAmount = R2(res.Lines.Where(l => !l.Natural).Sum(l => l.Debit + l.Credit));
            }
            return res;
        }


        private sealed class InvSrc { public string Table, Types; public bool Sale; }
        /// <summary>ضريبة الأصناف</summary>
        public static ItemTaxResult ItemTax(string cs, DateTime from, DateTime toExclusive, int branch, bool ar, VatIncl incl = default(VatIncl))
        {
            var res = new ItemTaxResult();
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!TableExists(cn, "tblMatMoves") || !TableExists(cn, "tblMats")) return res;
                var cls = TaxClasses(cn, ar);
                var brMap = Branches(cn, ar).ToDictionary(b => b.Id, b => b.Name);
                // The key includes IType because sale and purchase invoices can share an IID.
                var invs = new Dictionary<string, ItemInvRow>();        // IType:IID
                var names = new Dictionary<string, List<string>>();
                var perItem = new Dictionary<int, HashSet<string>>();
                var items = new Dictionary<int, ItemTaxRow>();
                bool hasKind = VatAuditStats.HasColumn(cn, "tblMats", "TaxKind"), hasK2 = VatAuditStats.HasColumn(cn, "tblMats", "TaxKind2");
                var def = new Dictionary<int, ItemTaxRow>();
                using (var c = new SqlCommand("SELECT MID, ISNULL(MNo,''), ISNULL(ANa,''), ISNULL(ENa,''), " + (hasKind ? "ISNULL(TaxKind,0)" : "0") + ", " + (hasK2 ? "ISNULL(TaxKind2,0)" : "0") + " FROM dbo.tblMats", cn) { CommandTimeout = 300 })
                using (var r = c.ExecuteReader())
                    while (r.Read())
                    {
                        int sk = I(r, 4), bk = I(r, 5);
                        def[I(r, 0)] = new ItemTaxRow { MID = I(r, 0), MNo = S(r, 1).Trim(), Name = Pick(ar, S(r, 2), S(r, 3)),
                            SaleTaxId = sk > 0 ? sk : 0, SaleTax = ClassName(cls, sk), BuyTaxId = bk > 0 ? bk : 0, BuyTax = ClassName(cls, bk) };
                    }
                res.ItemsTotal = def.Count;
                res.ItemsNoSaleCard = def.Values.Count(m => m.SaleTaxId <= 0);
                res.ItemsNoBuyCard = def.Values.Count(m => m.BuyTaxId <= 0);
                foreach (var src in new[] { new InvSrc { Table = "tblSaleInvoice", Types = "22,23", Sale = true }, new InvSrc { Table = "tblBayInvoice", Types = "20,21", Sale = false } })
                {
                    if (!TableExists(cn, src.Table)) continue;
                    bool hp = VatAuditStats.HasColumn(cn, src.Table, "IsPending"), hr = VatAuditStats.HasColumn(cn, src.Table, "PrzWithTax");
                    string where = " WHERE h.IType IN (" + src.Types + ") AND ISNULL(h.IsDelete,0) = 0" + (hp ? " AND ISNULL(h.IsPending,0) = 0" : "") +
                        " AND h.IDate >= @f AND h.IDate < @t" + (branch > 0 ? " AND ISNULL(h.BranchID,0) = @b" : "");
                    // حساب طرف الفاتورة بحسب نوعها: المدين في 22 والدائن في 23، والدائن في 20 والمدين في 21
                    string sideCol = src.Sale ? "CASE WHEN h.IType = 22 THEN h.AIDdebt ELSE h.AIDcredit END" : "CASE WHEN h.IType = 20 THEN h.AIDcredit ELSE h.AIDdebt END";
                    using (var c = new SqlCommand("SELECT h.IID, h.IType, ISNULL(h.INum,''), h.IDate, ISNULL(h.PropID,0), ISNULL(h.BranchID,0), ISNULL(a.ANa,''), ISNULL(a.ENa,''), " +
                        (hr ? "ISNULL(h.PrzWithTax,0)" : "0") + ", m.MID, ISNULL(m.Quant,0), ISNULL(m.LPrice,0), ISNULL(m.Dis,0), ISNULL(m.Dis2,0), ISNULL(m.TaxRateLn,0), " +
                        "(SELECT COUNT(*) FROM dbo.tblMatMoves m2 WHERE m2.IID = h.IID AND m2.IType = h.IType AND ISNULL(m2.IIgnore,0) = 0) FROM dbo." + src.Table + " h " +
                        "INNER JOIN dbo.tblMatMoves m ON m.IID = h.IID AND m.IType = h.IType " +
                        "LEFT JOIN dbo.tblAccounts a ON a.AID = " + sideCol + where +
                        " AND ISNULL(m.IIgnore,0) = 0 AND ISNULL(m.ClassTax,0) <= 0 ORDER BY h.IDate, h.IID", cn) { CommandTimeout = 300 })
                    {
                        c.Parameters.AddWithValue("@f", from.Date);
                        c.Parameters.AddWithValue("@t", toExclusive.Date);
                        if (branch > 0) c.Parameters.AddWithValue("@b", branch);
                        using (var r = c.ExecuteReader())
                            while (r.Read())
                            {
                                int iid = I(r, 0), itype = I(r,1); string k = itype.ToString(CultureInfo.InvariantCulture) + ":" + iid.ToString(CultureInfo.InvariantCulture);
                                // A price counts as inclusive if the invoice flag is set or the
                                // caller asks for it for this side.
                                bool storedIncl = I(r, 8) != 0 || incl.For(src.Sale); // السعر شامل الضريبة
                                int mid = I(r, 9);
                                // The two discounts are percentages and are added together.
                                // Example: 10 × 20 with 5% and 5% gives 180.
                                decimal rate = M(r, 14), amt = M(r, 10) * M(r, 11) * (1m - (M(r, 12) + M(r, 13)) / 100m);
                                // Strips tax from an inclusive price. Example: 115 at 15% gives
                                // 100, so the VAT is 15.
                                if (storedIncl && rate > 0) amt = amt / (1m + rate / 100m);
                                decimal vat = amt * rate / 100m;
                                ItemInvRow inv;
                                if (!invs.TryGetValue(k, out inv)) { int br = I(r, 5); invs[k] = inv = new ItemInvRow { IID = iid, IType = itype, INum = S(r, 2).Trim(),
                                    IDate = D(r, 3), PropId = I(r, 4), BranchId = br, Branch = BranchName(brMap, br, ar), Party = Pick(ar, S(r, 6), S(r, 7)),
                                    LinesAll = I(r, 15), Mids = new List<int>() }; names[k] = new List<string>(); }
                                if (!inv.Mids.Contains(mid)) inv.Mids.Add(mid);
                                inv.LinesNoClass++; inv.Amount += amt; inv.Vat += vat;
                                // An item moved but missing from tblMats gets a placeholder named
                                // "#MID".
                                ItemTaxRow it; if (!def.TryGetValue(mid, out it)) { it = def[mid] = new ItemTaxRow { MID = mid, MNo = "", Name = "#" + mid.ToString(CultureInfo.InvariantCulture), SaleTax = "", BuyTax = "" }; }
                                string lbl = string.IsNullOrEmpty(it.MNo) ? it.Name : it.MNo + " " + it.Name;
                                if (!names[k].Contains(lbl)) names[k].Add(lbl);
                                if (src.Sale) it.SaleLines++; else it.BuyLines++;
                                // المردودات (21 و23) تُخصم من مجموع الصنف
                                bool rev = itype == 21 || itype == 23;
                                // Returns (21, 23) are netted out of item and overall totals. The
                                // invoice row sums stay unsigned.
                                it.Amount += rev ? -amt : amt; it.Vat += rev ? -vat : vat;
                                HashSet<string> ps; if (!perItem.TryGetValue(mid, out ps)) perItem[mid] = ps = new HashSet<string>(); ps.Add(k);
                                // Holds the last line read. Purchases are read after sales, so a
                                // purchase overrides a sale for the same item.
                                it.LastIID = iid; it.LastIType = itype; it.LastPropId = inv.PropId; it.LastINum = inv.INum;
                                res.Lines++;
                                if (src.Sale) { res.SaleAmount += rev ? -amt : amt; res.SaleVat += rev ? -vat : vat; } else { res.BuyAmount += rev ? -amt : amt; res.BuyVat += rev ? -vat : vat; }
                                items[mid] = it;
                            }
                    }
                }
                foreach (var kv in invs)
                {
                    var inv = kv.Value; inv.Amount = R2(inv.Amount); inv.Vat = R2(inv.Vat);
                    var nl = names[kv.Key];
                    // Shows at most three item names. Example: five names give three plus " (+2)".
                    inv.Items = string.Join(" · ", nl.Take(3)) + (nl.Count > 3 ? " (+" + (nl.Count - 3).ToString(CultureInfo.InvariantCulture) + ")" : "");
                }
                res.Invoices = invs.Values.OrderBy(i => i.IDate).ThenBy(i => i.IType).ThenBy(i => i.IID).ToList();
                foreach (var kv in perItem) items[kv.Key].Invoices = kv.Value.Count;
                // الأصناف المتحركة بلا فئة ضريبة، ثم الأصناف غير المتحركة الناقصة بطاقة ضريبتها
                var all = items.Values.ToList();
                // Unmoved items are added only when a sale or purchase card tax is missing. MID 0
                // or less is skipped.
                all.AddRange(def.Values.Where(m => !items.ContainsKey(m.MID) && m.MID > 0 && (m.SaleTaxId <= 0 || m.BuyTaxId <= 0)));
                foreach (var m in all) { m.Amount = R2(m.Amount); m.Vat = R2(m.Vat); }
                res.Items = all.OrderByDescending(m => m.SaleLines + m.BuyLines)
                    .ThenByDescending(m => Math.Abs(m.Vat)).ThenBy(m => m.MNo).ToList();
                res.SaleAmount = R2(res.SaleAmount); res.SaleVat = R2(res.SaleVat); res.BuyAmount = R2(res.BuyAmount); res.BuyVat = R2(res.BuyVat);
            }
            return res;
        }

        /// <summary>ضريبة الفروع</summary>
        public static BranchTaxResult BranchTax(string cs, DateTime from, DateTime toExclusive, bool ar, VatIncl incl = default(VatIncl))
        {
            var res = new BranchTaxResult();
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                var branches = Branches(cn, ar);
                var brMap = branches.ToDictionary(b => b.Id, b => b.Name);
                var rows = new Dictionary<int, BranchTaxRow>();
                Func<int, BranchTaxRow> get = id => { BranchTaxRow r; if (!rows.TryGetValue(id, out r)) rows[id] = r = new BranchTaxRow { BranchId = id, Branch = BranchName(brMap, id, ar) }; return r; };
                // Seeds every known branch so that an idle branch still shows with zeros.
                foreach (var b in branches) get(b.Id);
                foreach (var sale in new[] { true, false })
                {
                    string t = sale ? "tblSaleInvoice" : "tblBayInvoice"; if (!TableExists(cn, t)) continue;
                    bool hp = VatAuditStats.HasColumn(cn, t, "IsPending");
                    int ptype = sale ? 22 : 20, rtype = sale ? 23 : 21;
                    bool storedIncl = incl.For(sale);
                    string vf = storedIncl ? VatInclSql.HeadVat("(ISNULL(h.Total,0) - ISNULL(h.Dis,0) - ISNULL(h.Dis2,0))", "ISNULL(h.TaxTotal,0)") : "ISNULL(h.TaxTotal,0)";
                    // Returns (21, 23) count as -1 in the sums but +1 in COUNT. Net is Total minus
                    // both discounts, and minus VAT when prices include tax.
                    using (var c = new SqlCommand("SELECT ISNULL(h.BranchID,0), COUNT(*), SUM(CASE WHEN h.IType = " + ptype + @" THEN 1 ELSE -1 END * " +
                        (storedIncl ? "((ISNULL(h.Total,0) - ISNULL(h.Dis,0) - ISNULL(h.Dis2,0)) - " + vf + ")" : "(ISNULL(h.Total,0) - ISNULL(h.Dis,0) - ISNULL(h.Dis2,0))") + "), SUM(CASE WHEN h.IType = " + ptype + @" THEN 1 ELSE -1 END * " + vf + ") FROM dbo." + t + " h" + (storedIncl ? VatInclSql.HeadJoin("h", ptype + "," + rtype, true) : "") + " WHERE h.IType IN (" + ptype + "," + rtype + ") AND ISNULL(h.IsDelete,0) = 0" + (hp ? " AND ISNULL(h.IsPending,0) = 0" : "") +
                        " AND h.IDate >= @f AND h.IDate < @t GROUP BY ISNULL(h.BranchID,0)", cn) { CommandTimeout = 300 })
                    {
                        c.Parameters.AddWithValue("@f", from.Date);
                        c.Parameters.AddWithValue("@t", toExclusive.Date);
                        using (var r = c.ExecuteReader())
                            while (r.Read())
                            {
                                var br = get(I(r, 0));
                                if (sale) { br.SalesCount += I(r, 1); br.SalesNet += M(r, 2); br.SalesVat += M(r, 3); }
                                else { br.BuyCount += I(r, 1); br.BuyNet += M(r, 2); br.BuyVat += M(r, 3); }
                            }
                    }
                }
                // ضريبة القيود المحاسبية لكل فرع: المخرجات (26، 28) والمدخلات (25، 27)
                if (TableExists(cn, "tblEntryDetails") && TableExists(cn, "tblEntry") && TableExists(cn, "tblMatClass"))
                {
                    bool vbr = TableExists(cn, "tblTakePayment");
                    string lines = VatVoucherSql.LinesFor(vbr), heads = VatVoucherSql.HeadsFor(vbr);
                    // Output VAT counts credit lines as positive. Input VAT counts debit lines as
                    // positive. Lines without a matching class are dropped by the inner join.
                    using (var c = new SqlCommand("SELECT " + EnBranch + @" AS Br, SUM(CASE WHEN c.Opt2 IN (26,28) THEN (CASE WHEN d.EDtype = 2 THEN 1 ELSE -1 END) * " + VatInclSql.EntryVat(VatVoucherSql.LineAmount, "ISNULL(c.AddPCent,0)", "d", incl.Ent) + @" ELSE 0 END), SUM(CASE WHEN c.Opt2 IN (25,27) THEN (CASE WHEN d.EDtype = 1 THEN 1 ELSE -1 END) * " + VatInclSql.EntryVat(VatVoucherSql.LineAmount, "ISNULL(c.AddPCent,0)", "d", incl.Ent) + @" ELSE 0 END)
FROM " + lines + " d INNER JOIN " + heads + @" e ON e.EID = d.EID AND e.VSrc = d.VSrc
INNER JOIN dbo.tblMatClass c ON c.CLAID = d.TaxID
WHERE d.Etype IN (1,7,8) AND ISNULL(d.TaxID,0) > 0 AND ISNULL(e.IsDelete,0) = 0
AND d.Edate >= @f AND d.Edate < @t GROUP BY " + EnBranch, cn) { CommandTimeout = 300 })
                    {
                        c.Parameters.AddWithValue("@f", from.Date);
                        c.Parameters.AddWithValue("@t", toExclusive.Date);
                        using (var r = c.ExecuteReader())
                            while (r.Read())
                            {
                                var br = get(I(r, 0));
                                br.EntryOutVat += M(r, 1); br.EntryInVat += M(r, 2);
                            }
                    }
                }
                // Id -1 keeps the total apart from real branches and from "no branch" (0).
                var tot = new BranchTaxRow { BranchId = -1, Branch = ar ? "الإجمالي" : "Total" };
                foreach (var r in rows.Values)
                {
                    r.OutVat = r.SalesVat + r.EntryOutVat; r.InVat = r.BuyVat + r.EntryInVat; r.NetVat = r.OutVat - r.InVat;
                    tot.SalesCount += r.SalesCount; tot.SalesNet += r.SalesNet; tot.SalesVat += r.SalesVat; tot.EntryOutVat += r.EntryOutVat; tot.OutVat += r.OutVat;
                    tot.BuyCount += r.BuyCount; tot.BuyNet += r.BuyNet; tot.BuyVat += r.BuyVat; tot.EntryInVat += r.EntryInVat; tot.InVat += r.InVat; tot.NetVat += r.NetVat;
                }
                foreach (var r in rows.Values.Concat(new[] { tot }))
                {
                    // Shares are taken before rounding. The total row gets 100 unless its total is
                    // 0. Example: SalesVat 15 on SalesNet 100 gives a SalesRate of 15.00.
                    r.OutShare = Pct(r.OutVat, tot.OutVat); r.InShare = Pct(r.InVat, tot.InVat); r.NetShare = Pct(r.NetVat, tot.NetVat);
                    r.SalesRate = Pct(r.SalesVat, r.SalesNet); r.BuyRate = Pct(r.BuyVat, r.BuyNet);
                    r.SalesNet = R2(r.SalesNet); r.SalesVat = R2(r.SalesVat); r.EntryOutVat = R2(r.EntryOutVat); r.OutVat = R2(r.OutVat);
                    r.BuyNet = R2(r.BuyNet); r.BuyVat = R2(r.BuyVat); r.EntryInVat = R2(r.EntryInVat); r.InVat = R2(r.InVat); r.NetVat = R2(r.NetVat);
                }
                var order = branches.Select((b, i) => new { b.Id, i }).ToDictionary(k => k.Id, k => k.i);
                // Branch 0 and unknown ids stay only if they have activity.
                res.Rows = rows.Values.Where(x => x.BranchId > 0 || x.SalesCount + x.BuyCount > 0 || x.EntryOutVat != 0 || x.EntryInVat != 0)
                    .OrderBy(x => x.BranchId <= 0 ? int.MaxValue : (order.ContainsKey(x.BranchId) ? order[x.BranchId] : int.MaxValue - 1)).ToList();
                res.Total = tot;
            }
            return res;
        }
    }
}
