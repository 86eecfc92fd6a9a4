/*
 * Builds one TreeSrc snapshot of the account tree and related data by running a fixed sequence of
 * queries over a single open connection. It reads the account rows into Nodes, then the
 * final-account headings, then per-account debit and credit totals, card types, the receivable
 * accounts set, and the box and tax books from tblPropInvoice. When links is set, it also collects
 * card details and per-book role rows. For those roles it then counts documents and account hits
 * in two extra aggregate queries. Each step fills collections owned by the returned object, and
 * later steps look up the Nodes filled earlier, so the order of the queries matters.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    // AI loader:	AiSkillData.Load (מקבילת VB: LoadTreeData)
    public static partial class AiSkillData
    {
        // -------------------------------------------- SQL בניין ---
        private static async Task<TreeSrc> Load(string connStr, Ctx c, bool links)
        {
            // The locals below are aliases for the collections inside o, so every query fills the
            // returned object directly.
            var o = new TreeSrc();
            var nodes = o.Nodes;
            var finals = o.Finals;
            var card = o.Card;
            var recv = o.Recv;
            var boxBooks = o.BoxBooks;
            var taxBooks = o.TaxBooks;
            var ghosts = o.Ghosts;
            bool hasCf = false;

            // One connection serves every query in turn. Each reader is disposed by its using
            // block before the next command runs, because a SqlConnection allows only one open
            // reader unless multiple active result sets are enabled.
            using (var cn = new SqlConnection(connStr))
            {
                await cn.OpenAsync().ConfigureAwait(false);

                // COL_LENGTH returns NULL when tblAccounts has no CashFlow column. In that case
                // the main query selects a constant 0 as CF instead of naming a column that does
                // not exist.
                using (var cmFmt = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('tblAccounts','CashFlow') IS NULL THEN 0 ELSE 1 END", cn))
                    hasCf = Convert.ToInt32(await cmFmt.ExecuteScalarAsync().ConfigureAwait(false)) == 1;

                // NULLIF(ISNULL(AStyle,3),3) turns both a NULL style and a style of 3 into NULL,
                // which the reader maps to a null Style. Any other value passes through unchanged.
                string sql = "SELECT AID, ISNULL(PAID,0) PAID, ISNULL(ANo,'') ANo, ISNULL(ANa,'') ANa, ISNULL(ENa,'') ENa, "
                    + "ISNULL(Alvl,0) Alvl, ISNULL(AType,0) AType, ISNULL(FAID1,0) FAID1, NULLIF(ISNULL(AStyle,3),3) AStyle, "
                    + (hasCf ? "ISNULL(CashFlow,0)" : "0") + " CF "
                    + "FROM tblAccounts";
                using (var cm = new SqlCommand(sql, cn)
                {
                    CommandTimeout = 300
                })
                using (SqlDataReader r = await cm.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        var n = new TNode
                        {
                            Aid = I(r, "AID"),
                            Paid = I(r, "PAID"),
                            No = S(r, "ANo"),
                            Ar = S(r, "ANa"),
                            En = S(r, "ENa"),
                            Alvl = I(r, "Alvl"),
                            Atype = I(r, "AType"),
                            Faid1 = I(r, "FAID1"),
                            Cf = I(r, "CF"),
                            Style = r.IsDBNull(r.GetOrdinal("AStyle")) ? (int?)null : I(r, "AStyle")
                        };
                        // When c.Ar is set, Ar is preferred and En is the fallback when Ar is
                        // empty; otherwise the order is reversed. The same rule is used for cards
                        // and books below.
                        n.Name = c.Ar ? (n.Ar != "" ? n.Ar : n.En) : (n.En != "" ? n.En : n.Ar);
                        // N joins the normalized forms of both names so that one string can be
                        // matched against either language.
                        n.N = FinAnalysisData.NormAr(n.Ar) + FinAnalysisData.NormAr(n.En);
                        // Keyed by AID, so a repeated AID keeps the last row read.
                        nodes[n.Aid] = n;
                    }
                }

                using (var cmF = new SqlCommand(
                    "SELECT FAID, ISNULL(FANo,'') FANo, ISNULL(ANa,'') ANa, ISNULL(ENa,'') ENa, ISNULL(FAType,0) FAType FROM tblFinalAcc", cn)
                {
                    CommandTimeout = 120
                })
                using (SqlDataReader r = await cmF.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                        finals[I(r, "FAID")] = new TFinal
                        {
                            No = S(r, "FANo"),
                            Ar = S(r, "ANa"),
                            En = S(r, "ENa"),
                            Type = I(r, "FAType")
                        };
                }

                // This aggregates per AID, over rows before @t1 and filtered by branch. Ttype 1
                // amounts sum into D, Ttype 2 amounts into C, N counts the rows and LastD is the
                // latest date.
                string a2 =
                    "SELECT AID, SUM(CASE WHEN Ttype = 1 THEN Ltotal ELSE 0 END) D, SUM(CASE WHEN Ttype = 2 THEN Ltotal ELSE 0 END) C, "
                    + "COUNT(*) N, MAX(TDate) LastD "
                    + "FROM tblTeacher WHERE IsOld = 0 AND Ttype IN (1,2) AND TDate < @t1"
                    + BranchSql(c, "") + " GROUP BY AID";
                // Queries that reference @t1 are built through Cmd with the context c. Queries
                // without parameters use a plain SqlCommand.
                using (var cmA = Cmd(cn, a2, c))
                using (SqlDataReader r = await cmA.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        int a = I(r, "AID");
                        TNode n;
                        // חשבון שאינו בעץ: צומת רפאים (Atype = -1) שנשמר ב-Ghosts
                        if (!nodes.TryGetValue(a, out n))
                        {
                            // Ghost nodes are kept only in Ghosts and never added to nodes, so the
                            // later nodes.ContainsKey checks leave them out.
                            n = new TNode { Aid = a, Atype = -1 };
                            ghosts.Add(n);
                        }
                        n.Dr = D(r, "D");
                        n.Cr = D(r, "C");
                        // The balance is debit minus credit. For example, D 500 and C 200 give a
                        // Bal of 300, while D 100 and C 250 give -150.
                        n.Bal = n.Dr - n.Cr;
                        n.Mov = I(r, "N");
                        n.Last = Dt(r, "LastD");
                    }
                }

                // The card number, names and MID are selected only when links is set, because only
                // the TCard list below reads them.
                string sm = "SELECT AID, ISNULL(MType,0) MType"
                    + (links ? ", MID, ISNULL(CAST(MNo AS nvarchar(100)),'') MNo, ISNULL(ANa,'') ANa, ISNULL(ENa,'') ENa" : "")
                    + " FROM tblCustSupp WHERE ISNULL(AID,0) > 0";
                using (var cmM = new SqlCommand(sm, cn) { CommandTimeout = 120 })
                using (SqlDataReader r = await cmM.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        int a = I(r, "AID");
                        int mt = I(r, "MType");
                        // 1=לקוח 2=ספק; כרטיס ראשון מנצח
                        if ((mt == 1 || mt == 2) && !card.ContainsKey(a))
                            card[a] = mt;
                        // Types 16 and 64 never enter card, but with links they are still listed
                        // in Cards alongside types 1 and 2.
                        if (links && (mt == 1 || mt == 2 || mt == 16 || mt == 64))
                        {
                            string ar = S(r, "ANa"), en = S(r, "ENa");
                            o.Cards.Add(new TCard
                            {
                                Mid = I(r, "MID"),
                                Type = mt,
                                Aid = a,
                                No = S(r, "MNo"),
                                Name = c.Ar ? (ar != "" ? ar : en) : (en != "" ? en : ar)
                            });
                        }
                    }
                }

                // Collects each distinct AID that has a Ttype 1 row with Mtype 7 or 9 before @t1.
                using (var cmP = Cmd(cn,
                    "SELECT DISTINCT AID FROM tblTeacher WHERE IsOld = 0 AND Mtype IN (7,9) AND Ttype = 1 AND TDate < @t1" + BranchSql(c, ""), c))
                using (SqlDataReader r = await cmP.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                        recv.Add(I(r, "AID"));
                }

                // SELECT * פעם אחת; העמודות נמצאות לפי שמן.
                try
                {
                    // Columns are resolved by name, so any missing column just yields index -1 and
                    // is skipped. If the query throws a SqlException, the empty catch below drops
                    // the books and roles and loading carries on.
                    using (var cmI = new SqlCommand("SELECT * FROM tblPropInvoice", cn) { CommandTimeout = 120 })
                    using (SqlDataReader r = await cmI.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        var cols = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        for (int i0 = 0; i0 < r.FieldCount; i0++) cols[r.GetName(i0)] = i0;
                        Func<string, int> idx = n => { int i; return cols.TryGetValue(n, out i) ? i : -1; };
                        int[] colBox = { idx("AIDbox"), idx("AIDBank"), idx("AIDVisa") };
                        // Only the box-type columns that actually exist are read for each row;
                        // likewise for the tax columns.
                        var colsBox = colBox.Where(i => i >= 0).ToArray();
                        int[] colTax = { idx("AIDtax"), idx("AIDTaxLn") };
                        var colsTax = colTax.Where(i => i >= 0).ToArray();
                        int cName = idx("ANa"), cEn = idx("ENa"), cTp = idx("TP"), cZp = idx("ZPRID"), cOpt = idx("Opt3");
                        var roleCols = new[] { "AIDsale", "AIDpurchase", "AIDdis", "AIDbox", "AIDBank", "AIDVisa", "AIDtax", "AIDTaxLn", "AIDexp" };
                        var matCols = new[] { "MatAcc1", "MatAcc2", "MatAcc3", "MatAcc4", "MatAcc5", "MatAcc6" };
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            string an = cName >= 0 && !r.IsDBNull(cName) ? Convert.ToString(r.GetValue(cName)).Trim() : "";
                            string en = cEn >= 0 && !r.IsDBNull(cEn) ? Convert.ToString(r.GetValue(cEn)).Trim() : "";
                            string nm = c.Ar ? (an != "" ? an : en) : (en != "" ? en : an);
                            // A NULL account cell is passed to AddRole as 0.
                            foreach (int ci in colsBox)
                                AddRole(boxBooks, r.IsDBNull(ci) ? 0 : Convert.ToInt32(r.GetValue(ci)), nm);
                            foreach (int ci in colsTax)
                                AddRole(taxBooks, r.IsDBNull(ci) ? 0 : Convert.ToInt32(r.GetValue(ci)), nm);
                            // Without links, only the box and tax books are gathered from each
                            // row.
                            if (!links) continue;
                            Func<int, int> val = ix => ix >= 0 ? (r.IsDBNull(ix) ? 0 : Convert.ToInt32(r.GetValue(ix))) : 0;
                            int dtp = val(cTp), dzp = val(cZp);
                            int rSale = val(idx("AIDsale")), rBuy = val(idx("AIDpurchase")), rDis = val(idx("AIDdis"));
                            // same is true when two of the sale, purchase and discount accounts
                            // match and are positive. For example, rSale 40 and rBuy 40 give true,
                            // while all three being 0 gives false because a positive value is
                            // required.
                            bool same = (rSale > 0 && (rSale == rBuy || rSale == rDis)) || (rBuy > 0 && rBuy == rDis);
                            int o3 = val(cOpt);
                            // When bit 262144 of Opt3 is set, the six MatAcc columns are scanned
                            // in addition to the nine role columns.
                            var cols2 = (o3 & 262144) == 0 ? (IEnumerable<string>)roleCols : roleCols.Concat(matCols);
                            foreach (var cn2 in cols2)
                            {
                                // A role column that is missing or NULL yields 0 and adds no
                                // TRole.
                                int aid = val(idx(cn2));
                                if (aid > 0)
                                    o.Roles.Add(new TRole { Tp = dtp, Zprid = dzp, Aid = aid, Book = nm, Role = cn2, Same = same });
                            }
                        }
                    }
                }
                catch (SqlException) { }

                // Role document and hit counts are computed only when links is set and at least
                // one role was found.
                if (links && o.Roles.Count > 0)
                {
                    // שלב זה הבניין (כמו הכרטיסיות), לא בכל רענון טבלה - היסטוריית מוקד בכל רענון גררה האטה גדולה
                    var tps = o.Roles.Select(x => x.Tp).Where(x => x > 0).Distinct().ToList();
                    // The key packs Mtype and PropID into one long. For example, Mtype 7 and
                    // PropID 12 give 7000000012.
                    var docByPid = new Dictionary<long, int>();
                    // With no positive Tp, no query runs and every role gets Docs 0 below.
                    if (tps.Count > 0)
                    {
                        using (var cmD = Cmd(cn,
                            "SELECT Mtype, PropID, COUNT(*) N FROM tblTeacher WHERE IsOld = 0 AND TDate < @t1 AND ISNULL(PropID,0) > 0 AND Mtype IN ("
                            + string.Join(",", tps.Select(x => x.ToString(CultureInfo.InvariantCulture))) + ") GROUP BY Mtype, PropID", c))
                        using (SqlDataReader r = await cmD.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            while (await r.ReadAsync().ConfigureAwait(false))
                                docByPid[I(r, "Mtype") * 1000000000L + I(r, "PropID")] = I(r, "N");
                        }
                    }
                    foreach (var role in o.Roles)
                    {
                        int dn;
                        // The lookup rebuilds the key from the role's Tp and Zprid. A role whose
                        // pair has no document rows gets 0.
                        role.Docs = docByPid.TryGetValue(role.Tp * 1000000000L + role.Zprid, out dn) ? dn : 0;
                    }
                    // ספירת שימוש לכל תפקיד - רק תפקידים שחשבונם קיים בעץ
                    var rolesA = o.Roles.Where(x => nodes.ContainsKey(x.Aid)).ToList();
                    // Only roles whose account is a real tree node are counted, so ghost accounts
                    // and unknown AIDs are excluded from the hit query.
                    if (rolesA.Count > 0)
                    {
                        // The key is "Mtype:PropID:AID" as text; for example, Mtype 7, PropID 12
                        // and AID 405 give "7:12:405".
                        var hitByRole = new Dictionary<string, int>(StringComparer.Ordinal);
                        // The IN lists are built from distinct integer AIDs and Tp values, and the
                        // counts are grouped per triple. A returned triple that matches no role is
                        // simply never looked up.
                        using (var cmX = Cmd(cn,
                            "SELECT Mtype, PropID, AID, COUNT(*) N FROM tblTeacher WHERE IsOld = 0 AND TDate < @t1 AND AID IN ("
                            + string.Join(",", rolesA.Select(x => x.Aid).Distinct().Select(x => x.ToString(CultureInfo.InvariantCulture)))
                            + ") AND Mtype IN ("
                            + string.Join(",", rolesA.Select(x => x.Tp).Distinct().Select(x => x.ToString(CultureInfo.InvariantCulture))) + ") GROUP BY Mtype, PropID, AID", c))
                        using (SqlDataReader r = await cmX.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            while (await r.ReadAsync().ConfigureAwait(false))
                                hitByRole[I(r, "Mtype").ToString() + ":" + I(r, "PropID").ToString() + ":" + I(r, "AID").ToString()] = I(r, "N");
                        }
                        foreach (var rl in rolesA)
                        {
                            int hn;
                            // A role with no matching triple gets 0. Roles outside rolesA are not
                            // touched here.
                            rl.Hits = hitByRole.TryGetValue(rl.Tp.ToString() + ":" + rl.Zprid.ToString() + ":" + rl.Aid.ToString(), out hn) ? hn : 0;
                        }
                    }
                }
            }
            // HasCf records whether CF came from a real column or from the constant 0.
            o.HasCf = hasCf;
            return o;
        }
    }
}
