/*
 * Declares the data holders the partial AiSkillData class passes between its checks: skill and
 * parameter definitions, the raw finding (Raw), the per-run context (Ctx), and helper records for
 * vouchers, party aging, the account tree and tree-repair plans. Most are plain field bags whose
 * collections are created by initializers, so those lists and dictionaries are not null on a fresh
 * instance. StAcm is the one type with a method: it merges repeated hits under a key. TNode and
 * FxNode each carry a Parent link and a Kids list, and TreeSrc holds several lookups keyed by int
 * id.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json;

namespace Visual.Analytics
{
    public static partial class AiSkillData
    {
        /// <summary>One tunable parameter of a skill.</summary>
        public sealed class ParamDef
        {
            public string Key;
            public string Ar;
            public string En;
            public string Unit;
            public double Def;
            public double Min;
            public double Max;
            /// <summary>
            /// The arguments run key, ar, en, def, min, max, unit, while Unit is declared fourth,
            /// so callers must pass the unit last, after the range; the constructor does not check
            /// that Def lies between Min and Max.
            /// </summary>
            public ParamDef(string key, string ar, string en, double def, double min, double max, string unit)
            {
                Key = key; Ar = ar; En = en; Def = def; Min = min; Max = max; Unit = unit;
            }
        }

        /// <summary>One check skill of the library.</summary>
        public sealed class SkillDef
        {
            public string Key;
            public string Area;
            public string NameAr;
            public string NameEn;
            public string DescAr;
            public string DescEn;
            public string ImpAr;
            public string ImpEn;
            public string Perm;
            public double Weight;
            /// <summary>
            /// Starts as "min" on every new SkillDef unless a caller assigns another value.
            /// </summary>
            public string ImpParam = "min";
            /// <summary>
            /// Created empty, so callers can add parameters without a null check.
            /// </summary>
            public List<ParamDef> Params = new List<ParamDef>();
        }

        /// <summary>
        /// Fix stays null unless assigned, while Facts starts as an empty list.
        /// </summary>
        internal sealed class Raw
        {
            public string Sev;
            public string Subject;
            public string Code;
            public string Text;
            public string Key;
            public string Entity;
            public string Group;
            public double Impact;
            public bool Measured;
            public AiSkFix Fix;
            public List<AiSkFact> Facts = new List<AiSkFact>();
        }

        internal sealed class Ctx
        {
            public bool Ar;
            public DateTime From, To, To1;
            public int Branch;
            public bool Profit;
            /// <summary>
            /// Returns its first argument when Ar is true and its second otherwise, so L("x", "y")
            /// with Ar false yields "y".
            /// </summary>
            public string L(string a, string e) { return Ar ? a : e; }
        }

        // ------------------------------------------------ helper DTOs

        private sealed class Acc
        {
            public string No;
            public string Name;
        }

        private sealed class Vch
        {
            public int Gid;
            public int Aid;
            public int Fam;
            public int Mt;
            public int Day;
            public double V;
            public string MNo;
            public DateTime? D;
        }

        private sealed class AgParty
        {
            public int Aid;
            public int Kind;
            public int Term;
            public string No;
            public string Name;
            public string Phone;
            public double Bal;
            public DateTime? LastPay;
            /// <summary>
            /// Readonly only fixes the list reference; items are still added to this one list,
            /// which starts empty.
            /// </summary>
            public readonly List<KeyValuePair<DateTime, double>> Open = new List<KeyValuePair<DateTime, double>>();
        }

        private sealed class AgOut
        {
            public long Ms;
            /// <summary>
            /// Both maps are readonly references created empty and keyed by int.
            /// </summary>
            public readonly Dictionary<int, AgParty> Cust = new Dictionary<int, AgParty>();
            public readonly Dictionary<int, AgParty> Sup = new Dictionary<int, AgParty>();
        }

        private sealed class AgCard
        {
            public string CNo;
            public string CName;
            public string SNo;
            public string SName;
            public string SPhone;
            /// <summary>
            /// Both terms start at -1 rather than 0, so a card whose term was never assigned can be
            /// told apart from one assigned zero.
            /// </summary>
            public int CustTerm = -1;
            public int SupTerm = -1;
        }

        private sealed class NDef
        {
            public string Ar, En, Sev, Gate, Grp;
            public string CauseAr, CauseEn, StdAr, StdEn;
            public bool Dr;
        }

        internal sealed class TNode
        {
            public int Aid, Paid, Alvl, Atype, Faid1, Cf;
            /// <summary>
            /// These strings start empty, not null, so string operations on a fresh node need no
            /// null guard.
            /// </summary>
            public string No = "", Ar = "", En = "", N = "";
            public TNode Parent;
            public List<TNode> Kids = new List<TNode>();
            /// <summary>
            /// Leaf holds only for Atype 1, 16 or 64, Main only for 2, and Checkable for either;
            /// Atype 16 gives Checkable true and Type 1, while Atype 4 makes all three false and
            /// Type 0.
            /// </summary>
            public bool Leaf { get { return this.Atype == 1 || this.Atype == 16 || this.Atype == 64; } }
            public bool Main { get { return this.Atype == 2; } }
            public bool Checkable { get { return this.Leaf || this.Main; } }
            /// <summary>The nature declared on the card: 1 debit, 2 credit, 4 stopped; null when none (either side).</summary>
            public int? Style;
            /// <summary>
            /// A null Style compares unequal to 4, so a card with no declared nature is not
            /// Stopped.
            /// </summary>
            public bool Stopped { get { return this.Style == 4; } }
            /// <summary>1 an account of the tree, sub or main; 0 any other row (a group of the closing tree, a missing account).</summary>
            public int Type { get { return this.Checkable ? 1 : 0; } }
            /// <summary>The name in the report's language.</summary>
            public string Name = "";
            /// <summary>
            /// All these flags start false on a new node.
            /// </summary>
            public bool Orphan, FParent, Visited, Aggr, StockLine, ClearLine, CapLine;
            public double Bal, Dr, Cr;
            public int Mov;
            public DateTime? Last;
            public double SBal;
            public int SMov, SCount;
            public DateTime? SLast;
            public char Own, Pos, Fam;
            public int Stmt;
            public string Cls, Why, PlaceSev;
            public TNode PlaceCover;
            public bool SubPlace;
            public int FinalWrong;
            public List<TNode> FLeaves;
            public string NCat;
            public TNode NFrom, PUnit;
            public bool PGroup;
        }

        internal sealed class TFinal
        {
            public string No, Ar, En;
            public int Type;
        }

        private sealed class TCls
        {
            public string Ar, En, Allowed;
            public string[] Hint;
            public TCls(string ar, string en, string allowed, params string[] hint)
            {
                this.Ar = ar; this.En = en; this.Allowed = allowed; this.Hint = hint;
            }
        }

        internal sealed class TreeOut
        {
            public int Accounts;
            public List<Raw> Raws = new List<Raw>();
            /// <summary>
            /// Unlike the other collections here, Nodes and Finals have no initializer and stay
            /// null until assigned.
            /// </summary>
            public Dictionary<int, TNode> Nodes;
            public Dictionary<int, TFinal> Finals;
            /// <summary>
            /// The ordinal comparer makes these keys match case-sensitively and character by
            /// character, with no culture rules.
            /// </summary>
            public Dictionary<string, string> Cat = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, List<int>> Leaves = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            public Dictionary<string, int> Units = new Dictionary<string, int>(StringComparer.Ordinal);
            public Dictionary<int, double> Moving = new Dictionary<int, double>();
        }

        internal sealed class TreeSrc
        {
            /// <summary>
            /// Every collection here is created up front, so a fresh TreeSrc is empty rather than
            /// null throughout.
            /// </summary>
            public Dictionary<int, TNode> Nodes = new Dictionary<int, TNode>();
            public Dictionary<int, TFinal> Finals = new Dictionary<int, TFinal>();
            public bool HasCf;
            public Dictionary<int, int> Card = new Dictionary<int, int>();
            public HashSet<int> Recv = new HashSet<int>();
            public Dictionary<int, List<string>> BoxBooks = new Dictionary<int, List<string>>();
            public Dictionary<int, List<string>> TaxBooks = new Dictionary<int, List<string>>();
            public List<TNode> Ghosts = new List<TNode>();
            public List<TCard> Cards = new List<TCard>();
            public List<TRole> Roles = new List<TRole>();
        }

        internal sealed class TCard
        {
            public int Mid, Type, Aid;
            public string No = "";
            public string Name = "";
        }

        internal sealed class TRole
        {
            public int Tp, Zprid, Aid, Docs, Hits;
            /// <summary>The book's option: its document kind (ZPRID) within the type.</summary>
            public int Opt { get { return this.Zprid; } }
            public bool Same;
            public string Book = "";
            public string Role = "";
        }

        private sealed class StAcm
        {
            public HashSet<int> Leaves = new HashSet<int>();
            /// <summary>
            /// Keys compare ordinally; each value holds a label, a running amount and a from/to
            /// pair.
            /// </summary>
            public Dictionary<string, (string Nm, double Amt, string From, string To)> Top = new Dictionary<string, ValueTuple<string, double, string, string>>(StringComparer.Ordinal);
            public double D, D2, D3;

            /// <summary>
            /// Leaves is a set, so the same leaf hit twice is stored once; D, D2 and D3 are left
            /// untouched by this method.
            /// </summary>
            public void Hit(int leaf, string key, string label, double amt, string from, string to)
            {
                this.Leaves.Add(leaf);
                ValueTuple<string, double, string, string> cur;
                // Hit(5, "k", "A", 10, null, "x") then Hit(6, "k", "B", 3, "y", "z") leaves
                // Top["k"] as ("A", 13, "y", "x") and Leaves as {5, 6}.
                if (this.Top.TryGetValue(key, out cur))
                {
                    // On a repeat key the first label is kept, amounts are summed, and From or To
                    // is filled from this hit only while the stored value is still null.
                    this.Top[key] = new ValueTuple<string, double, string, string>(cur.Item1, cur.Item2 + amt, cur.Item3 ?? from, cur.Item4 ?? to);
                }
                else
                {
                    // The first hit for a key stores its values as given, nulls included.
                    this.Top[key] = new ValueTuple<string, double, string, string>(label, amt, from, to);
                }
            }
        }

        private sealed class FxNode
        {
            public int Aid;
            public int Paid;
            public int Lvl;
            public int Type;
            public int Faid;
            public string No;
            public string RawNo;
            public string Ar;
            public string En;
            public string N;
            public FxNode Parent;
            /// <summary>
            /// Kids starts empty, so a node with no children has an empty list rather than null.
            /// </summary>
            public List<FxNode> Kids = new List<FxNode>();
        }

        private sealed class FxFinal
        {
            public int Id;
            public int Type;
            public string No;
            public string Ar;
            public string En;
        }

        private sealed class FxRow
        {
            public int Aid;
            public int OPaid;
            public int OLvl;
            public int OFaid;
            public int NPaid;
            public int NLvl;
            public int NFaid;
            public string ONo;
            public string NNo;
        }

        private sealed class FxPlan
        {
            public int OldParent;
            public int NewParent;
            public List<FxRow> Rows = new List<FxRow>();
            /// <summary>
            /// The preview starts with Ok true, and it remains true unless other code sets it to
            /// false.
            /// </summary>
            public AiSkFixPreview P = new AiSkFixPreview { Ok = true };
        }
    }
}
