/*
 * Builds bilingual anomaly findings for an analysis result, and declares the private record types
 * the partial class uses: a per-build context, invoice and aggregate rows, drill specs and plans,
 * reconciliation rows and column-presence flags. Ctx is shared state across a build. Its Ar flag
 * picks the language of every label. Its Mv and Si sets and its Dn flag decide whether generated
 * SQL names real columns, falls back to constants, or adds the #sdn check. Plan.Cmd starts from
 * the class-level Cmd helper, then overrides the @f and @t1 values and appends one parameter group
 * per drill filter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Visual.Analytics
{
    public static partial class SalesAnalysisData
    {
        /// <summary>
        /// Reads the already-computed res.Total and res.Cats and writes res.Sub and res.Findings.
        /// When Total is zero it adds a single "good" finding and returns early, so the category
        /// and basket lines are never added.
        /// </summary>
        static void AnomalyFindings(LormetroAnaAnomalyResult res, Ctx c, AnoCtx a)
        {
            var F = res.Findings;
            // Each text pair goes through c.L, so only the language chosen by the context is
            // stored in the finding.
            Action<string, string, string> Add = (sev, ar, en) => F.Add(new LormetroAnaFinding { Sev = sev, Text = c.L(ar, en) });
            if (res.Total == 0) { Add("good", "لا حالات شاذّة تستحق الذكر في هذه المجموعة.", "No noteworthy anomalies in this set."); res.Sub = c.L("لا شذوذ", "No anomalies"); return; }
            res.Sub = c.L(res.Total + " حالة في " + res.Cats.Count + " فئات", res.Total + " cases in " + res.Cats.Count + " categories");
            foreach (var g in res.Cats)
            {
                // Severity by category: "price" and "loss" map to bad, "big" and "time" to info,
                // and every other category to warn.
                string sv = g.Cat == "price" || g.Cat == "loss" ? "bad" : (g.Cat == "big" || g.Cat == "time" ? "info" : "warn");
                // The impact suffix is added only when g.Value exceeds RecEps. For example, a
                // category with Count 4 and Value 0 yields just "Label: 4.".
                Add(sv, g.Label + ": " + g.Count + (g.Value > RecEps ? " بأثر " + N(g.Value) : "") + ".", g.Label + ": " + g.Count + (g.Value > RecEps ? " with impact " + N(g.Value) : "") + ".");
            }
            // The basket-statistics note needs at least 10 invoices in a.SaleInv; with fewer, it
            // is omitted entirely.
            if (a.SaleInv >= 10)
                Add("info", "متوسط فاتورة المجموعة " + N(a.AvgBasket) + " والانحراف " + N(a.StdBasket) + "؛ الكبيرة = فوق المتوسط + 3 انحرافات.", "The set's average invoice is " + N(a.AvgBasket) + " with deviation " + N(a.StdBasket) + "; large = above the mean + 3 deviations.");
        }

        static readonly string[] TimeFormats = { "MMM d yyyy h:mmtt", "MMM d yyyy hh:mmtt", "MMM d yyyy H:mm", "dd/MM/yyyy hh:mm:ss tt", "dd/MM/yyyy h:mm:ss tt", "d/M/yyyy h:mm:ss tt", "MM/dd/yyyy hh:mm:ss tt", "M/d/yyyy h:mm:ss tt", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "HH:mm:ss", "HH:mm", "h:mm tt", "hh:mm tt" };
        /// <summary>
        /// Uses the default case-sensitive comparer, unlike Ctx.Mv and Ctx.Si.
        /// </summary>
        static readonly HashSet<string> EntityKinds = new HashSet<string> { "customer", "item", "user", "delegate", "branch" };
        static readonly int[] MaSaleTypes = { 22, 23 };
        static readonly int[] MaBuyTypes = { 20, 21 };
        static readonly string[] ExplainDims = { "branch", "delegate", "user", "customer", "group", "item", "paykind" };

        /// Shared context for one model build.
        sealed class Ctx
        {
            public bool Ar, ShowProfit;
            public DateTime From, To, To1, PrevFrom, PrevTo1;
            public int Len, Branch, Cat;
            public DateTime? DataStart;
            public bool PrevPartial, LowActivity, Head;
            public HashSet<int> Mids;
            /// <summary>
            /// Column-name sets compare ignoring case, so M("cost") and M("Cost") resolve the same
            /// way.
            /// </summary>
            public HashSet<string> Mv = new HashSet<string>(StringComparer.OrdinalIgnoreCase), Si = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public bool Dn;
            public string  L(string a, string e) { return Ar ? a : e; }
            /// <summary>
            /// Wraps the column in ISNULL only when it is known to exist; otherwise it returns a
            /// literal 0 so the query still compiles. For example, M("Cost") gives
            /// "ISNULL(m.Cost,0)" when Mv holds Cost, else "0". SI works the same way on alias s,
            /// and ST falls back to an empty string.
            /// </summary>
            public string M(string col) { return Mv.Contains(col) ? "ISNULL(m." + col + ",0)" : "0"; }
            public string SI(string col) { return Si.Contains(col) ? "ISNULL(s." + col + ",0)" : "0"; }
            public string ST(string col) { return Si.Contains(col) ? "ISNULL(s." + col + ",'')" : "''"; }
            /// <summary>
            /// The fragment queries the temp table #sdn, so that table must exist in the same
            /// session whenever Dn is true.
            /// </summary>
            static string InDn(string a) { return "EXISTS (SELECT 1 FROM #sdn dn WHERE dn.IID = " + a + ".IID)"; }
            /// <summary>
            /// Types, SaleFull and Sale take a table alias. With Dn false they are plain IType
            /// tests. With Dn true, type 43 rows join in: Types and SaleFull accept them only when
            /// their IID is in #sdn, while Sale accepts every type 43 row. For example, Sale("i")
            /// gives "i.IType IN (22,43)".
            /// </summary>
            public string Types(string a) { return Dn ? "(" + a + ".IType IN (22,23) OR (" + a + ".IType = 43 AND " + InDn(a) + "))" : a + ".IType IN (22,23)"; }
            public string SaleFull(string a) { return Dn ? "(" + a + ".IType = 22 OR (" + a + ".IType = 43 AND " + InDn(a) + "))" : a + ".IType = 22"; }
            public string Sale(string a) { return Dn ? a + ".IType IN (22,43)" : a + ".IType = 22"; }
        }

        sealed class Mat { public int Mid, CatId; public string No, ArName, EnName; }

        /// One invoice header line.
        sealed class Inv
        {
            public int Iid, Type, DelegId, BranchId, Caid, Hour = -1;
            public int HowBill, Lines, LossLn, BelowLn, DiscLn;
            public bool Cur, Edited, Note;
            public DateTime Date;
            public string No, User;
            public double HeadNet, HeadProfit, Tax, Gross, Net, Prof, MissQ, BelowV, Qty, LNet;
            /// <summary>
            /// Derived on each read. Gross 100 and Net 85 give 15, and the result is negative when
            /// Net exceeds Gross.
            /// </summary>
            public double Disc { get { return Gross - Net; } }
        }

        /// Running totals per group.
        sealed class Agg
        {
            public double Gross, Net, PrevNet, Ret, Prof, Qty;
            public int Inv, PrevInv, RetInv, LossLn, BelowLn, Edited, Lines;
            public HashSet<int> Cust = new HashSet<int>(), Items = new HashSet<int>();
            /// <summary>
            /// Rows outside the current period touch only PrevNet and PrevInv: type 22 adds its Net
            /// and counts, and any other type subtracts its Net. In the current period, type 22
            /// accumulates, and every other type subtracts Gross, Net and Prof and adds Net to Ret.
            /// For example, type 22 with Net 100 then another type with Net 30 leave Net 70 and Ret
            /// 30. Cust gathers distinct positive Caid values from type 22 rows only.
            /// </summary>
            public void Add(Inv v)
            {
                if (!v.Cur) { PrevNet += v.Type == 22 ? v.Net : -v.Net; if (v.Type == 22) PrevInv++; return; }
                if (v.Type == 22)
                {
                    Gross += v.Gross; Net += v.Net; Prof += v.Prof; Qty += v.Qty; Inv++; Lines += v.Lines;
                    LossLn += v.LossLn; BelowLn += v.BelowLn; if (v.Edited) Edited++;
                    if (v.Caid > 0) Cust.Add(v.Caid);
                }
                else { Gross -= v.Gross; Net -= v.Net; Ret += v.Net; Prof -= v.Prof; RetInv++; }
            }
        }

        sealed class Model
        {
            public Ctx C;
            public Dictionary<int, Mat> Mats = new Dictionary<int, Mat>();
            public Dictionary<int, string> CatName = new Dictionary<int, string>(), Deleg = new Dictionary<int, string>(), Branch = new Dictionary<int, string>(), Cust = new Dictionary<int, string>(), Acc = new Dictionary<int, string>();
            public Dictionary<int, int> CatParent = new Dictionary<int, int>();
            public List<Inv> Invs = new List<Inv>();
            public List<LormetroAnaItem> Items = new List<LormetroAnaItem>();
            public int GroupParent, HourParsed, HourTotal, DelCount;
            public double DelNet;
        }

        /// Filters to be compiled into SQL WHEREs.
        sealed class DrillSpec
        {
            public bool Line;
            public bool RetOnly;
            public DateTime? Lo;
            public DateTime? Hi;
            public string Where = "";
            public bool Dated = true;
            public int Hour = -1;
            public int GroupId = int.MinValue;
        }

        sealed class Agg2
        {
            public int N, NI;
            public double Qty, Gross, Net, Prof, Ret;
        }

        sealed class Plan
        {
            public Ctx C;
            public List<LormetroAnaDrillFilter> Filters;
            public string From, Where, SumCols, Q, Gross, Dis, Net, Prof, P4, Miss, Caid, PayKey, Band, Dow;
            public string SpecWhere = "", HourJoin = "";
            public bool Undated, Line, RetOnly, Head, HeadOk;
            public Dictionary<int, int> MatCat, CatParent;
            public Dictionary<int, string> CatName;
            public void Prm(SqlCommand cmd)
            {
                // Parameter names carry the filter index, so filter i binds @id{i}, @id2{i},
                // @key{i} and @tp{i}. A null Key becomes an empty string, is trimmed, and is sized
                // by AnomalyTop.
                for (int i = 0; i < Filters.Count; i++)
                {
                    var f = Filters[i]; string u = i.ToString(CultureInfo.InvariantCulture);
                    cmd.Parameters.Add("@id" + u, SqlDbType.BigInt).Value = f.Id;
                    cmd.Parameters.Add("@id2" + u, SqlDbType.BigInt).Value = f.Id2;
                    cmd.Parameters.Add("@key" + u, SqlDbType.NVarChar, AnomalyTop).Value = (f.Key ?? "").Trim();
                    cmd.Parameters.Add("@tp" + u, SqlDbType.Int).Value = f.Type;
                }
            }
            public SqlCommand Cmd(SqlConnection conn, string sql, bool prev = false, DateTime? f = null, DateTime? t1 = null)
            {
                SqlCommand cmd = SalesAnalysisData.Cmd(conn, sql, C);
                if (prev) { cmd.Parameters["@f"].Value = C.PrevFrom; cmd.Parameters["@t1"].Value = C.PrevTo1; }
                if (f.HasValue) cmd.Parameters["@f"].Value = f.Value;
                if (t1.HasValue) cmd.Parameters["@t1"].Value = t1.Value;
                Prm(cmd); return cmd;
            }
        }

        sealed class RecInv
        {
            public int Iid, PropId, BranchId, HowBill, EditCnt, Acc, AccDis;
            public string No = "", Date = "", EntryDate = "";
            public double Total, LTotal, Dis, Tax, VC;
            public bool Deleted, Posted;
            public double GAll, GAllT, GIn, GDate, GBranch, GExcl, PT, PTrs, OutBook, OutItem, BalT, BalL;
            public int NS, NSL, NAll, OutAcc;
        }

        sealed class RecDoc
        {
            public string No = "", TDate = "", InvDate = "";
            public int Mtype, Mnum, PropId, Aid;
            public double V;
            public bool InvFound, InvDeleted;
            public int InvBranch;
            public bool IsOldNull, IsOld, Final;
        }

        /// Which (optional) material columns and source/type tables exist in this database.
        sealed class MaCols
        {
            public HashSet<string> Mm, Mats, Si, Bi;
            public bool Ok, Buy;
            public string Types;
        }

        sealed class MaFxRow { public int Vid, Iid, IType, Mid, Opt2, MOpt2, Branch, Must, Pay, Lines; public string No = "", OpDate = ""; public bool HasInv, Posted, Deleted, Locked; }

        /// Cut-offs captured while building the settled findings, for the plain-text ones.
        sealed class AnoCtx { public double SetNet, SetGross, AvgBasket, StdBasket; public int SaleInv; }
    }
}
