/*
 * Holds the helpers and ledger checks of a read-only data scan. The checks turn database rows into
 * findings, and `SuggestFor` turns user ratings into advice about a skill. `LedgerSkillsAsync`
 * opens one SQL connection and loads the account lookup once. It then runs the enabled ledger
 * checks in a fixed order, passing that lookup to each. Every check runs inside its own try/catch,
 * which writes any error message and the elapsed milliseconds onto that skill's run record.
 * `UnbalancedAsync` reads in two passes: first the entry totals, then the individual lines of the
 * largest entries, attached as facts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Visual.Analytics
{
    // =================================================================================================
    //  محرّك فحص بيانات المهارات —— يجلب السجلّات الفعلية ويُطبِّق كل مهارة حسب فئتها.
    //
    //  تصميم مقصود:
    //   • قراءة فقط —— لا يكتب على السجلّات.
    //   • كل فحص يُحمَل داخل try/catch يخصّه: فشل مهارة واحدة لا يُسقط الباقي.
    // =================================================================================================
    public static partial class AiSkillData
    {
        // ---------------------------------------------------------------- أدوات وسيطة
        static void Push(Dictionary<string, List<KeyValuePair<string, int>>> d, string k, string who, int v)
        {
            // Appends the pair (who, v) to the list stored under k, creating that list the first
            // time k appears, so repeated keys collect values instead of replacing them.
            List<KeyValuePair<string, int>> a;
            if (!d.TryGetValue(k, out a)) { a = new List<KeyValuePair<string, int>>(); d[k] = a; }
            a.Add(new KeyValuePair<string, int>(who, v));
        }

        static string EntityOf(string item)
        {
            // Accepts only a letter A or M followed by at least one digit and nothing else: "A12"
            // comes back unchanged, while "A", "B12" and "A1x" all give "".
            if (string.IsNullOrEmpty(item) || item.Length < 2) return "";
            if (item[0] != 'A' && item[0] != 'M') return "";
            for (int i = 1; i < item.Length; i++) if (!char.IsDigit(item[i])) return "";
            return item;
        }

        // اسم مقروء للمجموعة بحسب بادئتها.
        static string GroupName(Ctx c, string g)
        {
            // The first two characters are a prefix and the rest is the value; a string of exactly
            // two characters gets an empty value, so "C:" becomes "group " with nothing after it.
            if (string.IsNullOrEmpty(g) || g.Length < 2) return g ?? "";
            var v = g.Substring(2);
            switch (g.Substring(0, 2))
            {
                case "C:": return c.L("مجموعة ", "group ") + v;
                case "D:": return c.L("المندوب نفسه", "the same salesman");
                case "T:": return c.L("نوع المستند نفسه", "the same document type");
                case "K:": return c.L("النوع نفسه", "the same kind");
                // "F:1" reads as receipts, and any other value under F: reads as payments.
                case "F:": return v == "1" ? c.L("سندات القبض", "receipts") : c.L("سندات الدفع", "payments");
                default: return g;
            }
        }

        // اقتراح لمهارة واحدة بحسب تقييمات المستخدم لملاحظاتها.
        internal static AiSkSuggest SuggestFor(Ctx c, SkillDef d, AiSkRun run, List<KeyValuePair<string, AiSkillStore.Verdict>> vl,
            List<AiSkFinding> mine)
        {
            int nOk = vl.Count(x => x.Value.V == 1);
            int nWr = vl.Count(x => x.Value.V == 3);
            // Recommends switching the skill off when wrong ratings are at least 5 and at least
            // three times (useful + 1): 6 wrong against 1 useful qualifies (6 ≥ 6), but 5 against
            // 1 does not.
            if (nWr >= 5 && nWr >= 3 * (nOk + 1))
                return new AiSkSuggest { Kind = "off",
                    Text = c.L("قيّمتم " + nWr + " من ملاحظاتها «خطأ» مقابل " + nOk + " «مفيدة»: راجعوا حدودها أو أوقفوها.",
                               "You rated " + nWr + " of its findings wrong against " + nOk + " useful: review its limits or disable it.") };
            var p = run.Params.FirstOrDefault(x => x.Key == d.ImpParam);
            // A raise suggestion needs the run to carry the skill's impact parameter; without it,
            // only the switch-off case above can produce a suggestion.
            if (p == null) return null;
            // Each rating is taken at the impact of the finding it rated; the keys are item keys.
            var niI = vl.Where(x => x.Value.V == 2).Select(x => x.Value.Impact).ToList();
            var usefulI = vl.Where(x => x.Value.V == 1).Select(x => x.Value.Impact).ToList();
            // Needs at least three not-important ratings, and more of them than useful ones,
            // before proposing a higher threshold.
            if (niI.Count < 3 || niI.Count <= usefulI.Count) return null;   // لا دليل يبرّر رفع الحدّ
            // The candidate ceiling is 1.25 times the largest not-important impact, capped by the
            // parameter's maximum and by the smallest useful impact; since a finding hides only
            // when its impact is below the threshold, no rated-useful finding gets hidden.
            double ceil = Math.Min(p.Max, niI.Max() * 1.25);
            if (usefulI.Count > 0) ceil = Math.Min(ceil, usefulI.Min());
            // Hide budget per not-important rating: with 3 such ratings, a threshold may hide at
            // most 75 current findings.
            const int allow = 25;
            double best = 0; int bHides = 0, bAll = 0;
            foreach (var t in NiceSteps(ceil).Where(x => x > p.Value).OrderByDescending(x => x))
            {
                // Stops once a candidate is no longer meaningfully above the current value; the
                // tiny factor absorbs floating-point noise from the rounded steps.
                if (t <= p.Value * 1.0001 + 1e-9) break;
                int all = niI.Count(x => x < t);
                // Candidates are scanned from high to low, so once fewer than two not-important
                // ratings fall below t, every lower t covers even fewer and the search ends.
                if (all < 2) break;
                int fs = mine.Count(f => f.Impact < t);
                // A threshold that hides too many current findings is skipped in favour of the
                // next lower step.
                if (fs > allow * niI.Count) continue;
                // أعلى خطوة لا يزال الإخفاء عند حدّها ضمن القبول.
                best = t; bHides = fs; bAll = all; break;
            }
            if (best <= 0) return null;
            return new AiSkSuggest { Kind = "raise", Param = p.Key, ParamName = p.Name, Current = p.Value, Value = best,
                HidesNow = bHides, CoversNotImportant = bAll,
                Text = c.L("قيّمتم " + NotesAr(niI.Count) + " «غير مهمة»، " + N0(bAll) + " منها أثرها أقل من " + N2(best)
                    + ". ارفعوا «" + p.Name + "» من " + N2(p.Value) + " إلى " + N2(best)
                    + ": يُخفي من الظاهرة الآن " + NotesAr(bHides) + (usefulI.Count > 0 ? "، ولا يمسّ أي ملاحظة قيّمتموها مفيدة" : "") + ".",
                           "You rated " + niI.Count + " findings not important, " + bAll + " of them below " + N2(best)
                    + ". Raise \"" + p.Name + "\" from " + N2(p.Value) + " to " + N2(best)
                    + ": it hides " + N0(bHides) + " current findings" + (usefulI.Count > 0 ? " and none you rated useful" : "") + ".") };
        }

        static double NiceUp(double x)
        {
            if (x <= 0) return 0;
            // mag is the power of ten at or below x, for example 100 for x = 370; the result is
            // the first NiceM multiple of mag that reaches x, otherwise 10 × mag. Zero or negative
            // input gives 0.
            double mag = Math.Pow(10, Math.Floor(Math.Log10(x)));
            foreach (var m in NiceM) if (m * mag >= x - 1e-9) return m * mag;
            return 10 * mag;
        }

        // أرقام مستديرة متزايدة حتى الحدّ الأقصى.
        static IEnumerable<double> NiceSteps(double max)
        {
            // Scales start at 0.01 and grow tenfold while they stay at or under max; any product
            // over max is skipped.
            for (double mag = 0.01; mag <= max + 1e-9; mag *= 10)
                foreach (var m in NiceM)
                {
                    if (m * mag > max + 1e-9) continue;
                    // Rounding to four decimals removes the drift that repeated multiplication by
                    // 10 adds to mag.
                    yield return Math.Round(m * mag, 4);
                }
        }

        // عدد المهارات بصيغة عربيّة.
        static string SkillsAr(int n)
        {
            // Follows Arabic number agreement: dual form for 2, a singular phrase for 1, plural
            // noun for 0 to 10, and singular noun above 10.
            return n == 2 ? "مهارتان" : n == 1 ? "مهارة واحدة" : n <= 10 ? n + " مهارات" : n + " مهارة";
        }

        // قياس زمن كل فحص مستقلّ عن فحص آخر.
        static async Task<Tuple<T, long>> TimedAsync<T>(Func<Task<T>> f)
        {
            // The stopwatch starts before Task.Run, so the measured time includes waiting for a
            // thread-pool thread as well as the work itself.
            var sw = Stopwatch.StartNew();
            var r = await Task.Run(f).ConfigureAwait(false);
            return Tuple.Create(r, sw.ElapsedMilliseconds);
        }

        static async Task<Dictionary<string, List<Raw>>> LedgerSkillsAsync(Ctx c, string connStr,
            Func<string, bool> on, Dictionary<string, Func<string, double>> prm, Dictionary<string, AiSkRun> runs)
        {
            // Results are keyed case-insensitively by skill key; a check that throws leaves no
            // entry here, only the error on its run record.
            var res = new Dictionary<string, List<Raw>>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SqlConnection(connStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                var accs = await AccountsAsync(conn).ConfigureAwait(false);
                foreach (var k in new[] { "acc.unbalanced", "acc.duppay" })
                {
                    if (!on(k)) continue;
                    var sw = Stopwatch.StartNew();
                    // prm[k] and runs[k] are looked up for each enabled key, so both dictionaries
                    // must hold an entry for every key that `on` accepts.
                    try { res[k] = k == "acc.unbalanced" ? await UnbalancedAsync(conn, c, accs, prm[k]).ConfigureAwait(false)
                                                         : await DupPayAsync(conn, c, accs, prm[k], runs[k]).ConfigureAwait(false); }
                    catch (Exception e) { runs[k].Error = e.Message; }
                    // Elapsed time is recorded whether the check succeeded or failed.
                    runs[k].Millis = sw.ElapsedMilliseconds;
                }
            }
            return res;
        }

        static async Task<Dictionary<int, Acc>> AccountsAsync(SqlConnection conn)
        {
            var res = new Dictionary<int, Acc>();
            // The 300-second timeout applies to reading the whole accounts table.
            using (var cmd = new SqlCommand("SELECT AID, ISNULL(ANo,'') ANo, ISNULL(ANa,'') ANa, ISNULL(ENa,'') ENa FROM tblAccounts", conn) { CommandTimeout = 300 })
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                    res[I(r, "AID")] = new Acc { No = S(r, "ANo"), Name = S(r, "ANa") + "\x01" + S(r, "ENa") };
            return res;
        }

        static string AccName(Dictionary<int, Acc> accs, int aid, bool ar)
        {
            Acc a;
            // An unknown account is shown as "#" followed by its id, for example "#57".
            if (!accs.TryGetValue(aid, out a)) return "#" + aid;
            var n = a.Name.Split('\x01'); string ar1 = n[0].Trim(), en1 = n.Length > 1 ? n[1].Trim() : "";
            // Prefers the name in the requested language and falls back to the other one when it
            // is blank.
            return ar ? (ar1 != "" ? ar1 : en1) : (en1 != "" ? en1 : ar1);
        }

        static string AccNo(Dictionary<int, Acc> accs, int aid)
        {
            Acc a; return accs.TryGetValue(aid, out a) ? a.No : "";
        }

        // نوع المستند بنصّ مقروء، لا برقم خام.
        static string DocType(int mt, string tdoc, bool ar)
        {
            switch (mt)
            {
                case 1: return ar ? "سند قيد" : "Journal entry";
                case 7: return ar ? "قبض" : "Receipt";
                case 8: return ar ? "دفع" : "Payment";
                case 9: return ar ? "سند قبض" : "Receipt voucher";
                case 10: return ar ? "سند صرف" : "Payment voucher";
                case 11: return ar ? "أوراق قبض" : "Receipt notes";
                case 12: return ar ? "أوراق دفع" : "Payment notes";
                case 20: return ar ? "فاتورة مشتريات" : "Purchase bill";
                case 21: return ar ? "مرتجع مشتريات" : "Purchase return";
                case 22: return ar ? "فاتورة مبيعات" : "Sale bill";
                case 23: return ar ? "مرتجع مبيعات" : "Sale return";
                case 42: return ar ? "إشعار استلام" : "Receiving note";
                case 43: return ar ? "إشعار تسليم" : "Delivery note";
            }
            // Codes outside the table use the stored document text with leading colons removed, so
            // " :Transfer " becomes "Transfer"; if that text is empty, the label is "Type " plus
            // the code, such as "Type 99".
            tdoc = (tdoc ?? "").Trim().TrimStart(':').Trim();
            return tdoc != "" ? tdoc : (ar ? "نوع " : "Type ") + mt;
        }

        // شرط الفرع بوسيط مسمّى، لا رقم ظاهر في النصّ.
        static string BranchSql(Ctx c, string pfx) { return c.Branch > 0 ? " AND " + pfx + "BranchID = @b" : ""; }

        // القيود غير المتوازنة: مجموع المدين لا يساوي مجموع الدائن.
        static async Task<List<Raw>> UnbalancedAsync(SqlConnection conn, Ctx c, Dictionary<int, Acc> accs, Func<string, double> p)
        {
            // Differences of 0.005 or less are never reported, however low the configured
            // tolerance is.
            double tol = Math.Max(0.005, p("tol"));
            var list = new List<Raw>();
            // Lines with Ttype 1 count as debit and Ttype 2 as credit, grouped by GID. With a
            // branch set, an entry qualifies if any of its lines is in that branch, but its totals
            // still cover all of its lines. Results are limited to the 500 largest differences.
            string sql = "SELECT TOP 500 x.GID, x.D, x.C, x.N, x.Mt, x.Dt, x.MNo, x.Doc FROM (SELECT GID, SUM(CASE WHEN Ttype = 1 THEN Ltotal ELSE 0 END) D, SUM(CASE WHEN Ttype = 2 THEN Ltotal ELSE 0 END) C, COUNT(*) N, MIN(Mtype) Mt, MIN(TDate) Dt, MIN(MNo) MNo, MIN(Tdoc) Doc"
                + (c.Branch > 0 ? ", MAX(CASE WHEN BranchID = @b THEN 1 ELSE 0 END) InB" : "")
                + " FROM tblTeacher WHERE IsOld = 0 AND Ttype IN (1,2) AND ISNULL(GID,0) > 0 AND TDate < @t1 GROUP BY GID) x WHERE ABS(x.D - x.C) > @tol" + (c.Branch > 0 ? " AND x.InB = 1" : "") + " ORDER BY ABS(x.D - x.C) DESC";
            var gids = new List<int>();
            using (var cmd = Cmd(conn, sql, c))
            {
                // Only @tol is bound here; the query also references @t1 and, when a branch is
                // set, @b.
                cmd.Parameters.AddWithValue("@tol", tol);
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        int gid = I(r, "GID"); double Db = D(r, "D"), Cr = D(r, "C");
                        int mt = I(r, "Mt"); DateTime? dt = Dt(r, "Dt"); string mno = S(r, "MNo");
                        string dtype = DocType(mt, S(r, "Doc"), c.Ar);
                        var f = new Raw
                        {
                            Sev = "bad", Key = "G" + gid, Code = mno, Impact = Math.Abs(Db - Cr),
                            Entity = "G" + gid,
                            Group = "T:" + mt,
                            Subject = dtype + (mno != "" ? " " + mno : ""),
                            Text = c.L("القيد غير متوازن: المدين " + N2(Db) + " والدائن " + N2(Cr) + "، الفرق " + N2(Math.Abs(Db - Cr)) + ".",
                                       "The entry is unbalanced: debit " + N2(Db) + ", credit " + N2(Cr) + ", difference " + N2(Math.Abs(Db - Cr)) + ".")
                        };
                        f.Facts.Add(F(c.L("المستند", "Document"), f.Subject));
                        f.Facts.Add(F(c.L("التاريخ", "Date"), dt.HasValue ? Iso(dt.Value) : ""));
                        f.Facts.Add(F(c.L("رقم القيد (GID)", "Entry (GID)"), gid.ToString(CultureInfo.InvariantCulture)));
                        f.Facts.Add(F(c.L("مجموع المدين", "Total debit"), N2(Db)));
                        f.Facts.Add(F(c.L("مجموع الدائن", "Total credit"), N2(Cr)));
                        // Unlike Impact and the text, this fact keeps the sign, so it shows -10
                        // when credit exceeds debit by 10.
                        f.Facts.Add(F(c.L("الفرق", "Difference"), N2(Db - Cr)));
                        f.Facts.Add(F(c.L("عدد الأسطر", "Lines"), I(r, "N").ToString(CultureInfo.InvariantCulture)));
                        // Only the first 100 entries, which are the largest differences, get their
                        // lines loaded in the second pass.
                        list.Add(f); if (gids.Count < 100) gids.Add(gid);
                    }
                }
            }
            if (gids.Count > 0)
            {
                // Keys are unique because the first query grouped by GID.
                var byGid = list.Where(x => x.Key.StartsWith("G")).ToDictionary(x => x.Key);
                // The ids are integers read from the first query and are joined directly into the
                // IN list.
                string sql2 = "SELECT GID, AID, Ttype, Ltotal FROM tblTeacher WHERE IsOld = 0 AND Ttype IN (1,2) AND GID IN (" + string.Join(",", gids) + ") ORDER BY GID, TID";
                var seen = new Dictionary<int, int>();
                using (var cmd = Cmd(conn, sql2, c))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        int gid = I(r, "GID"); int n; seen.TryGetValue(gid, out n);
                        // Shows at most 30 lines per entry, in TID order.
                        if (n >= 30) continue;
                        seen[gid] = n + 1;
                        Raw f;
                        if (!byGid.TryGetValue("G" + gid, out f)) continue;
                        int aid = I(r, "AID");
                        // Each line becomes a fact labelled debit or credit with the account
                        // number and name, and the line amount as its value.
                        f.Facts.Add(F((I(r, "Ttype") == 1 ? c.L("مدين: ", "Dr: ") : c.L("دائن: ", "Cr: ")) + AccNo(accs, aid) + " " + AccName(accs, aid, c.Ar), N2(D(r, "Ltotal"))));
                    }
                }
            }
            return list;
        }
    }
}
