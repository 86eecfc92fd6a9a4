/*
 * Classifies batches of accounts for the financial analysis and declares the private holders that
 * this analysis works with. ClsProbe.Read can first point accounts at substitute Paid and Faid1
 * values. It then calls One once per distinct account id and restores the original values in a
 * finally block, so the substitution lasts only for that batch. One rejects accounts that fail
 * InScope and takes the ClassifyOne result. When C.UseMap is set it reads the code and section
 * from Map through MapOf; otherwise it keeps ClassifyOne's code and derives the section with
 * SecOfCode. It then sets the expense kind. InScope and MapOf walk the same Paid chain upward with
 * a 200-step cap.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Visual.Analytics
{
    public static partial class FinAnalysisData
    {
        internal sealed partial class ClsProbe
        {
            /// <summary>
            /// The key is an account id. MapOf scans each list in order: an entry always applies to
            /// its own account, but applies to descendants only when WithKids is true. Contra
            /// entries are never returned. While the dictionary is empty, MapOf returns null for
            /// every account.
            /// </summary>
            private Dictionary<int, List<(string Code, int Stmt, int Section, bool WithKids, bool Contra)>> Map
                = new Dictionary<int, List<(string, int, int, bool, bool)>>();

            /// <summary>تصنيف دفعة حسابات بعد تبديل مؤقت للأب والجهة لبعضها، ثم إرجاع القيم الأصلية.</summary>
            internal Dictionary<int, ProbeCls> Read(IEnumerable<int> aids,
                                                    IDictionary<int, (int Paid, int Faid1)> ov)
            {
                // The results are keyed by account id, so an id that repeats in aids is classified
                // once and its first result is kept.
                var res = new Dictionary<int, ProbeCls>();
                // This records each overridden account with its original Paid and Faid1, which the
                // finally block writes back.
                var saved = new List<(Acc A, int Paid, int Faid1)>();
                try
                {
                    // A null ov means no substitution. Keys that are not in C.Accs are skipped and
                    // leave nothing to restore.
                    if (ov != null) foreach (var kv in ov)
                        if (C.Accs.TryGetValue(kv.Key, out var a))
                        {
                            saved.Add((a, a.Paid, a.Faid1));
                            a.Paid = kv.Value.Paid; a.Faid1 = kv.Value.Faid1;
                        }
                    // One runs while the substitutes are in place, so InScope and MapOf climb the
                    // overridden parent chain. For example, with ov {15: (Paid 7, …)} account 15
                    // is judged as a child of account 7.
                    foreach (var aid in aids)
                        if (!res.ContainsKey(aid)) res[aid] = One(aid);
                }
                finally
                {
                    // This runs even when One throws, so the shared Acc objects never keep the
                    // substitute values after Read returns. While Read is running, however, any
                    // other reader of those objects does see the substitutes.
                    foreach (var t in saved) { t.A.Paid = t.Paid; t.A.Faid1 = t.Faid1; }
                }
                return res;
            }

            private ProbeCls One(int aid)
            {
                var r = new ProbeCls();
                // Unknown ids, accounts with Atype 32 and out-of-scope accounts all get a default
                // ProbeCls: Code null, Sec 0, Exp null and Contra false.
                if (!C.Accs.TryGetValue(aid, out var a) || a.Atype == 32 || !InScope(a)) return r;
                var got = ClassifyOne(C, a);
                // The expense-kind switch below uses got.Was when it is set and got.Code
                // otherwise.
                var was = got.Was ?? got.Code;
                // With C.UseMap set, Code and Sec come only from the nearest non-contra map entry,
                // and Contra stays false. If MapOf finds no entry, both stay at their defaults
                // even though ClassifyOne produced a code. Without C.UseMap, Code and Contra come
                // from ClassifyOne and Sec comes from SecOfCode.
                if (C.UseMap)
                {
                    var me = MapOf(a, null);
                    if (me != null)
                    {
                        r.Code = me.Value.Code;
                        // Sec is taken only from a statement-2 entry within sections 1 to 5; anything
                        // else gives 0.
                        r.Sec = me.Value.Stmt == 2 && me.Value.Sec >= 1 && me.Value.Sec <= 5
                              ? me.Value.Sec : 0;
                    }
                }
                else { r.Code = got.Code; r.Sec = SecOfCode(got.Code); r.Contra = got.Contra; }
                // A matching PL_OPEX map entry forces Exp to OPEX before was is consulted. Such an
                // entry is non-contra, on the account or inherited via WithKids, and matched
                // ignoring case. Otherwise the switch compares was exactly: "PL_FIN" gives FIN,
                // but "pl_fin" or any unlisted code leaves Exp null.
                if (HasMap && MapOf(a, "PL_OPEX") != null) r.Exp = "OPEX";
                else switch (was)
                {
                    case "PL_OPEX": r.Exp = "OPEX"; break;
                    case "PL_UNCL": r.Exp = "UNCL"; break;
                    case "PL_FIN":  r.Exp = "FIN";  break;
                    case "PL_TAX":  r.Exp = "TAX";  break;
                }
                return r;
            }

            /// <summary>الحساب داخل النطاق: يصعد نحو الجذر، ويُرفض إن مرّ بحساب من النوع 32 أو بأب رصيده
            /// Bcnt سالب، ويُقبل إن بلغ جذراً من الجذور المعتمدة.</summary>
            private bool InScope(Acc a)
            {
                // g caps the climb at 200 levels, so a cycle in the Paid links ends in false
                // instead of looping forever. first exempts the starting account itself from the
                // Bcnt check.
                var x = a; int g = 0; bool first = true;
                while (x != null && g++ < 200)
                {
                    if (x.Atype == 32) return false;
                    if (!first && x.Bcnt < 0) return false;
                    // A Tops account ends the climb only when its Paid is 0, and one that still
                    // has a parent keeps climbing. Example: for the chain 15 → 7 → 1, with 1 in
                    // Tops and Paid 0, account 15 is in scope if none of the three has Atype 32
                    // and neither 7 nor 1 has a negative Bcnt.
                    if (Tops.Contains(x.Aid) && x.Paid == 0) return true;
                    // A Paid of 0 or below, a self-parent, or a parent id missing from C.Accs ends
                    // the walk with false, because no accepted root was reached.
                    if (x.Paid > 0 && x.Paid != x.Aid && C.Accs.TryGetValue(x.Paid, out var p))
                    { x = p; first = false; }
                    else return false;
                }
                return false;
            }

            /// <summary>بند [AccMap] لهذا الحساب نفسه أولاً، ثم البنود الموروثة من آبائه صعوداً نحو الجذر.</summary>
            private (string Code, int Stmt, int Sec)? MapOf(Acc a, string only)
            {
                // This is the same upward walk as InScope, with the same 200 cap. The first
                // qualifying entry at the nearest level wins, so an account's own entry beats an
                // inherited one and a parent's entry beats a grandparent's.
                var x = a; int g = 0; bool first = true;
                while (x != null && g++ < 200)
                {
                    if (Map.TryGetValue(x.Aid, out var lst))
                        foreach (var t in lst)
                            if (first || t.WithKids)
                            {
                                // With only set, a non-contra entry is returned only if its code
                                // equals only, ignoring case. With only null, the first non-contra
                                // entry is returned whatever its code. Within one list, entry
                                // order decides.
                                if (only != null)
                                {
                                    if (t.Contra) continue;
                                    if (!string.Equals(t.Code, only, StringComparison.OrdinalIgnoreCase)) continue;
                                }
                                else if (t.Contra) continue;
                                return (t.Code, t.Stmt, t.Section);
                            }
                    // The walk stops at a root, a self-parent or a parent missing from C.Accs, and
                    // returns null if nothing matched on the way.
                    if (x.Paid > 0 && x.Paid != x.Aid && C.Accs.TryGetValue(x.Paid, out var p))
                    { x = p; first = false; }
                    else break;
                }
                return null;
            }

            /// <summary>قسم المركز المالي المشتق من رمز البند.</summary>
            private static int SecOfCode(string code)
            {
                // Order matters here. SFP_GIT and SFP_IB go to section 1 before any set is
                // checked, and a code found in more than one set takes the lowest section; unknown
                // codes give 0. Sections 1 to 5 line up with FinStmt.SectionName for statement 2,
                // so a code in SecCL gives 3, "Current liabilities".
                if (code == null) return 0;
                if (code == "SFP_GIT" || code == "SFP_IB" || SecCA.Contains(code)) return 1;
                if (SecNCA.Contains(code)) return 2;
                if (SecCL.Contains(code))  return 3;
                if (SecNCL.Contains(code)) return 4;
                if (SecEQ.Contains(code))  return 5;
                return 0;
            }
        }

        private sealed class AnaVals
        {
            /// <summary>
            /// Keys are compared ignoring case, so "pl_opex" and "PL_OPEX" share one total.
            /// </summary>
            public Dictionary<string, double> V = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// The six slots cover the indexes 0 to 5 that SecOfCode can return.
            /// </summary>
            public double[] Sec = new double[6];

            public double Get(string c)
            {
                // An absent code reads as 0 rather than throwing.
                return V.TryGetValue(c, out var v) ? v : 0d;
            }

            public void Add(string c, double x)
            {
                // When c is absent, TryGetValue leaves v at 0, so the first Add creates the entry.
                // For example, Add("X", 5) followed by Add("x", 3) leaves 8 under one key.
                V.TryGetValue(c, out var v);
                V[c] = v + x;
            }
        }

        private sealed class Pl
        {
            public double Sales, SRet, NS, Cogs, Gross, Opex, Uncl, Dep, Ebit, OthInc, Fin, Pbt, Tax, Np, Oci, Ebitda, Pur;
        }

        private sealed class Bs
        {
            public double Cash, AR, Inv, OCA, CA, PPE, Intg, NCAO, NCA, TA;
            public double AP, Accr, TaxP, LoanC, OCL, CL, LoanL, Prov, NCLO, NCL, TL;
            public double Cap, Res, RE, Part, EqO, Profit, Eq, Diff;
        }

        private sealed class AnaCtx
        {
            public bool Ar, UseMap, Periodic;
            public int Branch, InvPrice;
            public bool InvAcc, InvMoves, InvPrzTax;
            public DateTime From, To, PrevFrom, PrevTo, Open, Epoch;
            public DateTime? DataStart;
            public bool LowActivity;
            /// <summary>
            /// Accs, Kids, SecOf, CtrHomes and InvByMonth have no initializer and stay null until
            /// assigned. The memo and set fields below start empty instead.
            /// </summary>
            public Dictionary<int, Acc> Accs;
            public Dictionary<int, List<int>> Kids;
            public Dictionary<int, int> SecOf;
            public List<(string nn, string code, int lvl)> CtrHomes;
            public bool CogsFromInv;
            public Dictionary<string, (double, double)> InvByMonth;
            public Dictionary<DateTime, double> StockMemo = new Dictionary<DateTime, double>();
            public Dictionary<int, AutoCls> Cls = new Dictionary<int, AutoCls>();
            /// <summary>
            /// This dictionary uses ordinal comparison, so keys that differ only in case stay
            /// separate, unlike the keys of AnaVals.V.
            /// </summary>
            public Dictionary<string, string> CtrMemo = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<int, int> CashFlow = new Dictionary<int, int>();
            public Dictionary<int, int> CustType = new Dictionary<int, int>();
            public HashSet<int> CashAids = new HashSet<int>();
            public HashSet<int> OpexAids = new HashSet<int>();

            /// <summary>
            /// This returns the Arabic text a when Ar is true and the English text e otherwise, the
            /// same choice FinStmt makes with its ar argument.
            /// </summary>
            public string L(string a, string e)
            {
                return Ar ? a : e;
            }
        }

        private sealed class ExpRow
        {
            public int Tid, Aid, Ttype, Mtype, Counter, Branch, Cc, Gid;
            public double Amt;
            public DateTime Date;
            public string Doc;
            public string Note;
        }

        private sealed class ExpAccStat
        {
            public int Aid;
            public string Cat;
            public double Cur, Prev, Yoy, Before12;
            public int Entries;
            public double MaxEntry, SumEntry;
            public DateTime Last;
            /// <summary>
            /// The array is fixed at 24 slots when the object is constructed.
            /// </summary>
            public double[] M = new double[24];
            public List<double> Amts = new List<double>();
        }

        private struct AutoCls
        {
            public string Code;
            public bool Dep;
            public bool Weak;
            public bool Contra;
            public string Was;
        }

        /// <summary>
        /// As filled by One, Exp is OPEX, UNCL, FIN, TAX or null, and Sec falls in the range 0 to
        /// 5.
        /// </summary>
        internal struct ProbeCls
        {
            public string Code;
            public int Sec;
            public string Exp;
            public bool Contra;
        }
    }
}
