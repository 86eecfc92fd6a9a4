/*
 * Runs a sales analysis for a date window over one open SQL Server connection. AnalyseAsync first
 * builds a context holding the current window, an equal-length previous window and the filters. It
 * then runs the loaders in a fixed order. LoadDimsAsync fills lookup dictionaries and the column
 * lists. LoadItemsAsync creates the #mids temp table that LoadInvoicesAsync later joins, and
 * aggregates per-material totals. LoadInvoicesAsync collects per-invoice rows into the shared
 * Model. The remaining result sections are then derived from that Model.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    public static partial class SalesAnalysisData
    {
        /// <summary>
        /// Optional progress hook; when set it receives short labels such as "dims", "items 120" or
        /// "invoices 340". When null, tracing is skipped.
        /// </summary>
        public static Action<string> Trace;

        /// <summary>
        /// HowBill value given to invoices stored with IType 43, so they can be told apart after
        /// LoadInvoicesAsync relabels them as type 22.
        /// </summary>
        public const int NoteHowBill = 43;

        public const int DNoteListTop = 1500;

        private const int DrillInvTop = 500;

        private const int DrillLineTop = 1000;

        private const int DrillGroupTop = 300;

        public const int ReconItemsTop = 300;

        private const double RecEps = 0.005;

        public const int MatAccTop = 2000;

        private const int MatAccBit = 4;

        private const int ExplainRowsTop = 15;

        private const int AnomalyTop = 200;

        /// <summary>
        /// Entry point. A null request is replaced by an empty one, so the window falls back to the
        /// defaults in MakeCtx. Everything runs on the single connection opened here, which matters
        /// because the #mids temp table exists only for that session.
        /// </summary>
        public static async Task<LormetroAnaResult> AnalyseAsync(LormetroAnaRequest req, bool ar, bool showProfit, string connStr)
        {
            Ctx c = MakeCtx(req ?? new LormetroAnaRequest(), ar, showProfit);
            using (SqlConnection conn = new SqlConnection(Need(connStr)))
            {
                // Each await uses ConfigureAwait(false), so continuations do not return to the
                // caller's synchronization context.
                await conn.OpenAsync().ConfigureAwait(continueOnCapturedContext: false);
                Model m = new Model
                {
                    C = c
                };
                // Dimensions must load first: they fill the column lists, category tree, material
                // set, DataStart and PrevPartial on the context, which the later steps read.
                await LoadDimsAsync(conn, m).ConfigureAwait(continueOnCapturedContext: false);
                await SaleNotesAsync(conn, c).ConfigureAwait(continueOnCapturedContext: false);
                // LoadItemsAsync must precede LoadInvoicesAsync, because it creates and fills
                // #mids and the invoice query joins that table without creating it.
                await LoadItemsAsync(conn, m).ConfigureAwait(continueOnCapturedContext: false);
                await LoadInvoicesAsync(conn, m).ConfigureAwait(continueOnCapturedContext: false);
                LormetroAnaResult res = new LormetroAnaResult();
                LormetroAnaSummary summary;
                // The summary is computed from the loaded Model before the month, band and pair
                // sections are queried.
                res.Summary = (summary = Summarize(m, res));
                res.Months = await MonthsAsync(conn, m).ConfigureAwait(continueOnCapturedContext: false);
                res.DiscountBands = await BandsAsync(conn, m).ConfigureAwait(continueOnCapturedContext: false);
                res.Pairs = await PairsAsync(conn, m).ConfigureAwait(continueOnCapturedContext: false);
                BuildChecks(m, res);
                BuildFindings(m, res);
                // HideProfit runs last, after every section including checks and findings has been
                // built.
                if (!c.ShowProfit)
                {
                    HideProfit(res);
                }
                return res;
            }
        }

        /// <summary>
        /// Category options are delegated unchanged to StockAnalysisData.
        /// </summary>
        public static Task<List<AnaOption>> CategoriesAsync(bool ar, string connStr)
        {
            return StockAnalysisData.CategoriesAsync(ar, connStr);
        }

        /// <summary>
        /// Folds several HowBill codes into one payment key: 5, 11 and 18 become 5; 9 and 10 become
        /// 9; 4 and 19 become 4; any other code passes through. The groups match the codes that
        /// share a label in HowBillText.
        /// </summary>
        private static int PayKey(int howBill)
        {
            switch (howBill)
            {
                case 5:
                case 11:
                case 18:
                    return 5;
                case 9:
                case 10:
                    return 9;
                case 4:
                case 19:
                    return 4;
                default:
                    return howBill;
            }
        }

        /// <summary>
        /// Returns a display label for a HowBill code in English or, when ar is true, Arabic.
        /// </summary>
        public static string HowBillText(int howBill, bool ar)
        {
            switch (howBill)
            {
                case 1:
                    if (!ar)
                    {
                        return "Cash";
                    }
                    return "نقداً";
                case 2:
                    if (!ar)
                    {
                        return "Credit";
                    }
                    return "آجل";
                case 4:
                case 19:
                    if (!ar)
                    {
                        return "Orders";
                    }
                    return "طلبيات";
                case 9:
                case 10:
                    if (!ar)
                    {
                        return "Without voucher";
                    }
                    return "بدون قيد";
                case 5:
                case 11:
                case 18:
                    if (!ar)
                    {
                        return "POS";
                    }
                    return "نقاط بيع";
                case 3:
                    if (!ar)
                    {
                        return "Proforma";
                    }
                    return "فاتورة مبدئية";
                case 43:
                    if (!ar)
                    {
                        return "Uninvoiced delivery note";
                    }
                    return "أمر تسليم غير مفوتر";
                default:
                    // Unknown codes get a generic label with the number appended, e.g. 7 gives
                    // "Kind 7".
                    return (ar ? "طريقة " : "Kind ") + howBill;
            }
        }

        /// <summary>
        /// Builds the date window. To is inclusive and To1 (To plus one day) is the exclusive upper
        /// bound used in the SQL. The previous window ends at From (exclusive) and has the same
        /// length, Len days.
        /// </summary>
        private static Ctx MakeCtx(LormetroAnaRequest req, bool ar, bool showProfit)
        {
            DateTime today = DateTime.Today;
            DateTime dt;
            // A To date that cannot be read falls back to today.
            if (!AiDate.ReqDate(req.To, ar, false, out dt))
            {
                dt = today;
            }

            // A missing From defaults to three months before To plus one day, giving a window that
            // ends on To.
            if (!AiDate.ReqDate(req.From, ar, true, out var d))
            {
                d = dt.AddMonths(-3).AddDays(1.0);
            }

            // The order check runs on the resolved dates, so defaults are checked too.
            AiDate.CheckOrder(d, dt, ar);
            // Len counts both ends. For a window from day 1 to day 31, Len = 31, PrevFrom = From
            // minus 31 days and PrevTo1 = From, so the two windows touch without overlapping.
            int num = (dt - d).Days + 1;
            return new Ctx
            {
                Ar = ar,
                ShowProfit = showProfit,
                Branch = req.Branch,
                Cat = req.Cat,
                From = d,
                To = dt,
                To1 = dt.AddDays(1.0),
                Len = num,
                PrevTo1 = d,
                PrevFrom = d.AddDays(-num)
            };
        }

        /// <summary>
        /// Accepts only the exact yyyy-MM-dd form in the invariant culture. Null is treated as
        /// empty and fails.
        /// </summary>
        private static bool TryDate(string s, out DateTime d)
        {
            return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        /// <summary>
        /// Loads the lookups the analysis needs, each through its own command and reader that are
        /// disposed before the next query starts.
        /// </summary>
        private static async Task LoadDimsAsync(SqlConnection conn, Model m)
        {
            Ctx c = m.C;
            // Column names of the two tables are read from INFORMATION_SCHEMA. Rows for
            // tblMatMoves go to c.Mv and all others to c.Si.
            SqlCommand sqlCommand = new SqlCommand("SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME IN ('tblMatMoves','tblSaleInvoice')", conn);
            try
            {
                SqlDataReader sqlDataReader = await sqlCommand.ExecuteReaderAsync().ConfigureAwait(continueOnCapturedContext: false);
                try
                {
                    while (await sqlDataReader.ReadAsync().ConfigureAwait(continueOnCapturedContext: false))
                    {
                        (S(sqlDataReader, "TABLE_NAME").Equals("tblMatMoves", StringComparison.OrdinalIgnoreCase) ? c.Mv : c.Si).Add(S(sqlDataReader, "COLUMN_NAME"));
                    }
                }
                finally
                {
                    ((IDisposable)sqlDataReader)?.Dispose();
                }
            }
            finally
            {
                ((IDisposable)sqlCommand)?.Dispose();
            }
            // Category names and parents. A category whose parent is itself is stored with parent
            // 0, so Chain stops at it.
            sqlCommand = new SqlCommand("SELECT CATID, ISNULL(CATPID,0) AS P, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblMatCategory", conn);
            try
            {
                SqlDataReader sqlDataReader2 = await sqlCommand.ExecuteReaderAsync().ConfigureAwait(continueOnCapturedContext: false);
                try
                {
                    while (await sqlDataReader2.ReadAsync().ConfigureAwait(continueOnCapturedContext: false))
                    {
                        int num = I(sqlDataReader2, "CATID");
                        m.CatName[num] = Nm(c, S(sqlDataReader2, "ANa"), S(sqlDataReader2, "ENa"));
                        m.CatParent[num] = ((I(sqlDataReader2, "P") == num) ? 0 : I(sqlDataReader2, "P"));
                    }
                }
                finally
                {
                    ((IDisposable)sqlDataReader2)?.Dispose();
                }
            }
            finally
            {
                ((IDisposable)sqlCommand)?.Dispose();
            }
            // Starting at the requested category, GroupParent descends while the current node has
            // exactly one child, for at most 10 levels. With Cat 0 it starts from the root level.
            m.GroupParent = c.Cat;
            for (int j = 0; j < 10; j++)
            {
                int gp = m.GroupParent;
                // A self-parented row is excluded by kv.Key != gp. The loop ends as soon as there
                // are zero or several children.
                List<int> list = m.CatParent.Where((KeyValuePair<int, int> kv) => kv.Value == gp && kv.Key != gp).Select((KeyValuePair<int, int> kv) => kv.Key).ToList();
                if (list.Count != 1)
                {
                    break;
                }
                m.GroupParent = list[0];
            }
            // Materials are kept when no category is requested, or when the material's category
            // chain contains the requested category at any depth.
            sqlCommand = new SqlCommand("SELECT MID, ISNULL(MNo,'') AS MNo, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa, ISNULL(CATID,0) AS CATID FROM tblMats", conn)
            {
                CommandTimeout = 180
            };
            try
            {
                SqlDataReader sqlDataReader3 = await sqlCommand.ExecuteReaderAsync().ConfigureAwait(continueOnCapturedContext: false);
                try
                {
                    while (await sqlDataReader3.ReadAsync().ConfigureAwait(continueOnCapturedContext: false))
                    {
                        int num2 = I(sqlDataReader3, "CATID");
                        if (c.Cat <= 0 || Chain(m, num2).Contains(c.Cat))
                        {
                            int num3 = I(sqlDataReader3, "MID");
                            m.Mats[num3] = new Mat
                            {
                                Mid = num3,
                                No = S(sqlDataReader3, "MNo"),
                                ArName = S(sqlDataReader3, "ANa"),
                                EnName = S(sqlDataReader3, "ENa"),
                                CatId = num2
                            };
                        }
                    }
                }
                finally
                {
                    ((IDisposable)sqlDataReader3)?.Dispose();
                }
            }
            finally
            {
                ((IDisposable)sqlCommand)?.Dispose();
            }
            // Only with a category filter does Mids get a value. A null Mids is what tells the
            // later queries to skip the #mids join.
            if (c.Cat > 0)
            {
                c.Mids = new HashSet<int>(m.Mats.Keys);
            }
            // Delegate names keyed by NatID, from rows with Tp = 12.
            sqlCommand = new SqlCommand("SELECT NatID, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblEmpProf WHERE Tp = 12", conn);
            try
            {
                SqlDataReader sqlDataReader4 = await sqlCommand.ExecuteReaderAsync().ConfigureAwait(continueOnCapturedContext: false);
                try
                {
                    while (await sqlDataReader4.ReadAsync().ConfigureAwait(continueOnCapturedContext: false))
                    {
                        m.Deleg[I(sqlDataReader4, "NatID")] = Nm(c, S(sqlDataReader4, "ANa"), S(sqlDataReader4, "ENa"));
                    }
                }
                finally
                {
                    ((IDisposable)sqlDataReader4)?.Dispose();
                }
            }
            finally
            {
                ((IDisposable)sqlCommand)?.Dispose();
            }
            sqlCommand = new SqlCommand("SELECT BID, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblBranch", conn);
            try
            {
                SqlDataReader sqlDataReader5 = await sqlCommand.ExecuteReaderAsync().ConfigureAwait(continueOnCapturedContext: false);
                try
                {
                    while (await sqlDataReader5.ReadAsync().ConfigureAwait(continueOnCapturedContext: false))
                    {
                        m.Branch[I(sqlDataReader5, "BID")] = Nm(c, S(sqlDataReader5, "ANa"), S(sqlDataReader5, "ENa"));
                    }
                }
                finally
                {
                    ((IDisposable)sqlDataReader5)?.Dispose();
                }
            }
            finally
            {
                ((IDisposable)sqlCommand)?.Dispose();
            }
            // Customer names keyed by AID. When an AID repeats, the first row read is kept.
            sqlCommand = new SqlCommand("SELECT AID, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblCustSupp WHERE ISNULL(AID,0) > 0", conn)
            {
                CommandTimeout = 180
            };
            try
            {
                SqlDataReader sqlDataReader6 = await sqlCommand.ExecuteReaderAsync().ConfigureAwait(continueOnCapturedContext: false);
                try
                {
                    while (await sqlDataReader6.ReadAsync().ConfigureAwait(continueOnCapturedContext: false))
                    {
                        int num4 = I(sqlDataReader6, "AID");
                        if (!m.Cust.ContainsKey(num4))
                        {
                            m.Cust[num4] = Nm(c, S(sqlDataReader6, "ANa"), S(sqlDataReader6, "ENa"));
                        }
                    }
                }
                finally
                {
                    ((IDisposable)sqlDataReader6)?.Dispose();
                }
            }
            finally
            {
                ((IDisposable)sqlCommand)?.Dispose();
            }
            // Earliest undeleted invoice date of types 22 and 23, or null for an empty table.
            sqlCommand = new SqlCommand("SELECT MIN(IDate) FROM tblSaleInvoice WHERE ISNULL(IsDelete,0) = 0 AND IType IN (22,23)", conn)
            {
                CommandTimeout = 180
            };
            try
            {
                object obj = await sqlCommand.ExecuteScalarAsync().ConfigureAwait(continueOnCapturedContext: false);
                DateTime? dataStart;
                if (obj != null && !(obj is DBNull))
                {
                    dataStart = Convert.ToDateTime(obj, CultureInfo.InvariantCulture).Date;
                }
                else
                {
                    DateTime? dateTime = null;
                    dataStart = dateTime;
                }
                c.DataStart = dataStart;
                // PrevPartial is true when the previous window starts more than 7 days before the
                // first data. For example, a PrevFrom 10 days before DataStart is partial, but 5
                // days before is not. Item trends are suppressed when it is true.
                c.PrevPartial = (c.DataStart.HasValue && c.PrevFrom < c.DataStart.Value.AddDays(-7.0));
            }
            finally
            {
                ((IDisposable)sqlCommand)?.Dispose();
            }
            if (Trace != null)
            {
                Trace("dims");
            }
        }

        /// <summary>
        /// Walks from a category up through its parents and returns the ids visited, starting with
        /// id itself.
        /// </summary>
        private static List<int> Chain(Model m, int id)
        {
            List<int> list = new List<int>();
            int num = 0;
            // The walk stops at id 0, at an id with no known name, or after 30 steps, which bounds
            // it even if parents form a cycle.
            while (id > 0 && m.CatName.ContainsKey(id) && num++ < 30)
            {
                list.Add(id);
                // When the id has no parent entry, TryGetValue sets id to 0, which ends the loop.
                m.CatParent.TryGetValue(id, out id);
            }
            return list;
        }

        /// <summary>
        /// With a category filter, loads the allowed material ids into the session temp table #mids
        /// and returns a join clause against it. Without a filter it returns an empty string and
        /// touches no table.
        /// </summary>
        private static async Task<string> MidsJoinAsync(SqlConnection conn, Ctx c)
        {
            if (c.Mids == null)
            {
                return "";
            }
            // Any earlier #mids in this session is dropped first, so a repeated call starts from
            // an empty table.
            SqlCommand sqlCommand = new SqlCommand("IF OBJECT_ID('tempdb..#mids') IS NOT NULL DROP TABLE #mids; CREATE TABLE #mids (MID int PRIMARY KEY);", conn);
            try
            {
                await sqlCommand.ExecuteNonQueryAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                ((IDisposable)sqlCommand)?.Dispose();
            }
            List<int> ids = c.Mids.ToList();
            // Ids are inserted 500 per statement, which stays under SQL Server's limit of 1000
            // rows per INSERT ... VALUES list.
            for (int i = 0; i < ids.Count; i += 500)
            {
                StringBuilder sb = new StringBuilder("INSERT INTO #mids (MID) VALUES ");
                List<int> list = ids.Skip(i).Take(500).ToList();
                for (int j = 0; j < list.Count; j++)
                {
                    sb.Append((j > 0) ? ",(" : "(").Append(list[j].ToString(CultureInfo.InvariantCulture)).Append(')');
                }
                sqlCommand = new SqlCommand(sb.ToString(), conn);
                try
                {
                    await sqlCommand.ExecuteNonQueryAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
                finally
                {
                    ((IDisposable)sqlCommand)?.Dispose();
                }
            }
            // The clause expects tblMatMoves to be aliased as m in the calling query.
            return " JOIN #mids k ON k.MID = m.MID";
        }

        /// <summary>
        /// Shared line filter. It excludes deleted or ignored lines, MKind 11 and deleted headers,
        /// and applies the branch filter only when a branch is chosen. saleOnly swaps the type
        /// condition for c.SaleFull.
        /// </summary>
        private static string LineWhere(Ctx c, bool saleOnly = false)
        {
            return " WHERE " + (saleOnly ? c.SaleFull("m") : c.Types("m")) + " AND " + c.M("IsDelete") + " = 0 AND " + c.M("IIgnore") + " = 0 AND " + c.M("MKind") + " <> 11 AND ISNULL(s.IsDelete,0) = 0" + ((c.Branch > 0) ? " AND ISNULL(s.BranchID,0) = @b" : "");
        }

        /// <summary>
        /// Builds one row per material, with current-window totals plus the previous window's net,
        /// in a single grouped query over both windows.
        /// </summary>
        private static async Task LoadItemsAsync(SqlConnection conn, Model m)
        {
            Ctx c = m.C;
            // Must run before the query, because the returned join clause refers to #mids.
            string mj = await MidsJoinAsync(conn, c).ConfigureAwait(continueOnCapturedContext: false);
            string text = "ISNULL(m.Quant,0)";
            string text2 = "(" + text + " * ISNULL(m.LPrice,0))";
            // Net line value after both discount percentages. For example, quantity 2 at 50 with
            // Dis 10 and Dis2 5 gives 100 * (1 - 15/100) = 85.
            string text3 = "(" + text2 + " * (1 - (" + c.M("Dis") + " + " + c.M("Dis2") + ") / 100.0))";
            string text4 = c.M("RowProfit");
            string col = c.M("Price4");
            // Date conditions for the current window, [From, To1).
            string text5 = "m.VDate >= @f AND m.VDate < @t1";
            // Date conditions for the previous window, [PrevFrom, From).
            string text6 = "m.VDate >= @pf AND m.VDate < @pt1";
            // cndC selects sale rows in the current window.
            string cndC = c.Sale("m") + " AND " + text5;
            // cndR selects IType 23 rows in the current window, which are summed as returns.
            string cndR = "m.IType = 23 AND " + text5;
            // Each column is a conditional SUM over the rows loaded from @pf to @t1. Gross and
            // Prof subtract return rows. PrevNet is sales minus returns in the previous window.
            // Below-list lines compare LPrice with the Price4 column when it is positive. ListV
            // and ListQ give a quantity-weighted list price. Cust counts distinct AIDdebt values,
            // with null counted as 0.
            string sql = "SELECT m.MID,  SUM(CASE WHEN " + cndC + " THEN " + text + " ELSE 0 END) AS Qty,  SUM(CASE WHEN " + cndR + " THEN " + text + " ELSE 0 END) AS RetQ,  SUM(CASE WHEN " + cndC + " THEN " + text2 + " WHEN " + cndR + " THEN -" + text2 + " ELSE 0 END) AS Gross,  SUM(CASE WHEN " + cndC + " THEN " + text3 + " ELSE 0 END) AS Sales,  SUM(CASE WHEN " + cndR + " THEN " + text3 + " ELSE 0 END) AS Ret,  SUM(CASE WHEN " + cndC + " THEN " + text4 + " WHEN " + cndR + " THEN -" + text4 + " ELSE 0 END) AS Prof,  SUM(CASE WHEN " + c.Sale("m") + " AND " + text6 + " THEN " + text3 + " WHEN m.IType = 23 AND " + text6 + " THEN -" + text3 + " ELSE 0 END) AS PrevNet,  SUM(CASE WHEN " + cndC + " AND " + text4 + " < 0 THEN 1 ELSE 0 END) AS LossLn,  SUM(CASE WHEN " + cndC + " AND " + text4 + " < 0 THEN " + text4 + " ELSE 0 END) AS LossV,  SUM(CASE WHEN " + cndC + " THEN " + c.M("MissingCostQty") + " ELSE 0 END) AS MissQ,  SUM(CASE WHEN " + cndC + " AND " + col + " > 0 AND ISNULL(m.LPrice,0) < " + col + " THEN 1 ELSE 0 END) AS BelowLn,  SUM(CASE WHEN " + cndC + " AND " + col + " > 0 AND ISNULL(m.LPrice,0) < " + col + " THEN (" + col + " - ISNULL(m.LPrice,0)) * " + text + " ELSE 0 END) AS BelowV,  SUM(CASE WHEN " + cndC + " AND " + col + " > 0 THEN " + col + " * " + text + " ELSE 0 END) AS ListV,  SUM(CASE WHEN " + cndC + " AND " + col + " > 0 THEN " + text + " ELSE 0 END) AS ListQ,  SUM(CASE WHEN " + cndC + " AND ISNULL(m.LPrice,0) <= 0 THEN 1 ELSE 0 END) AS ZeroLn,  COUNT(DISTINCT CASE WHEN " + cndC + " THEN m.IID END) AS Inv,  COUNT(DISTINCT CASE WHEN " + cndC + " THEN ISNULL(s.AIDdebt,0) END) AS Cust FROM tblMatMoves m JOIN tblSaleInvoice s ON s.IID = m.IID AND s.IType = m.IType" + mj + LineWhere(c) + " AND m.VDate >= @pf AND m.VDate < @t1 GROUP BY m.MID";
            using (SqlCommand cmd = Cmd(conn, sql, c))
            {
                using (SqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(continueOnCapturedContext: false))
                {
                    while (await r.ReadAsync().ConfigureAwait(continueOnCapturedContext: false))
                    {
                        int k = I(r, "MID");
                        // Materials not found in the lookup are skipped under a category filter.
                        // Otherwise they get a placeholder with no number and "#" plus the id as
                        // both names.
                        if (!m.Mats.TryGetValue(k, out Mat value))
                        {
                            if (c.Mids != null)
                            {
                                continue;
                            }
                            value = new Mat
                            {
                                Mid = k,
                                No = "",
                                ArName = "#" + k,
                                EnName = "#" + k
                            };
                        }
                        LormetroAnaItem lormetroAnaItem = new LormetroAnaItem
                        {
                            Mid = k,
                            No = value.No,
                            Name = Nm(c, value.ArName, value.EnName),
                            Cat = CatOf(m, value.CatId),
                            Group = GroupOf(m, value.CatId),
                            GroupId = GroupIdOf(m, value.CatId),
                            Qty = D(r, "Qty"),
                            RetQty = D(r, "RetQ"),
                            Gross = D(r, "Gross"),
                            Returns = D(r, "Ret"),
                            Profit = D(r, "Prof"),
                            PrevNet = D(r, "PrevNet"),
                            LossLines = I(r, "LossLn"),
                            LossValue = D(r, "LossV"),
                            MissingCostQty = D(r, "MissQ"),
                            BelowListLines = I(r, "BelowLn"),
                            BelowListValue = D(r, "BelowV"),
                            ZeroLines = I(r, "ZeroLn"),
                            Invoices = I(r, "Inv"),
                            Customers = I(r, "Cust")
                        };
                        // Sales is the discounted current-window sale value before returns.
                        double num = D(r, "Sales");
                        // Net subtracts the discounted returns. For example, Sales 85 and Returns
                        // 10 give Net 75.
                        lormetroAnaItem.Net = num - lormetroAnaItem.Returns;
                        lormetroAnaItem.NetQty = lormetroAnaItem.Qty - lormetroAnaItem.RetQty;
                        // Discount is whatever separates Gross from Net. With Gross 100 and Net 85
                        // it is 15, and DiscPct is 15.
                        lormetroAnaItem.Discount = lormetroAnaItem.Gross - lormetroAnaItem.Net;
                        // Percentages are left at 0 when the base is 0.005 or less, which avoids
                        // dividing by zero or by rounding noise.
                        lormetroAnaItem.DiscPct = ((lormetroAnaItem.Gross > 0.005) ? (lormetroAnaItem.Discount / lormetroAnaItem.Gross * 100.0) : 0.0);
                        lormetroAnaItem.ReturnPct = ((num > 0.005) ? (lormetroAnaItem.Returns / num * 100.0) : 0.0);
                        // Cost is inferred as Net minus Profit rather than read from the data.
                        lormetroAnaItem.Cogs = lormetroAnaItem.Net - lormetroAnaItem.Profit;
                        lormetroAnaItem.Margin = ((lormetroAnaItem.Net > 0.005) ? (lormetroAnaItem.Profit / lormetroAnaItem.Net * 100.0) : 0.0);
                        // Average price uses the discounted sales over sold quantity, not over net
                        // quantity.
                        lormetroAnaItem.AvgPrice = ((lormetroAnaItem.Qty > 0.0005) ? (num / lormetroAnaItem.Qty) : 0.0);
                        double num2 = D(r, "ListQ");
                        // List price is the quantity-weighted average over lines that had a
                        // positive Price4, e.g. ListV 600 over ListQ 5 gives 120.
                        lormetroAnaItem.ListPrice = ((num2 > 0.0005) ? (D(r, "ListV") / num2) : 0.0);
                        // A trend needs a positive previous net and a previous window fully
                        // covered by data.
                        lormetroAnaItem.HasTrend = (lormetroAnaItem.PrevNet > 0.005 && !c.PrevPartial);
                        // For example, Net 120 against PrevNet 100 gives TrendPct 20.
                        lormetroAnaItem.TrendPct = (lormetroAnaItem.HasTrend ? ((lormetroAnaItem.Net - lormetroAnaItem.PrevNet) / lormetroAnaItem.PrevNet * 100.0) : 0.0);
                        // A row is kept when it has any non-zero net, previous net, sold quantity
                        // or returned quantity. Rows with nothing in either window are dropped.
                        if (!(Math.Abs(lormetroAnaItem.Net) < 0.005) || !(Math.Abs(lormetroAnaItem.PrevNet) < 0.005) || !(lormetroAnaItem.Qty < 0.0005) || !(lormetroAnaItem.RetQty < 0.0005))
                        {
                            m.Items.Add(lormetroAnaItem);
                        }
                    }
                }
            }
            if (Trace != null)
            {
                Trace("items " + m.Items.Count);
            }
        }

        /// <summary>
        /// Loads one Inv per undeleted invoice in either window, combining header fields with line
        /// aggregates. It then fills names for unknown accounts and counts deleted invoices.
        /// </summary>
        private static async Task LoadInvoicesAsync(SqlConnection conn, Model m)
        {
            Ctx c = m.C;
            // Reuses the #mids table created during LoadItemsAsync on this same connection.
            string join = (c.Mids == null) ? "" : " JOIN #mids k ON k.MID = m.MID";
            string q = "ISNULL(m.Quant,0)";
            string gross = "(" + q + " * ISNULL(m.LPrice,0))";
            string net = "(" + gross + " * (1 - (" + c.M("Dis") + " + " + c.M("Dis2") + ") / 100.0))";
            string prof = c.M("RowProfit");
            string p = c.M("Price4");
            // Head is true when there is no material filter. The LEFT JOIN then keeps invoices
            // without matching lines, and header totals replace line totals below. With a filter
            // the inner join keeps only invoices with matching lines, and line totals stand.
            c.Head = (c.Mids == null);
            // CAID takes the credit account for IType 23 and the debit account otherwise. HeadNet
            // is Total minus Dis.
            string sql = "SELECT s.IID, s.IType, s.IDate, " + c.ST("INum") + " AS INum, " + c.ST("Itime") + " AS Itime, " + c.ST("UserName") + " AS UserName,  " + c.SI("DelegateID") + " AS DelegID, ISNULL(s.BranchID,0) AS BranchID, CASE WHEN s.IType = 23 THEN ISNULL(s.AIDcredit,0) ELSE ISNULL(s.AIDdebt,0) END AS CAID,  " + c.SI("HowBill") + " AS HowBill, " + c.SI("EditCnt") + " AS EditCnt,  ISNULL(s.Total,0) AS HeadGross, ISNULL(s.Total,0) - ISNULL(s.Dis,0) AS HeadNet, ISNULL(s.Profit,0) AS HeadProfit, " + c.SI("TaxTotal") + " AS Tax,  x.Lines, x.Gross, x.Net, x.Prof, x.LossLn, x.MissQ, x.BelowLn, x.BelowV, x.DiscLn, x.Qty FROM tblSaleInvoice s " + (c.Head ? "LEFT JOIN" : "JOIN") + " (  SELECT m.IID, m.IType, COUNT(*) AS Lines, SUM(" + q + ") AS Qty, SUM(" + gross + ") AS Gross, SUM(" + net + ") AS Net, SUM(" + prof + ") AS Prof,    SUM(CASE WHEN " + prof + " < 0 THEN 1 ELSE 0 END) AS LossLn, SUM(" + c.M("MissingCostQty") + ") AS MissQ,    SUM(CASE WHEN " + p + " > 0 AND ISNULL(m.LPrice,0) < " + p + " THEN 1 ELSE 0 END) AS BelowLn,    SUM(CASE WHEN " + p + " > 0 AND ISNULL(m.LPrice,0) < " + p + " THEN (" + p + " - ISNULL(m.LPrice,0)) * " + q + " ELSE 0 END) AS BelowV,    SUM(CASE WHEN (" + c.M("Dis") + " + " + c.M("Dis2") + ") > 0 THEN 1 ELSE 0 END) AS DiscLn   FROM tblMatMoves m" + join + " WHERE " + c.Types("m") + " AND " + c.M("IsDelete") + " = 0 AND " + c.M("IIgnore") + " = 0 AND " + c.M("MKind") + " <> 11    AND m.VDate >= @pf AND m.VDate < @t1 GROUP BY m.IID, m.IType) x ON x.IID = s.IID AND x.IType = s.IType WHERE ISNULL(s.IsDelete,0) = 0 AND " + c.Types("s") + " AND s.IDate >= @pf AND s.IDate < @t1" + ((c.Branch > 0) ? " AND ISNULL(s.BranchID,0) = @b" : "");
            SqlCommand cmd = Cmd(conn, sql, c);
            SqlDataReader r;
            try
            {
                r = await cmd.ExecuteReaderAsync().ConfigureAwait(continueOnCapturedContext: false);
                try
                {
                    while (await r.ReadAsync().ConfigureAwait(continueOnCapturedContext: false))
                    {
                        DateTime? dt2 = Dt(r, "IDate");
                        // An invoice with no date is placed on From, so it counts in the current
                        // window.
                        DateTime dt3 = dt2 ?? c.From;
                        Inv inv = new Inv
                        {
                            Iid = I(r, "IID"),
                            Type = I(r, "IType"),
                            Date = dt3.Date,
                            Cur = (dt3.Date >= c.From && dt3.Date < c.To1),
                            No = S(r, "INum"),
                            User = S(r, "UserName"),
                            DelegId = I(r, "DelegID"),
                            BranchId = I(r, "BranchID"),
                            Caid = I(r, "CAID"),
                            HowBill = I(r, "HowBill"),
                            Edited = (I(r, "EditCnt") > 0),
                            HeadNet = D(r, "HeadNet"),
                            HeadProfit = D(r, "HeadProfit"),
                            Tax = D(r, "Tax"),
                            Lines = I(r, "Lines"),
                            Gross = D(r, "Gross"),
                            Net = D(r, "Net"),
                            Prof = D(r, "Prof"),
                            LossLn = I(r, "LossLn"),
                            MissQ = D(r, "MissQ"),
                            BelowLn = I(r, "BelowLn"),
                            BelowV = D(r, "BelowV"),
                            DiscLn = I(r, "DiscLn"),
                            Qty = D(r, "Qty")
                        };
                        // LNet keeps the line-based net before the header override, so both values
                        // stay available.
                        inv.LNet = inv.Net;
                        // With Head true, Gross, Net and Prof come from the invoice header.
                        if (c.Head)
                        {
                            inv.Gross = D(r, "HeadGross");
                            inv.Net = inv.HeadNet;
                            inv.Prof = inv.HeadProfit;
                        }
                        // IType 43 rows are flagged as notes and then treated as type 22, keeping
                        // HowBill 43 to mark them.
                        if (inv.Type == 43)
                        {
                            inv.Note = true;
                            inv.Type = 22;
                            inv.HowBill = 43;
                        }
                        // Hours are gathered only for current-window type 22 invoices. HourTotal
                        // counts the attempts and HourParsed counts the successes; Hour keeps its
                        // default when parsing fails.
                        if (inv.Cur && inv.Type == 22)
                        {
                            m.HourTotal++;
                            int num = ParseHour(S(r, "Itime"));
                            if (num >= 0)
                            {
                                inv.Hour = num;
                                m.HourParsed++;
                            }
                        }
                        m.Invs.Add(inv);
                    }
                }
                finally
                {
                    ((IDisposable)r)?.Dispose();
                }
            }
            finally
            {
                ((IDisposable)cmd)?.Dispose();
            }
            // Account ids that are missing from the customer lookup are fetched from tblAccounts
            // into m.Acc, 500 ids per query.
            List<int> missing = (from v in m.Invs
                                 where v.Caid > 0 && !m.Cust.ContainsKey(v.Caid)
                                 select v.Caid).Distinct().ToList();
            for (int i = 0; i < missing.Count; i += 500)
            {
                string arg = string.Join(",", from x in missing.Skip(i).Take(500) select x.ToString(CultureInfo.InvariantCulture));
                cmd = new SqlCommand($"SELECT AID, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblAccounts WHERE AID IN ({arg})", conn);
                try
                {
                    r = await cmd.ExecuteReaderAsync().ConfigureAwait(continueOnCapturedContext: false);
                    try
                    {
                        while (await r.ReadAsync().ConfigureAwait(continueOnCapturedContext: false))
                        {
                            m.Acc[I(r, "AID")] = Nm(c, S(r, "ANa"), S(r, "ENa"));
                        }
                    }
                    finally
                    {
                        ((IDisposable)r)?.Dispose();
                    }
                }
                finally
                {
                    ((IDisposable)cmd)?.Dispose();
                }
            }
            // Deleted invoices in the current window are counted and their value signed: type 22
            // adds and the other type subtracts. For example, a deleted sale of 100 and a deleted
            // return of 30 give N 2 and V 70.
            try
            {
                cmd = Cmd(conn, "SELECT COUNT(*) AS N, SUM(CASE WHEN s.IType = 22 THEN 1 ELSE -1 END * (ISNULL(s.Total,0) - ISNULL(s.Dis,0))) AS V FROM tblSaleInvoice s WHERE ISNULL(s.IsDelete,0) = 1 AND s.IType IN (22,23) AND s.IDate >= @f AND s.IDate < @t1" + ((c.Branch > 0) ? " AND ISNULL(s.BranchID,0) = @b" : ""), c);
                try
                {
                    r = await cmd.ExecuteReaderAsync().ConfigureAwait(continueOnCapturedContext: false);
                    try
                    {
                        if (await r.ReadAsync().ConfigureAwait(continueOnCapturedContext: false))
                        {
                            m.DelCount = I(r, "N");
                            m.DelNet = D(r, "V");
                        }
                    }
                    finally
                    {
                        ((IDisposable)r)?.Dispose();
                    }
                }
                finally
                {
                    ((IDisposable)cmd)?.Dispose();
                }
            }
            catch (SqlException ex)
            {
                // A SqlException here is traced and swallowed, so DelCount and DelNet keep their
                // defaults and the analysis continues.
                if (Trace != null)
                {
                    Trace("deleted: " + ex.Message);
                }
            }
            if (Trace != null)
            {
                Trace("invoices " + m.Invs.Count);
            }
        }

        /// <summary>
        /// Extracts the hour from a free-form time string, returning -1 when it is empty or cannot
        /// be read.
        /// </summary>
        private static int ParseHour(string t)
        {
            t = (t ?? "").Trim();
            if (t.Length == 0)
            {
                return -1;
            }
            // Runs of spaces are collapsed to single spaces before the exact formats are tried.
            while (t.Contains("  "))
            {
                t = t.Replace("  ", " ");
            }
            // The exact TimeFormats are tried first in the invariant culture.
            if (DateTime.TryParseExact(t, TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var result))
            {
                return result.Hour;
            }
            // The fallback is a general en-US parse, so a string such as "2:30 PM" yields 14.
            if (DateTime.TryParse(t, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.AllowWhiteSpaces, out result))
            {
                return result.Hour;
            }
            return -1;
        }
    }
}
