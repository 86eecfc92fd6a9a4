/*
 * Reads a SQL Server accounting database to build figures for financial statements and to value
 * stock. LoadAccountsAsync loads the account tree once into an id map and a parent-to-children
 * map, which Expand and LedgerScopeAsync walk breadth-first. MovementAsync sums approved debits
 * and credits per account for a date range, limited to the ledger scope, and ItemsAsync spreads
 * those sums over statement items through their account mappings. ItemsAsync can also list moving
 * accounts that no item covers, using the top-level types from SectionOfFinalAsync and InFamily,
 * or that several items cover. StockValueAsync values stock either from current prices or move by
 * move, with SQL built by MovesValueSqlAsync from whichever columns exist; every method expects
 * the caller's connection to be already open.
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
    public static partial class FinAnalysisData
    {
        // أنواع حركات المخزون: كميات Quant+Ch.
        private const string StkIn = "20,23,32,38,40,42,120";   // وارد
        /// <summary>
        /// Move types that take stock out; like the inward list, these are pasted straight into SQL
        /// IN lists, so they must stay comma-separated integer literals.
        /// </summary>
        private const string StkOut = "21,22,33,39,41,43,122";   // صادر
        /// <summary>
        /// Subset of the inward types whose moves MovesValueSqlAsync values at their own line cost
        /// instead of the stock price.
        /// </summary>
        private const string StkBuyIn = "20,42";                    // فواتير مشتريات/بضاعة أول (تكلفة شاملة الضريبة)
        private const int ExpMaxEntries = 300000;

        /// <summary>
        /// Returns the connection string unchanged, or throws ArgumentException when it is null,
        /// empty or only whitespace.
        /// </summary>
        private static string Need(string cs)
        {
            if (string.IsNullOrWhiteSpace(cs)) throw new ArgumentException("connection string is required", "connStr");
            return cs;
        }
        /// <summary>
        /// Parses with the invariant culture, so the result does not depend on the machine's
        /// regional settings; on failure it returns false and d is DateTime.MinValue.
        /// </summary>
        private static bool TryDate(string s, out DateTime d)
        { return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d); }

        /// <summary>
        /// Builds a parameter and turns a null value into DBNull.Value, so that SQL receives NULL
        /// rather than treating the parameter as not supplied.
        /// </summary>
        private static SqlParameter P(string n, object v) { return new SqlParameter(n, v ?? DBNull.Value); }


        // =====================  B) قوائم الربح / المصروفات (تجميع الشجرة)  =====================
        // أرصدة الحركة: المعتمد (IsOld=0) ضمن نوع عملية القيد (Ttype=1 مدين / Ttype=2 دائن).

        #region Shared helpers

        private static string S(IDataRecord r, string c) { object o = r[c]; return (o is DBNull) ? "" : Convert.ToString(o); }
        /// <summary>
        /// Like S, a DBNull column reads as 0 here; a value outside the int range makes
        /// Convert.ToInt32 throw.
        /// </summary>
        private static int I(IDataRecord r, string c) { object o = r[c]; return (o is DBNull) ? 0 : Convert.ToInt32(o); }
        /// <summary>
        /// DBNull reads as 0.0, so a missing amount adds nothing to the sums built from it.
        /// </summary>
        private static double D(IDataRecord r, string c) { object o = r[c]; return (o is DBNull) ? 0d : Convert.ToDouble(o); }

        /// <summary>
        /// Picks the name in the requested language and falls back to the other one; both names are
        /// trimmed, e.g. arabic=true, ar="  ", en="Sales" gives "Sales".
        /// </summary>
        private static string Nm(string ar, string en, bool arabic)
        {
            string a = (ar ?? "").Trim(), e = (en ?? "").Trim();
            if (!arabic) return (e != "") ? e : a;
            return (a != "") ? a : e;
        }

        /// <summary>
        /// Returns 0 both when the query yields no row (null) and when it yields NULL, so callers
        /// cannot tell an empty result from a real zero.
        /// </summary>
        private static async Task<int> ScalarIntAsync(SqlConnection c, string sql, params SqlParameter[] ps)
        {
            using (var cmd = new SqlCommand(sql, c))
            {
                cmd.Parameters.AddRange(ps);
                object v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                return (v == null || v is DBNull) ? 0 : Convert.ToInt32(v);
            }
        }

        private static async Task<bool> HasTableAsync(SqlConnection c, string t)
        {
            // OBJECT_ID with type 'U' matches only user tables in the dbo schema; t is spliced
            // into the literal, so it must be a plain table name.
            return await ScalarIntAsync(c, "SELECT CASE WHEN OBJECT_ID('dbo." + t + "','U') IS NULL THEN 0 ELSE 1 END").ConfigureAwait(false) == 1;
        }

        /// <summary>
        /// Loads every account into a map keyed by AID and builds a parent-to-children index that
        /// Expand and LedgerScopeAsync walk.
        /// </summary>
        private static async Task<(Dictionary<int, Acc> accs, Dictionary<int, List<int>> kids)> LoadAccountsAsync(SqlConnection conn)
        {
            var accs = new Dictionary<int, Acc>();
            var kids = new Dictionary<int, List<int>>();
            using (var cmd = new SqlCommand(
                "SELECT AID, ISNULL(ANo,'') ANo, ISNULL(ANa,'') ANa, ISNULL(ENa,'') ENa, ISNULL(PAID,0) PAID, ISNULL(Alvl,0) Alvl, " +
                "ISNULL(AType,0) AType, ISNULL(FAID1,0) FAID1, ISNULL(BCnt,0) BCnt FROM tblAccounts", conn))
            {
                // Allows five minutes, because the query reads the whole account table.
                cmd.CommandTimeout = 300;
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        var a = new Acc
                        {
                            Aid = I(r, "AID"), ANo = S(r, "ANo"), ANa = S(r, "ANa"), ENa = S(r, "ENa"), Paid = I(r, "PAID"),
                            Alvl = I(r, "Alvl"), Atype = I(r, "AType"), Faid1 = I(r, "FAID1"), Bcnt = I(r, "BCnt")
                        };
                        // If an AID appears twice, the later row replaces the earlier one in the
                        // map, but both rows are still added to their parent's child list.
                        accs[a.Aid] = a;
                        // A PAID of 0 (NULL is turned into 0 by the query) or a negative PAID
                        // marks a root account, so it gets no parent entry.
                        if (a.Paid > 0)
                        {
                            List<int> l;
                            if (!kids.TryGetValue(a.Paid, out l)) { l = new List<int>(); kids[a.Paid] = l; }
                            l.Add(a.Aid);
                        }
                    }
                }
            }
            return (accs, kids);
        }

        /// <summary>الحساب وحده، أو مع كل فروعه في الشجرة.</summary>
        private static List<int> Expand(int aid, Dictionary<int, List<int>> kids, bool withKids)
        {
            // The result always starts with aid itself, even when that account has no entry in
            // kids.
            var list = new List<int> { aid };
            if (!withKids) return list;
            // Breadth-first walk: a parent is listed before its children, e.g. kids {5:[6,7],
            // 6:[8]} with aid 5 gives [5,6,7,8].
            var q = new Queue<int>();
            q.Enqueue(aid);
            // seen keeps a cycle or a shared child from being listed twice; guard stops after
            // 20000 dequeues, so a deeper tree is cut short.
            var seen = new HashSet<int> { aid };
            int guard = 0;
            while (q.Count > 0 && guard++ < 20000)
            {
                int cur = q.Dequeue();
                List<int> ch;
                if (!kids.TryGetValue(cur, out ch)) continue;
                foreach (int k in ch)
                {
                    if (seen.Add(k)) { list.Add(k); q.Enqueue(k); }
                }
            }
            return list;
        }

        /// <summary>نوع الحساب الختامي الأعلى لكل حساب ختامي.</summary>
        private static async Task<Dictionary<int, int>> SectionOfFinalAsync(SqlConnection conn)
        {
            // Holds each final account's type, level and parent, so the walk below works in memory
            // without further queries.
            var finals = new Dictionary<int, (int T, int L, int P)>();
            using (var cmd = new SqlCommand("SELECT FAID, ISNULL(FAType,0) T, ISNULL(FAlvl,0) L, ISNULL(PFAID,0) P FROM tblFinalAcc", conn))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await r.ReadAsync().ConfigureAwait(false))
                    finals[I(r, "FAID")] = (I(r, "T"), I(r, "L"), I(r, "P"));
            }
            var sec = new Dictionary<int, int>();
            foreach (var kv in finals)
            {
                var f = kv.Value;
                int guard = 0;
                while (f.L > 0 && f.P > 0 && guard++ < 20 && finals.ContainsKey(f.P)) f = finals[f.P];
                sec[kv.Key] = f.T;
            }
            return sec;
        }

        /// <summary>
        /// Decides whether a top-level final-account type belongs to a statement: statement 1 takes
        /// types 1 to 3, statements 2 and 3 take type 0, and any other statement takes every type.
        /// </summary>
        private static bool InFamily(int stmt, int faType)
        {
            if (stmt == 1) return faType >= 1 && faType <= 3;
            if (stmt == 2 || stmt == 3) return faType == 0;
            return true;
        }

        /// <summary>نطاق حسابات الأستاذ: الجذور الظاهرة للفرع وفروعها (بدون AType=32).</summary>
        private static async Task<HashSet<int>> LedgerScopeAsync(SqlConnection conn, int branch, Dictionary<int, Acc> accs, Dictionary<int, List<int>> kids)
        {
            // A null result means "no filter"; MovementAsync then keeps every account.
            if (accs == null || accs.Count == 0) return null;
            try
            {
                var tops = new List<int>();
                // Roots are accounts with no parent, Lic >= 0 and AType other than 32; with a
                // branch, shared accounts (BranchID 0) are included as well.
                string sql = "SELECT AID FROM tblAccounts WHERE (Lic >= 0) AND (AType <> 32) AND (PAID = 0)" +
                    (branch > 0 ? " AND ((BranchID = 0) OR (BranchID = @b))" : "");
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.CommandTimeout = 300;
                    if (branch > 0) cmd.Parameters.Add(P("@b", branch));
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r.ReadAsync().ConfigureAwait(false)) tops.Add(I(r, "AID"));
                    }
                }
                // With no roots, null is returned, so movement is left unfiltered rather than
                // filtered down to nothing.
                if (tops.Count == 0) return null;
                var set = new HashSet<int>();
                var q = new Queue<int>();
                foreach (int t in tops)
                {
                    Acc a;
                    // Type-32 accounts and everything under them stay out of scope; an account
                    // with negative Bcnt is put in the set before that test, so it is in scope but
                    // its children are not visited.
                    if (accs.TryGetValue(t, out a) && a.Atype != 32 && set.Add(t) && a.Bcnt >= 0) q.Enqueue(t);
                }
                int guard = 0;
                // Breadth-first walk from the roots, stopped after 200000 dequeues.
                while (q.Count > 0 && guard++ < 200000)
                {
                    List<int> ch;
                    if (!kids.TryGetValue(q.Dequeue(), out ch)) continue;
                    foreach (int k in ch)
                    {
                        Acc a;
                        if (accs.TryGetValue(k, out a) && a.Atype != 32 && set.Add(k) && a.Bcnt >= 0) q.Enqueue(k);
                    }
                }
                return set.Count == 0 ? null : set;
            }
            catch
            {
                // Any failure (a missing column, for example) also yields null, which turns the
                // scope filter off.
                return null;
            }
        }

        /// <summary>مجموع المدين والدائن المعتمد لكل حساب خلال الفترة.</summary>
        private static async Task<Dictionary<int, (double D, double C)>> MovementAsync(SqlConnection conn, DateTime from, DateTime to, int branch,
            Dictionary<int, Acc> accs, Dictionary<int, List<int>> kids)
        {
            // Maps AID to (debit, credit) totals for the period; an account with no rows in the
            // period is left out, not stored as zero.
            var res = new Dictionary<int, (double D, double C)>();
            HashSet<int> scope = await LedgerScopeAsync(conn, branch, accs, kids).ConfigureAwait(false);
            // Only approved rows (IsOld = 0) count; Ttype 1 adds to debit and Ttype 2 to credit.
            string sql = "SELECT AID, SUM(CASE WHEN Ttype = 1 THEN Ltotal ELSE 0 END) D, SUM(CASE WHEN Ttype = 2 THEN Ltotal ELSE 0 END) C " +
                "FROM tblTeacher WHERE IsOld = 0 AND Ttype IN (1, 2) AND TDate >= @f AND TDate < @t" +
                (branch > 0 ? " AND BranchID = @b" : "") + " GROUP BY AID";
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.CommandTimeout = 300;
                cmd.Parameters.Add(P("@f", from.Date));
                // The upper bound is the day after to, used exclusively, so moves at any time on
                // the last day are included.
                cmd.Parameters.Add(P("@t", to.Date.AddDays(1)));
                if (branch > 0) cmd.Parameters.Add(P("@b", branch));
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        int aid = I(r, "AID");
                        // Rows outside the ledger scope are dropped here in code, not in SQL.
                        if (scope == null || scope.Contains(aid)) res[aid] = (D(r, "D"), D(r, "C"));
                    }
                }
            }
            return res;
        }

        /// <summary>بنود القائمة مع أرصدة الحسابات المربوطة بها، والحسابات غير المربوطة أو المكررة.</summary>
        private static async Task<ItemVals> ItemsAsync(SqlConnection conn, int stmt, Dictionary<int, Acc> accs, Dictionary<int, List<int>> kids,
            Dictionary<int, (double D, double C)> mv, Dictionary<int, int> secOf, bool ar, bool collectUnmapped)
        {
            // Loads the active items of one statement, adds the period movement of their mapped
            // accounts, and can also report accounts that no item covers or that several items
            // cover.
            var res = new ItemVals();
            using (var cmd = new SqlCommand(
                "SELECT ItemID, Code, Stmt, Section, Ord, Sign, ISNULL(ANa,'') ANa, ISNULL(ENa,'') ENa FROM dbo.tblFinItem " +
                "WHERE Stmt = @s AND ISNULL(IsActive,1) = 1 ORDER BY Section, Ord, ItemID", conn))
            {
                cmd.Parameters.Add(P("@s", stmt));
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        var it = new FinItemRow
                        {
                            ItemID = I(r, "ItemID"), Code = S(r, "Code"), Stmt = I(r, "Stmt"), Section = I(r, "Section"),
                            Ord = I(r, "Ord"), Sign = I(r, "Sign"), Name = Nm(S(r, "ANa"), S(r, "ENa"), ar)
                        };
                        it.SectionName = FinStmt.SectionName(it.Stmt, it.Section, ar);
                        res.All.Add(it);
                        // A duplicate Code keeps the last row in ByCode, while All keeps both
                        // rows.
                        res.ByCode[it.Code] = it;
                    }
                }
            }

            // ToDictionary throws if two active items share an ItemID.
            var byId = res.All.ToDictionary(x => x.ItemID);
            var touched = new HashSet<int>();
            // cover counts, for each account, the signed number of mappings that reach it after
            // expansion.
            var cover = new Dictionary<int, int>();
            using (var cmd = new SqlCommand(
                "SELECT m.ItemID, m.AID, ISNULL(m.WithKids,1) WithKids, ISNULL(m.Sign,1) Sign FROM dbo.tblFinMap m " +
                "INNER JOIN dbo.tblFinItem i ON i.ItemID = m.ItemID WHERE i.Stmt = @s", conn))
            {
                cmd.Parameters.Add(P("@s", stmt));
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        FinItemRow it;
                        // Mappings to inactive items, or to items missing from the list, are
                        // skipped.
                        if (!byId.TryGetValue(I(r, "ItemID"), out it)) continue;
                        int aid = I(r, "AID");
                        // Mappings to unknown accounts are skipped; their children are not
                        // expanded either.
                        if (!accs.ContainsKey(aid)) continue;
                        // Any negative Sign subtracts; zero or NULL (read as 1) adds.
                        int sign = I(r, "Sign") < 0 ? -1 : 1;
                        // WithKids defaults to 1 when NULL, so a mapping covers the whole subtree
                        // unless it is switched off.
                        List<int> list = Expand(aid, kids, I(r, "WithKids") == 1);
                        double dr = 0d, cr = 0d;
                        foreach (int a in list)
                        {
                            touched.Add(a);
                            int n;
                            cover.TryGetValue(a, out n);
                            // Adding the sign lets an account that is mapped once with +1 and once
                            // with -1 net to 0, so it is not reported as doubled.
                            cover[a] = n + sign;
                            (double D, double C) m;
                            if (mv.TryGetValue(a, out m)) { dr += m.D; cr += m.C; }
                        }
                        if (sign < 0) { it.Debit -= dr; it.Credit -= cr; }
                        else { it.Debit += dr; it.Credit += cr; }
                        // Accounts counts the expanded accounts, including those with no movement.
                        it.Accounts += list.Count;
                    }
                }
            }

            foreach (FinItemRow it in res.All)
                it.Net = it.Sign == 2 ? it.Credit - it.Debit : it.Debit - it.Credit;

            if (collectUnmapped)
            {
                foreach (var kv in mv)
                {
                    Acc a;
                    int sec;
                    // Skips accounts that some mapping reached, unknown accounts, type-32
                    // accounts, and accounts whose final account has no section or falls outside
                    // this statement's family.
                    if (touched.Contains(kv.Key) || !accs.TryGetValue(kv.Key, out a) || a.Atype == 32
                        || !secOf.TryGetValue(a.Faid1, out sec) || !InFamily(stmt, sec)) continue;
                    // Both sides under 0.005 count as no movement.
                    if (Math.Abs(kv.Value.D) < 0.005 && Math.Abs(kv.Value.C) < 0.005) continue;
                    res.Unmapped.Add(new FinUnmappedRow
                    {
                        AID = a.Aid, ANo = a.ANo, AccName = Nm(a.ANa, a.ENa, ar), Faid1 = a.Faid1,
                        Debit = kv.Value.D, Credit = kv.Value.C, Net = kv.Value.D - kv.Value.C
                    });
                }
                // Ordinal sort on the account number gives a stable order that does not depend on
                // culture.
                res.Unmapped = res.Unmapped.OrderBy(x => x.ANo, StringComparer.Ordinal).ToList();

                // Unlike the unmapped list, this pass does not filter by account type or statement
                // family.
                foreach (var kv in mv)
                {
                    int n;
                    Acc a;
                    if (!cover.TryGetValue(kv.Key, out n) || n < 2 || !accs.TryGetValue(kv.Key, out a)) continue;
                    if (Math.Abs(kv.Value.D) < 0.005 && Math.Abs(kv.Value.C) < 0.005) continue;
                    // Shows only the excess over one coverage: cover 3 with D 40 and C 10 reports
                    // Debit 80, Credit 20 and Net 60.
                    int extra = n - 1;
                    res.Doubled.Add(new FinUnmappedRow
                    {
                        AID = a.Aid, ANo = a.ANo, AccName = Nm(a.ANa, a.ENa, ar), Faid1 = a.Faid1,
                        Debit = kv.Value.D * extra, Credit = kv.Value.C * extra, Net = (kv.Value.D - kv.Value.C) * extra
                    });
                }
                res.Doubled = res.Doubled.OrderBy(x => x.ANo, StringComparer.Ordinal).ToList();
            }
            return res;
        }

        /// <summary>
        /// Looks in INFORMATION_SCHEMA under any schema and returns true when at least one matching
        /// column exists.
        /// </summary>
        private static async Task<bool> HasColStkAsync(SqlConnection conn, string table, string col)
        {
            using (var cmd = new SqlCommand(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @t AND COLUMN_NAME = @c", conn))
            {
                cmd.Parameters.Add("@t", SqlDbType.NVarChar, 128).Value = table;
                cmd.Parameters.Add("@c", SqlDbType.NVarChar, 128).Value = col;
                object v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                return v != null && v != DBNull.Value && Convert.ToInt32(v) > 0;
            }
        }

        /// <summary>SQL مشترك لقيمة مخزون الأصناف (سلعي + خدمي): رصيد أول المدة وصافي الحركات.</summary>
        private static async Task<Tuple<string, string>> MovesValueSqlAsync(SqlConnection conn, int priceType, int branch, bool przTax = false)
        {
            // Returns null when any of the three stock tables is missing; StockValueAsync then
            // returns 0.
            if (!await HasTableAsync(conn, "tblMats").ConfigureAwait(false) || !await HasTableAsync(conn, "tblMatPrices").ConfigureAwait(false)
                || !await HasTableAsync(conn, "tblMatMoves").ConfigureAwait(false)) return null;
            bool hasIsMat = await HasColStkAsync(conn, "tblMats", "IsMat").ConfigureAwait(false);
            bool hasLPrice = await HasColStkAsync(conn, "tblMatMoves", "LPrice").ConfigureAwait(false);
            bool hasDis = await HasColStkAsync(conn, "tblMatMoves", "Dis").ConfigureAwait(false);
            bool hasDis2 = await HasColStkAsync(conn, "tblMatMoves", "Dis2").ConfigureAwait(false);
            bool hasTaxLn = await HasColStkAsync(conn, "tblMatMoves", "TaxRateLn").ConfigureAwait(false);
            bool hasTax = await HasColStkAsync(conn, "tblMatMoves", "TaxRate").ConfigureAwait(false);
            // Price-includes-tax handling is turned on only when both invoice tables have
            // PrzWithTax.
            bool hasPrz = await HasColStkAsync(conn, "tblBayInvoice", "PrzWithTax").ConfigureAwait(false)
                && await HasColStkAsync(conn, "tblSaleInvoice", "PrzWithTax").ConfigureAwait(false);
            // سعر الحركة المحفوظ (Price1..3) إن وُجد، وإلا السعر الحالي
            string snapCol = priceType <= 3 ? "Price" + priceType.ToString(CultureInfo.InvariantCulture) : null;
            // Stored move prices exist only for price types 1 to 3; other types always use the
            // price table.
            bool hasSnap = snapCol != null && await HasColStkAsync(conn, "tblMatMoves", snapCol).ConfigureAwait(false);

            // When IsMat exists, only kinds 1 and 15 are valued.
            string matsInv = hasIsMat ? " AND m.IsMat IN (1,15)" : "";
            string tbr = branch > 0 ? "@b" : "0";   // أسعار الفرع المحدد، أو الفرع 0 عند عدم التحديد
            string pCol = "Price" + priceType.ToString(CultureInfo.InvariantCulture);
            // The line price LPrice is used when it is positive, otherwise Price.
            string lp = hasLPrice ? "(CASE WHEN ISNULL(mv.LPrice,0) > 0 THEN mv.LPrice ELSE ISNULL(mv.Price,0) END)" : "ISNULL(mv.Price,0)";
            // ضريبة السطر أولاً ثم الترويسة
            string txv = (hasTaxLn && hasTax) ? "(CASE WHEN ISNULL(mv.TaxRateLn,0) > 0 THEN mv.TaxRateLn ELSE ISNULL(mv.TaxRate,0) END)"
                : (hasTaxLn ? "ISNULL(mv.TaxRateLn,0)" : (hasTax ? "ISNULL(mv.TaxRate,0)" : "0"));
            // شراء سعره شامل الضريبة (PrzWithTax) يخصم الضريبة أولاً
            string up = przTax ? "(CASE WHEN " + txv + " > 0 THEN " + lp + " / (1 + " + txv + " / 100.0) ELSE " + lp + " END)"
                : (hasPrz ? "(CASE WHEN ISNULL(bi.PrzWithTax,0) <> 0 AND " + txv + " > 0 THEN " + lp + " / (1 + " + txv + " / 100.0) ELSE " + lp + " END)" : lp);
            // Dis and Dis2 are read as percentages and added together.
            string dsum = (hasDis ? "ISNULL(mv.Dis,0)" : "0") + " + " + (hasDis2 ? "ISNULL(mv.Dis2,0)" : "0");
            // The discount applies only when the total is strictly between 0 and 100: a unit of
            // 200 with Dis 10 and Dis2 5 becomes 200 * 0.85 = 170; 0 or 100 and above leave it
            // unchanged.
            string unit = "(CASE WHEN (" + dsum + ") > 0 AND (" + dsum + ") < 100 THEN " + up + " * (1 - (" + dsum + ") / 100.0) ELSE " + up + " END)";
            // The move's stored price is used when it is positive, otherwise the current price
            // from the price table.
            string priceExpr = hasSnap ? "(CASE WHEN ISNULL(mv." + snapCol + ",0) > 0 THEN mv." + snapCol + " ELSE ISNULL(pr.Prc,0) END)" : "ISNULL(pr.Prc,0)";
            // MAX collapses several price rows for one item into the highest one, for the chosen
            // branch or branch 0.
            string prJoin = "LEFT JOIN (SELECT MID, MAX(" + pCol + ") AS Prc FROM tblMatPrices " +
                "  WHERE BranchID = " + tbr + " GROUP BY MID) pr ON pr.MID = m.MID ";
            // Opening value: each item's opening balance times its current price.
            string calcInit = "SELECT SUM(ISNULL(m.FBalance,0) * ISNULL(pr.Prc,0)) FROM tblMats m " + prJoin + "WHERE 1=1" + matsInv;
            // Inward moves count as +1 and all others as -1; purchase-type moves with a positive
            // unit cost use Quant * unit (Ch left out), and the rest use (Quant + Ch) * priceExpr.
            string calcNet = "SELECT mv.VDate, " +
                "(CASE WHEN mv.IType IN (" + StkIn + ") THEN 1 ELSE -1 END) * " +
                " (CASE WHEN mv.IType IN (" + StkBuyIn + ") AND " + unit + " > 0 " +
                "       THEN ISNULL(mv.Quant,0) * " + unit + " " +
                "       ELSE (ISNULL(mv.Quant,0) + ISNULL(mv.Ch,0)) * " + priceExpr + " END) AS V " +
                "FROM tblMatMoves mv INNER JOIN tblMats m ON m.MID = mv.MID " + prJoin +
                (hasPrz ? "LEFT JOIN tblBayInvoice bi ON mv.IType IN (" + StkBuyIn + ") AND bi.IID = mv.IID " : "") +
                "WHERE mv.DRNoteID = 0 AND mv.IIgnore = 0 AND mv.MKind <> 11 " +
                "  AND mv.IType IN (" + StkIn + "," + StkOut + ")" + (branch > 0 ? " AND mv.BranchID = @b" : "") + matsInv;
            // The net query ends in its WHERE clause, so the caller appends more conditions with
            // AND; both queries use @b when branch > 0, so the caller must supply it.
            return Tuple.Create(calcInit, calcNet);
        }

        /// <summary>قيمة مخزون الأصناف: أرصدة أول المدة + الحركات حتى التاريخ.</summary>
        internal static async Task<double> StockValueAsync(SqlConnection conn, DateTime asOf, bool upTo, int priceType, int branch,
            bool fromMoves = false, bool przTax = false)
        {
            // Only price columns Price1 to Price9 are valid; any other priceType values stock at
            // 0.
            if (priceType < 1 || priceType > 9) return 0d;
            // Move-by-move valuation: opening value plus the signed value of each move before @d.
            if (fromMoves)
            {
                // تثمين كل حركة بسعرها
                Tuple<string, string> sqlPair = await MovesValueSqlAsync(conn, priceType, branch, przTax).ConfigureAwait(false);
                if (sqlPair == null) return 0d;
                using (var cmm = new SqlCommand(
                    "SELECT ISNULL((" + sqlPair.Item1 + "),0) + ISNULL((SELECT SUM(x.V) FROM (" + sqlPair.Item2 + " AND mv.VDate < @d) x),0)", conn))
                {
                    cmm.CommandTimeout = 300;
                    // upTo includes moves on asOf itself by using the next day as the exclusive
                    // bound; otherwise asOf is excluded.
                    cmm.Parameters.Add("@d", SqlDbType.DateTime).Value = upTo ? asOf.Date.AddDays(1) : asOf.Date;
                    if (branch > 0) cmm.Parameters.Add("@b", SqlDbType.Int).Value = branch;
                    object v = await cmm.ExecuteScalarAsync().ConfigureAwait(false);
                    return (v == null || v is DBNull) ? 0d : Convert.ToDouble(v);
                }
            }
            if (!await HasTableAsync(conn, "tblMats").ConfigureAwait(false) || !await HasTableAsync(conn, "tblMatPrices").ConfigureAwait(false)
                || !await HasTableAsync(conn, "tblMatMoves").ConfigureAwait(false)) return 0d;
            bool hasIsMat = await HasColStkAsync(conn, "tblMats", "IsMat").ConfigureAwait(false);
            string matsInv = hasIsMat ? " AND m.IsMat IN (1,15)" : "";   // سلعي + خدمي
            // Same date bound as in the move-by-move path.
            DateTime toDate = upTo ? asOf.Date.AddDays(1) : asOf.Date;
            // ترشيح الفرع: فرع محدد، أو بدون شرط
            string mvBranch = branch > 0 ? " AND BranchID = @b" : "";
            string priceBr = branch > 0 ? "@b" : "0";
            string pCol = "Price" + priceType.ToString(CultureInfo.InvariantCulture);
            // Quantity at the date is the opening balance plus inward minus outward moves; items
            // with no moves get Net NULL, read as 0, and items with no price add 0.
            string sql =
                "SELECT SUM((ISNULL(m.FBalance,0) + ISNULL(mv.Net,0)) * ISNULL(pr.Prc,0)) " +
                "FROM tblMats m " +
                "LEFT JOIN (SELECT MID, " +
                "  SUM(CASE WHEN IType IN (" + StkIn + ") THEN (Quant + Ch) ELSE 0 END) - " +
                "  SUM(CASE WHEN IType IN (" + StkOut + ") THEN (Quant + Ch) ELSE 0 END) AS Net " +
                "  FROM tblMatMoves " +
                "  WHERE DRNoteID = 0 AND IIgnore = 0 AND MKind <> 11 AND VDate < @d" + mvBranch + " " +
                "  GROUP BY MID) mv ON mv.MID = m.MID " +
                "LEFT JOIN (SELECT MID, MAX(" + pCol + ") AS Prc FROM tblMatPrices " +
                "  WHERE BranchID = " + priceBr + " GROUP BY MID) pr ON pr.MID = m.MID " +
                "WHERE 1=1" + matsInv;
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.CommandTimeout = 300;
                cmd.Parameters.Add("@d", SqlDbType.DateTime).Value = toDate;
                if (branch > 0) cmd.Parameters.Add("@b", SqlDbType.Int).Value = branch;
                object v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                return (v == null || v is DBNull) ? 0d : Convert.ToDouble(v);
            }
        }

        #endregion
        // وسم العرض: NP = داخل صافي الربح أو الخسارة، Gross = داخل مجمل الربح.

        #region Dashboard probe map
        internal static bool ProbeInNp(string code)
        {
            // Null gives false; matching is case-sensitive, and every PL_ code except PL_OCI falls
            // inside net profit or loss.
            return code != null && code.StartsWith("PL_", StringComparison.Ordinal) && code != "PL_OCI";
        }
        internal static bool ProbeInGross(string code)
        {
            // Exact, case-sensitive match against the eight codes that make up gross profit;
            // anything else, including null, gives false.
            switch (code)
            {
                case "PL_SALES": case "PL_SRET": case "PL_CLOSE": case "PL_OPEN":
                case "PL_COGSD": case "PL_PUR": case "PL_PRET": case "PL_PEXP": return true;
                default: return false;
            }
        }
        #endregion
    }
}
