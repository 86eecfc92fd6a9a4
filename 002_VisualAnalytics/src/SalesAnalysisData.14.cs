/*
 * Builds a delivery-order report for a date range. It reads order headers from tblSaleInvoice,
 * links each order to the invoices raised from it, resolves customer, delegate and branch names,
 * and then fills totals, conversion rates, aging buckets, groupings and text findings into one
 * result. Everything runs on a single open connection. The column lists read at the start decide
 * whether linking is possible. The link step relies on a session temp table, so its create, fill,
 * query and drop must all stay on that same connection and in that order.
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
    public static partial class SalesAnalysisData
    {
        /// <summary>
        /// Returns the filled result. With no linkable orders, the links and invoice lists stay
        /// empty and every order counts as open. The connection string is passed through Need
        /// before the connection is opened.
        /// </summary>
        public static async Task<LormetroAnaDNoteResult> GetSalesDeliveryNotesAsync(LormetroAnaRequest req, bool ar, string connStr)
        {
            // A null request is replaced by a default one, so the rest of the method never has to
            // check q.
            var q = req ?? new LormetroAnaRequest();
            var ctx = MakeCtx(q, ar, false);
            var res = new LormetroAnaDNoteResult { From = Iso(ctx.From), To = Iso(ctx.To) };
            // Captured once, so every order's age is measured against the same day even if the
            // queries run past midnight.
            DateTime today = DateTime.Today;

            using (var cn = new SqlConnection(Need(connStr)))
            {
                await cn.OpenAsync().ConfigureAwait(false);

                // Records which columns exist in the two tables. Any row not from tblMatMoves goes
                // into ctx.Si. The DRNoteID checks further down read these sets, so this must run
                // before any of the later queries are built.
                using (var cmdC = new SqlCommand(
                    "SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS " +
                    "WHERE TABLE_NAME IN ('tblMatMoves','tblSaleInvoice')", cn))
                using (var cr = await cmdC.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await cr.ReadAsync().ConfigureAwait(false))
                        (S(cr, "TABLE_NAME").Equals("tblMatMoves", StringComparison.OrdinalIgnoreCase) ? ctx.Mv : ctx.Si).Add(S(cr, "COLUMN_NAME"));
                }

                // Holds the orders in the query's date-then-IID order. The aggregates and
                // groupings below all start from this list.
                var notes = new System.Collections.Generic.List<LormetroAnaDNote>();

                // أوامر التسليم من الترويسة: الصافي Total−Dis والضريبة TaxTotal.
                string sql =
                    "SELECT s.IID, " + ctx.SI("PropID") + " AS PropId, " + ctx.ST("INum") + " AS INum, s.IDate, " +
                    "ISNULL(s.AIDdebt,0) AS CAID, " + ctx.ST("CardName") + " AS CardName, " + ctx.SI("DelegateID") + " AS DelegID, " +
                    "ISNULL(s.BranchID,0) AS BranchID, ISNULL(s.Total,0) - ISNULL(s.Dis,0) AS Net, " + ctx.SI("TaxTotal") + " AS Tax " +
                    "FROM tblSaleInvoice s WHERE s.IType = 43 AND ISNULL(s.IsDelete,0) = 0 " +
                    "AND s.IDate >= @f AND s.IDate < @t1" + (ctx.Branch > 0 ? " AND ISNULL(s.BranchID,0) = @b" : "") + " ORDER BY s.IDate, s.IID";

                // Only positive customer and delegate ids are collected. Every branch id is added,
                // including 0, so the branch set can hold 0.
                var cust = new System.Collections.Generic.HashSet<int>();
                var dele = new System.Collections.Generic.HashSet<int>();
                var brch = new System.Collections.Generic.HashSet<int>();

                // The upper bound @t1 is exclusive. The branch condition is added only when
                // ctx.Branch is above zero; otherwise all branches are included.
                using (var cmd = Cmd(cn, sql, ctx))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // A null date falls back to the range start, and the time part is dropped
                        // so that Days counts whole calendar days.
                        DateTime d = Dt(r, "IDate") ?? ctx.From;
                        d = d.Date;
                        // Days is clamped at zero. An order ten days old gets 10, while one dated
                        // after today gets 0 rather than a negative age.
                        var n = new LormetroAnaDNote
                        {
                            Iid = I(r, "IID"), PropId = I(r, "PropId"), No = S(r, "INum"), Date = Iso(d),
                            Caid = I(r, "CAID"), Customer = S(r, "CardName"), DelegId = I(r, "DelegID"),
                            BranchId = I(r, "BranchID"), Net = R2(D(r, "Net")), Tax = R2(D(r, "Tax")),
                            Days = Math.Max(0, (today - d).Days),
                        };
                        // Total is summed from the already rounded Net and Tax, so it always
                        // matches the two shown figures.
                        n.Total = R2(n.Net + n.Tax);
                        notes.Add(n);
                        if (n.Caid > 0) cust.Add(n.Caid);
                        if (n.DelegId > 0) dele.Add(n.DelegId);
                        brch.Add(n.BranchId);
                    }
                }

                // تحويل كل أمر إلى عملياته: الفواتير التي أنشئت منه.
                var map = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>>();
                var invs = new System.Collections.Generic.Dictionary<int, LormetroAnaDNoteInv>();
                // Linking needs DRNoteID on tblSaleInvoice. If the column is absent and there are
                // orders, NoLink is set instead. With no orders, neither branch runs and NoLink
                // keeps its default.
                if (notes.Count > 0 && ctx.Si.Contains("DRNoteID"))
                {
                    // A leftover #dn from an earlier call on the same session is dropped first, so
                    // CREATE TABLE does not fail.
                    using (var cmd2 = new SqlCommand(
                        "IF OBJECT_ID('tempdb..#dn') IS NOT NULL DROP TABLE #dn; " +
                        "CREATE TABLE #dn (IID int PRIMARY KEY);", cn))
                        await cmd2.ExecuteNonQueryAsync().ConfigureAwait(false);

                    // Distinct ids are inserted in batches of DrillInvTop rows per INSERT. For
                    // example, 1,200 ids with a batch size of 500 take three statements: 500, 500
                    // and 200 rows. Ids are written as invariant-culture integers.
                    var ids = notes.Select(n => n.Iid).Distinct().ToList();
                    for (int i = 0; i < ids.Count; i += DrillInvTop)
                    {
                        using (var cmdI = new SqlCommand("INSERT INTO #dn (IID) VALUES " +
                            string.Join(",", ids.Skip(i).Take(DrillInvTop).Select(id => "(" + id.ToString(CultureInfo.InvariantCulture) + ")")), cn))
                            await cmdI.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }

                    // When tblMatMoves also carries DRNoteID, a second source of order-to-invoice
                    // pairs is added. Using UNION rather than UNION ALL drops any pair found in
                    // both sources.
                    string sel32 = ctx.Mv.Contains("DRNoteID")
                                 ? " UNION SELECT DISTINCT m.DRNoteID, m.IID FROM tblMatMoves m JOIN #dn k ON k.IID = m.DRNoteID " +
                                   "WHERE m.IType = 22 AND " + ctx.M("IsDelete") + " = 0"
                                 : "";
                    // The derived table l yields (NoteId, IID) pairs. Joining back to
                    // tblSaleInvoice supplies invoice details and excludes deleted invoices. Net
                    // uses the same Total minus Dis rule as the orders, so Diff compares like with
                    // like.
                    string invSql =
                        "SELECT l.NoteId, s.IID, " + ctx.SI("PropID") + " AS PropId, " + ctx.ST("INum") +
                        " AS INum, s.IDate, ISNULL(s.Total,0) - ISNULL(s.Dis,0) AS Net, " + ctx.SI("TaxTotal") +
                        " AS Tax FROM (SELECT s0.DRNoteID AS NoteId, s0.IID FROM tblSaleInvoice s0 " +
                        "JOIN #dn k ON k.IID = s0.DRNoteID WHERE s0.IType = 22" + sel32 + ") l " +
                        "JOIN tblSaleInvoice s ON s.IID = l.IID AND s.IType = 22 AND ISNULL(s.IsDelete,0) = 0";
                    // Given a 300-second timeout because the union and joins can run over many
                    // rows.
                    using (var cmd3 = new SqlCommand(invSql, cn) { CommandTimeout = 300 })
                    using (var r2 = await cmd3.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await r2.ReadAsync().ConfigureAwait(false))
                        {
                            // One invoice can be linked to several orders, and can also arrive
                            // twice from the two sources. The map keeps each invoice once per
                            // order, and invs stores its details once overall.
                            int note = I(r2, "NoteId"), inv = I(r2, "IID");
                            System.Collections.Generic.List<int> ivs;
                            if (!map.TryGetValue(note, out ivs)) map[note] = ivs = new System.Collections.Generic.List<int>();
                            if (!ivs.Contains(inv)) ivs.Add(inv);
                            if (!invs.ContainsKey(inv))
                            {
                                DateTime? idt = Dt(r2, "IDate");
                                // An invoice without a date gets an empty Date string. In the
                                // ordinal sort below, empty dates come first.
                                invs[inv] = new LormetroAnaDNoteInv { Iid = inv, PropId = I(r2, "PropId"), No = S(r2, "INum"),
                                    Date = idt.HasValue ? Iso(idt.Value) : "", Net = R2(D(r2, "Net")), Tax = R2(D(r2, "Tax")) };
                            }
                        }
                    }

                    // The temp table is dropped once its rows are read, so it does not linger on
                    // the session.
                    using (var cmd4 = new SqlCommand("DROP TABLE #dn", cn))
                        await cmd4.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                else if (notes.Count > 0)
                {
                    res.NoLink = true;
                }

                // الأسماء
                var cust_n = new System.Collections.Generic.Dictionary<int, string>();
                // Customer names are tried in tblCustSupp first. tblAccounts is queried only for
                // ids that the first lookup left unnamed.
                await NamesAsync(cn, ctx,
                    "SELECT AID AS K, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblCustSupp WHERE AID IN ({0})", cust, cust_n)
                    .ConfigureAwait(false);
                await NamesAsync(cn, ctx,
                    "SELECT AID AS K, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblAccounts WHERE AID IN ({0})",
                    new System.Collections.Generic.HashSet<int>(cust.Where(id => !cust_n.ContainsKey(id))), cust_n).ConfigureAwait(false);

                var dele_n = new System.Collections.Generic.Dictionary<int, string>();
                await NamesAsync(cn, ctx,
                    "SELECT NatID AS K, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblEmpProf WHERE Tp = 12 AND NatID IN ({0})", dele, dele_n)
                    .ConfigureAwait(false);

                var brch_n = new System.Collections.Generic.Dictionary<int, string>();
                await NamesAsync(cn, ctx,
                    "SELECT BID AS K, ISNULL(ANa,'') AS ANa, ISNULL(ENa,'') AS ENa FROM tblBranch WHERE BID IN ({0})", brch, brch_n)
                    .ConfigureAwait(false);

                // Customer keeps CardName unless a non-empty looked-up name exists. An empty
                // result becomes the localized placeholder.
                foreach (LormetroAnaDNote n in notes)
                {
                    string nm;
                    if (n.Caid > 0 && cust_n.TryGetValue(n.Caid, out nm) && nm != "") n.Customer = nm;
                    if (n.Customer == "") n.Customer = ctx.L("بلا عميل", "No customer");
                    n.Delegate = n.DelegId > 0 && dele_n.TryGetValue(n.DelegId, out nm) && nm != "" ? nm : ctx.L("بلا مندوب", "No delegate");
                    // A branch with no name shows as "#" plus its id. Branch 0 gets the localized
                    // no-branch text instead.
                    n.Branch = brch_n.TryGetValue(n.BranchId, out nm) && nm != "" ? nm : (n.BranchId > 0 ? "#" + n.BranchId : ctx.L("بلا فرع", "No branch"));

                    List<int> ivs;
                    // Only orders that have at least one linked invoice are marked converted. The
                    // rest keep Invoices null at this point.
                    if (map.TryGetValue(n.Iid, out ivs) && ivs.Count > 0)
                    {
                        n.Converted = true;
                        // Invoices are sorted by their Date string with ordinal comparison. all[0]
                        // is therefore the first by that ordering, and it supplies InvDate and the
                        // conversion time.
                        List<LormetroAnaDNoteInv> all = ivs.Select(iid => invs[iid]).OrderBy(x => x.Date, StringComparer.Ordinal).ToList();
                        n.Invoices = all;
                        n.InvNet = R2(all.Sum(x => x.Net));
                        n.InvTax = R2(all.Sum(x => x.Tax));
                        n.InvNo = string.Join(", ", all.Select(x => x.No).Where(v => v != ""));
                        n.InvDate = all[0].Date;
                        // ConvDays is set only when both dates parse as yyyy-MM-dd, and it is
                        // clamped at zero. An order on day 3 whose first invoice is on day 10 gets
                        // 7.
                        DateTime a, b;
                        if (DateTime.TryParseExact(n.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out a)
                            && DateTime.TryParseExact(all[0].Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out b))
                            n.ConvDays = Math.Max(0, (b - a).Days);
                        // A positive Diff means the invoices add up to more than the order's net.
                        // Days is reset to 0 because a converted order no longer ages.
                        n.Diff = R2(n.InvNet - n.Net);
                        n.Days = 0;
                    }
                }

                var conv = notes.Where(n => n.Converted).ToList();
                var open = notes.Where(n => !n.Converted).ToList();

                res.Count = notes.Count;
                res.Net = R2(notes.Sum(n => n.Net));
                res.Tax = R2(notes.Sum(n => n.Tax));
                res.Total = R2(res.Net + res.Tax);
                // Conv and Open totals are split by the same Converted flag. Their counts and nets
                // therefore add up to Count and Net.
                res.ConvCount = conv.Count; res.ConvNet = R2(conv.Sum(n => n.Net)); res.ConvTax = R2(conv.Sum(n => n.Tax));
                res.ConvTotal = R2(res.ConvNet + res.ConvTax);
                res.OpenCount = open.Count; res.OpenNet = R2(open.Sum(n => n.Net)); res.OpenTax = R2(open.Sum(n => n.Tax));
                res.OpenTotal = R2(res.OpenNet + res.OpenTax);
                // Invoices shared by several orders are grouped by Iid and counted once. Without
                // this, InvCount and InvNet would double-count them.
                res.InvCount = conv.SelectMany(n => n.Invoices).Select(x => x.Iid).Distinct().Count();
                res.InvNet = R2(conv.SelectMany(n => n.Invoices).GroupBy(x => x.Iid).Sum(g => g.First().Net));
                res.InvTax = R2(conv.SelectMany(n => n.Invoices).GroupBy(x => x.Iid).Sum(g => g.First().Tax));

                // Both percentages guard against dividing by zero. For example, 45 converted out
                // of 50 orders gives 90.0.
                res.ConvPctCount = notes.Count > 0 ? Math.Round(100.0 * conv.Count / notes.Count, 1) : 0;
                res.ConvPctValue = res.Net != 0 ? Math.Round(100.0 * res.ConvNet / res.Net, 1) : 0;
                res.AvgConvDays = conv.Count > 0 ? Math.Round(conv.Average(n => (double)n.ConvDays), 1) : 0;
                res.DiffCount = conv.Count(n => n.Diff != 0);
                res.DiffValue = R2(conv.Sum(n => n.Diff));

                // أعمار المتبقي
                res.OldestOpenDays = open.Count > 0 ? open.Max(n => n.Days) : 0;
                // Each bucket covers ages above the previous Max up to its own Max. Because prev
                // starts at -1, ages 0 to 7 fall in a7. Age 30 lands in a30, age 31 in a60, and
                // anything above 90 in a91.
                var bounds = new[]
                {
                    new { K = "a7", Max = 7, A = "حتى 7 أيام", E = "Up to 7 days" },
                    new { K = "a30", Max = 30, A = "8 - 30 يوماً", E = "8 - 30 days" },
                    new { K = "a60", Max = 60, A = "31 - 60 يوماً", E = "31 - 60 days" },
                    new { K = "a90", Max = 90, A = "61 - 90 يوماً", E = "61 - 90 days" },
                    new { K = "a91", Max = int.MaxValue, A = "أكثر من 90 يوماً", E = "Over 90 days" },
                };
                int prev = -1;
                foreach (var b2 in bounds)
                {
                    // lo is copied before the lambda so each bucket's filter keeps its own lower
                    // bound.
                    int lo = prev;
                    var xs = open.Where(n => n.Days > lo && n.Days <= b2.Max).ToList();
                    // Count and OpenCount are equal here, as are Net and OpenNet, because only
                    // open orders are bucketed.
                    res.OpenAging.Add(new LormetroAnaDNoteGroup
                    {
                        Key = b2.K, Name = ctx.L(b2.A, b2.E), Count = xs.Count, Net = R2(xs.Sum(n => n.Net)),
                        Tax = R2(xs.Sum(n => n.Tax)), OpenCount = xs.Count, OpenNet = R2(xs.Sum(n => n.Net)),
                    });
                    prev = b2.Max;
                }

                // The month key is the first seven characters of Date. Dates shorter than that
                // share the empty key.
                res.Months = Groups(notes, n => n.Date.Length >= 7 ? n.Date.Substring(0, 7) : "", n => n.Date.Length >= 7 ? n.Date.Substring(0, 7) : "")
                    .OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
                // Customers are ordered by open value and capped at 300. This order is what the
                // largest-open-balance finding relies on.
                res.Customers = Groups(notes, n => n.Customer, n => n.Customer)
                    .OrderByDescending(g => g.OpenNet).ThenByDescending(g => g.Count).Take(300).ToList();
                res.Delegates = Groups(notes, n => n.Delegate, n => n.Delegate)
                    .OrderByDescending(g => g.Count).ThenByDescending(g => g.Net).ToList();
                res.Branches = Groups(notes, n => n.Branch, n => n.Branch).OrderByDescending(g => g.Net).ToList();

                // قائمة المتبقي: ما انتظر، والأطول انتظاراً أولاً
                res.Open = open.OrderByDescending(n => n.Days).ThenByDescending(n => n.Net).Take(DNoteListTop).ToList();
                res.Conv = conv.OrderByDescending(n => n.Date, StringComparer.Ordinal).Take(DNoteListTop).ToList();
                res.Truncated = open.Count > DNoteListTop || conv.Count > DNoteListTop;

                // Open orders have null Invoices. Only the returned lists are given empty ones;
                // the orders left out of them are not changed.
                foreach (var n in res.Open.Concat(res.Conv)) n.Invoices = n.Invoices ?? new System.Collections.Generic.List<LormetroAnaDNoteInv>();

                Action<string, string> say = (sev, txt) => res.Findings.Add(new LormetroAnaFinding { Sev = sev, Text = txt });
                if (notes.Count == 0) say("info", ctx.L("لا أوامر تسليم في الفترة.", "No delivery orders in the period."));
                else
                {
                    // Severity follows the count rate: 90 or more is good, 60 or more is info, and
                    // anything lower is a warning. For example, 55.0 gives a warning.
                    say(res.ConvPctCount >= 90 ? "good" : res.ConvPctCount >= 60 ? "info" : "warn",
                        string.Format(ctx.L("تحوّل {0} من {1} أمر تسليم إلى فواتير ({2} بالعدد، {3} بالقيمة)، ومتوسط التحويل {4} يوماً.",
                                      "{0} of {1} delivery orders were invoiced ({2} by count, {3} by value); average time to invoice {4} days."),
                                      N0(res.ConvCount), N0(res.Count), P1(res.ConvPctCount), P1(res.ConvPctValue), res.AvgConvDays.ToString("0.#", CultureInfo.InvariantCulture)));
                    if (res.OpenCount > 0)
                    {
                        // The warning level depends only on whether any open order is older than
                        // 30 days.
                        List<LormetroAnaDNote> old30 = open.Where(n => n.Days > 30).ToList();
                        say(old30.Count > 0 ? "warn" : "info",
                            string.Format(ctx.L("متبقٍّ بلا فوترة {0} أمراً بقيمة {1} وضريبة {2}؛ منها {3} أقدم من 30 يوماً بقيمة {4}. البضاعة خرجت ولم تُسجَّل مبيعاتها بعد.",
                                          "{0} orders worth {1} (tax {2}) are not invoiced yet; {3} of them are older than 30 days, worth {4}. The goods left but the sale is not recorded yet."),
                                          N0(res.OpenCount), N0(res.OpenNet), N0(res.OpenTax), N0(old30.Count), N0(old30.Sum(n => n.Net))));
                        // Since Customers is sorted by OpenNet descending, the first group with
                        // open orders holds the largest open value. It is reported only at 30% or
                        // more of the total: 400 out of 1000 open gives 40.0 and is reported.
                        var big = res.Customers.FirstOrDefault(g => g.OpenCount > 0);
                        if (big != null && res.OpenNet > 0 && big.OpenNet / res.OpenNet >= 0.3)
                            say("info", string.Format(ctx.L("أكبر متبقٍّ لدى {0}: {1} ({2} من المتبقي).",
                                          "The largest open balance is with {0}: {1} ({2} of the open value)."),
                                          big.Name, N0(big.OpenNet), P1(100.0 * big.OpenNet / res.OpenNet)));
                    }
                    else say("good", ctx.L("كل أوامر التسليم في الفترة فُوترت.", "Every delivery order in the period has been invoiced."));
                    // DiffCount counts converted orders whose invoice net differs from the order
                    // net, not individual invoices.
                    if (res.DiffCount > 0)
                        say("info", string.Format(ctx.L("{0} فاتورة صدرت بقيمة تختلف عن أمرها (الفرق الصافي {1}).",
                                      "{0} invoices differ in value from their order (net difference {1})."), N0(res.DiffCount), N0(res.DiffValue)));
                    // Added only after the summary findings. With NoLink set, those findings show
                    // zero conversions.
                    if (res.NoLink) say("warn", ctx.L(
                        "القاعدة بلا عمود ربط الفاتورة بأمر التسليم (DRNoteID)؛ كل الأوامر تظهر متبقية.",
                        "This database has no invoice-to-order link column (DRNoteID); every order shows as open."));
                }
            }

            // Returned after the connection block closes. All of res was filled while the
            // connection was open.
            return res;
        }
    }
}
