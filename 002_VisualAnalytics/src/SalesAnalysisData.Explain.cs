/*
 * Explains the change in net sales between the selected period and its previous counterpart, for a
 * drill request whose level and filters are stacked by StackFilters. ExplainAsync opens one
 * connection and reads the totals for both periods. It splits the change into an invoice-count
 * effect and an average-invoice effect, then groups both periods by each dimension in ExplainDims
 * to rank the keys behind the change. ExplainText writes a sentence for each dimension.
 * ExplainFindings then turns the finished result into severity-tagged findings and
 * recommendations, so it must run after BestDim and every dimension are filled in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    public static partial class SalesAnalysisData
    {
        /// <summary>تفسير فرق الصافي بين الفترة ومثيلتها بفك البُعد موضع النقر إلى الأبعاد الأخرى —
        /// أثر الحجم (عدد الفواتير) مقابل أثر القيمة (متوسط الفاتورة)، مفاتيح تغيّرت مساهمتها
        /// (جديدة/مفقودة)، ومن يقف وراء التغيّر.</summary>
        public static async Task<LormetroAnaExplainResult> ExplainAsync(LormetroAnaDrillRequest req, bool ar, bool showProfit, string connStr)
        {
            req = req ?? new LormetroAnaDrillRequest();
            var c = MakeCtx(req, ar, showProfit);
            var res = new LormetroAnaExplainResult();
            var filters = StackFilters(req);
            using (var conn = new SqlConnection(Need(connStr)))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                var p = await PlanAsync(conn, c, filters, true).ConfigureAwait(false);
                res.From = Iso(c.From); res.To = Iso(c.To);
                // PrevTo is reported as the day before c.PrevTo1, while PrevFrom is reported as
                // given.
                res.PrevFrom = Iso(c.PrevFrom); res.PrevTo = Iso(c.PrevTo1.AddDays(-1));
                res.HasPrev = !p.Undated;
                // With no previous period, the result carries only the period bounds and a Sub
                // message; no totals or dimensions are read.
                if (!res.HasPrev) { res.Sub = c.L("لا فترة سابقة لهذا المستوى.", "No previous period for this level."); return res; }
                // When the plan is RetOnly, every net value taken from it is negated: totals and
                // every dimension row alike.
                int sign = p.RetOnly ? -1 : 1;
                // المجاميع الكلية: نموذج الرأس حين تكفي الرؤوس (أخفّ على الخادم).
                var hp = p.HeadOk ? HeadOf(p) : null;
                var tp = hp ?? p;
                // The two extra columns give the invoice count and sale net behind the average
                // invoice. On the head plan each matching s row counts once and contributes Total
                // minus Dis. Otherwise distinct m.IID values are counted, so an id repeated over
                // several rows counts once.
                string extra = hp != null
                    ? ", SUM(CASE WHEN " + c.Sale("s") + " THEN 1 ELSE 0 END) AS SInv, SUM(CASE WHEN " + c.Sale("s") + " THEN ISNULL(s.Total,0) - ISNULL(s.Dis,0) ELSE 0 END) AS SaleNet "
                    : ", COUNT(DISTINCT CASE WHEN " + c.Sale("m") + " THEN m.IID END) AS SInv, SUM(CASE WHEN " + c.Sale("m") + " THEN " + p.Net + " ELSE 0 END) AS SaleNet ";
                // Pass 0 fills the current-period fields and pass 1 the previous ones, using the
                // same SQL text with the prev flag handed to tp.Cmd. If the reader returns no row,
                // those fields keep their defaults.
                for (int pass = 0; pass < 2; pass++)
                {
                    bool prev = pass == 1;
                    using (var cmd = tp.Cmd(conn, "SELECT " + tp.SumCols + extra + tp.From + tp.Where, prev))
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        if (await r.ReadAsync().ConfigureAwait(false))
                        {
                            var n = ReadAgg(r); int si = I(r, "SInv"); double sn = D(r, "SaleNet");
                            if (!prev) { res.Net = sign * n.Net; res.Returns = n.Ret; res.Invoices = si; res.AvgBasket = si > 0 ? sn / si : 0; }
                            else { res.PrevNet = sign * n.Net; res.PrevReturns = n.Ret; res.PrevInvoices = si; res.PrevAvgBasket = si > 0 ? sn / si : 0; }
                        }
                }
                res.Delta = res.Net - res.PrevNet;
                // Percent change is measured against the absolute previous net, so a negative base
                // still gives a growth sign that matches Delta; for example 2000 to 1500 gives
                // -500 and -25. A previous net within RecEps gives 0 instead of dividing by it.
                res.DeltaPct = Math.Abs(res.PrevNet) > RecEps ? res.Delta / Math.Abs(res.PrevNet) * 100 : 0;
                // For example, 100 invoices at 50 changing to 120 at 45 gives a volume effect of
                // 20×50=1000 and a basket effect of -5×120=-600. Their sum of 400 equals
                // 5400-5000, the exact change in invoices×average; this identity holds because the
                // basket effect uses the current count.
                res.VolumeEffect = (res.Invoices - res.PrevInvoices) * res.PrevAvgBasket;
                res.BasketEffect = (res.AvgBasket - res.PrevAvgBasket) * res.Invoices;
                double absDelta = Math.Abs(res.Delta);
                foreach (var dim in ExplainDims)
                {
                    // The head plan is used for grouping only when HeadGroup accepts the
                    // dimension; otherwise the full plan p is used.
                    var gpl = hp != null && HeadGroup(dim) ? hp : p;
                    var cur = await GroupsAsync(conn, gpl, dim, false).ConfigureAwait(false);
                    var prv = await GroupsAsync(conn, gpl, dim, true).ConfigureAwait(false);
                    // Keys are the union of both periods, so a key seen in only one period still
                    // gets a row with 0 on its missing side.
                    var keys = new HashSet<string>(cur.Keys);
                    foreach (var k in prv.Keys) keys.Add(k);
                    var names = await GroupNamesAsync(conn, c, dim, keys.ToList(), p.CatName).ConfigureAwait(false);
                    var d = new LormetroAnaExplainDim { Dim = dim, Label = DimLabel(c, dim), Count = keys.Count };
                    var rows = new List<LormetroAnaExplainRow>();
                    foreach (var k in keys)
                    {
                        cur.TryGetValue(k, out var cu); prv.TryGetValue(k, out var pr);
                        var row = new LormetroAnaExplainRow
                        {
                            Kind = GroupKind(dim), Key = dim == "user" ? k : k, Name = GroupName(c, dim, k, names),
                            Net = cu != null ? sign * cu.Net : 0, PrevNet = pr != null ? sign * pr.Net : 0,
                            Id = long.TryParse(k, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var ri) ? ri : 0
                        };
                        row.Delta = row.Net - row.PrevNet;
                        row.DeltaPct = Math.Abs(row.PrevNet) > RecEps ? row.Delta / Math.Abs(row.PrevNet) * 100 : 0;
                        // Share is divided by the signed total change, so a row moving against the
                        // overall direction gets a negative share.
                        row.Share = absDelta > RecEps ? row.Delta / res.Delta * 100 : 0;
                        // A key can be both new and lost when both sides are near zero. Such rows
                        // are left out of the New and Lost counts below.
                        row.IsNew = pr == null || Math.Abs(row.PrevNet) < RecEps;
                        row.IsLost = cu == null || Math.Abs(row.Net) < RecEps;
                        // A key that vanished keeps its row because its Delta is non-zero even
                        // though its Net is 0.
                        if (Math.Abs(row.Delta) >= RecEps || Math.Abs(row.Net) >= RecEps) rows.Add(row);
                    }
                    // Counts and sums run over all kept rows before they are cut to
                    // ExplainRowsTop, so New and Lost cover keys that are not shown.
                    d.New = rows.Count(x => x.IsNew && !x.IsLost);
                    d.Lost = rows.Count(x => x.IsLost && !x.IsNew);
                    d.NewNet = rows.Where(x => x.IsNew && !x.IsLost).Sum(x => x.Net);
                    d.LostNet = rows.Where(x => x.IsLost && !x.IsNew).Sum(x => x.PrevNet);
                    var ordered = rows.OrderByDescending(x => Math.Abs(x.Delta)).ToList();
                    // TopShare can exceed 100 when other rows offset the change. For example, a
                    // total of +100 with top deltas +150, -60 and +10 gives 220, and the value is
                    // capped at 999.
                    d.TopShare = absDelta > RecEps ? Math.Min(999, ordered.Take(3).Sum(x => Math.Abs(x.Delta)) / absDelta * 100) : 0;
                    d.Rows = ordered.Take(ExplainRowsTop).ToList();
                    // The text is built before the R2/R1 calls below, so it works from the
                    // unrounded values.
                    d.Text = ExplainText(c, d, res);
                    foreach (var row in d.Rows) { row.Net = R2(row.Net); row.PrevNet = R2(row.PrevNet); row.Delta = R2(row.Delta); row.DeltaPct = R1(row.DeltaPct); row.Share = R1(row.Share); }
                    d.LostNet = R2(d.LostNet); d.NewNet = R2(d.NewNet); d.TopShare = R1(d.TopShare);
                    res.Dims.Add(d);
                }
                // أبرز بُعد: الأكثر تركيزاً في مساهماته، وعند التعادل يتأخر بُعد المادة.
                var best = res.Dims.Where(d => d.Rows.Count > 0).OrderByDescending(d => d.TopShare).ThenBy(d => d.Dim == "item" ? 1 : 0).FirstOrDefault();
                res.BestDim = best != null ? best.Dim : "";
                // ExplainFindings runs before the totals below go through R2/R1, so its thresholds
                // and text see the unrounded values.
                ExplainFindings(res, c);
                res.Net = R2(res.Net); res.PrevNet = R2(res.PrevNet); res.Delta = R2(res.Delta); res.DeltaPct = R1(res.DeltaPct);
                res.AvgBasket = R2(res.AvgBasket); res.PrevAvgBasket = R2(res.PrevAvgBasket);
                res.VolumeEffect = R2(res.VolumeEffect); res.BasketEffect = R2(res.BasketEffect);
                res.Returns = R2(res.Returns); res.PrevReturns = R2(res.PrevReturns);
                return res;
            }
        }
        /// <summary>
        /// Puts the sign in front of N of the absolute value, using "+" for zero and the Unicode
        /// minus "−" for negatives.
        /// </summary>
        static string SgN(double v) => (v >= 0 ? "+" : "−") + N(Math.Abs(v));

        /// <summary>الرشّاحات المتراكمة: مستوى التفكيك الحالي (من الطلب) تحتها كل رشّاحات المستكشف.</summary>
        static List<LormetroAnaDrillFilter> StackFilters(LormetroAnaDrillRequest req)
        {
            // The request's own level always comes first in the stack; an empty or null kind
            // becomes "all".
            var kind = (req.Kind ?? "").Trim().ToLowerInvariant();
            var list = new List<LormetroAnaDrillFilter> { new LormetroAnaDrillFilter { Kind = kind == "" ? "all" : kind, Id = req.Id, Id2 = req.Id2, Key = req.Key, Type = req.Type } };
            // Each filter is copied with a trimmed, lower-cased kind instead of being changed in
            // place. Null entries and entries with a blank kind are dropped.
            foreach (var f in req.Filters ?? new List<LormetroAnaDrillFilter>())
                if (f != null && !string.IsNullOrWhiteSpace(f.Kind)) list.Add(new LormetroAnaDrillFilter { Kind = f.Kind.Trim().ToLowerInvariant(), Id = f.Id, Id2 = f.Id2, Key = f.Key, Type = f.Type });
            return list;
        }

        static string DimLabel(Ctx c, string dim)
        {
            switch (dim)
            {
                case "branch": return c.L("الفرع", "Branch");
                case "delegate": return c.L("المندوب", "Delegate");
                case "user": return c.L("المستخدم", "User");
                case "customer": return c.L("العميل", "Customer");
                case "group": return c.L("المجموعة", "Category");
                case "item": return c.L("المادة", "Item");
                case "paykind": return c.L("طريقة البيع", "Sale kind");
                case "month": return c.L("الشهر", "Month");
                case "day": return c.L("اليوم", "Day");
                case "dow": return c.L("يوم الأسبوع", "Day of week");
                case "hour": return c.L("الساعة", "Hour");
                case "band": return c.L("شريحة الخصم", "Discount band");
                // Unknown dimension keys are returned unchanged as their own label.
                default: return dim;
            }
        }

        static string ExplainText(Ctx c, LormetroAnaExplainDim d, LormetroAnaExplainResult res)
        {
            // Nothing is explained when the total change is within RecEps or the dimension kept no
            // rows.
            if (Math.Abs(res.Delta) < RecEps || d.Rows.Count == 0) return c.L("لا تغيّر يُفسَّر.", "No change to explain.");
            bool down = res.Delta < 0;
            // Drivers are rows moving in the same direction as the total change, taken in d.Rows
            // order (already sorted by absolute delta), up to three.
            var drivers = d.Rows.Where(x => (x.Delta < 0) == down && Math.Abs(x.Delta) > RecEps).Take(3).ToList();
            // Offsets are rows moving against the total, up to two; rows whose delta is within
            // RecEps are excluded from both lists.
            var offsets = d.Rows.Where(x => (x.Delta < 0) != down && Math.Abs(x.Delta) > RecEps).OrderByDescending(x => Math.Abs(x.Delta)).Take(2).ToList();
            // A row that is both lost and new is labelled lost.
            Func<LormetroAnaExplainRow, string> fmt = x => x.Name + " (" + (x.Delta >= 0 ? "+" : "−") + N(Math.Abs(x.Delta)) + (x.IsLost ? c.L("، مفقود", ", lost") : (x.IsNew ? c.L("، جديد", ", new") : "")) + ")";
            string t = "";
            if (drivers.Count > 0)
                t += c.L((down ? "صنع التراجع: " : "صنع النمو: ") + string.Join("، ", drivers.Select(fmt)) + " = " + P(Math.Min(999, drivers.Sum(x => Math.Abs(x.Delta)) / Math.Abs(res.Delta) * 100)) + " من التغيّر.",
                         (down ? "Drove the decline: " : "Drove the growth: ") + string.Join(", ", drivers.Select(fmt)) + " = " + P(Math.Min(999, drivers.Sum(x => Math.Abs(x.Delta)) / Math.Abs(res.Delta) * 100)) + " of the change.");
            if (offsets.Count > 0)
                t += c.L(" عوّض عكسه: " + string.Join("، ", offsets.Select(fmt)) + ".", " Offset it: " + string.Join(", ", offsets.Select(fmt)) + ".");
            // The lost and new sentences use counts over all rows, not only the displayed ones.
            if (d.Lost > 0) t += c.L(" " + d.Lost + " " + (d.Lost == 1 ? "مفتاح غاب" : "مفاتيح غابت") + " عن الفترة الحالية (" + N(d.LostNet) + ").", " " + d.Lost + " key(s) absent this period (" + N(d.LostNet) + ").");
            if (d.New > 0) t += c.L(" " + d.New + " جديد (" + N(d.NewNet) + ").", " " + d.New + " new (" + N(d.NewNet) + ").");
            return t.Trim();
        }

        /// <summary>أرقام تُلتقط: النمو/التراجع وهل القيمة بفعل الحجم أم متوسط الفاتورة، المرتجعات،
        /// البُعد الأكثر تفسيراً، أكبر مساهم، العملاء المفقودون — مع توصيات فعلية.</summary>
        static void ExplainFindings(LormetroAnaExplainResult x, Ctx c)
        {
            var f = x.Findings; var recs = x.Recs;
            Action<string, string, string> add = (sev, ar, en) => f.Add(new LormetroAnaFinding { Sev = sev, Text = c.L(ar, en) });
            Action<string, string> rec = (ar, en) => recs.Add(c.L(ar, en));
            // A previous net within RecEps yields a single info finding and overwrites Sub; no
            // recommendations are added.
            if (Math.Abs(x.PrevNet) < RecEps)
            {
                add("info", "لا مبيعات في الفترة السابقة فلا تفكيك.", "No sales in the previous period, so nothing to decompose.");
                x.Sub = c.L("لا سابقة", "No previous period");
                return;
            }
            bool down = x.Delta < 0;
            // Changes under 5% in absolute percent are graded info whatever their direction.
            add(Math.Abs(x.DeltaPct) < 5 ? "info" : (down ? "bad" : "good"),
                (down ? "تراجع " : "نمو ") + N(Math.Abs(x.Delta)) + " (" + P(Math.Abs(x.DeltaPct)) + "): من " + N(x.PrevNet) + " إلى " + N(x.Net) + ".",
                (down ? "Down " : "Up ") + N(Math.Abs(x.Delta)) + " (" + P(Math.Abs(x.DeltaPct)) + "): from " + N(x.PrevNet) + " to " + N(x.Net) + ".");
            x.Sub = c.L((down ? "تراجع " : "نمو ") + N(Math.Abs(x.Delta)) + " · " + P(Math.Abs(x.DeltaPct)) + " عن الفترة السابقة", (down ? "Down " : "Up ") + N(Math.Abs(x.Delta)) + " · " + P(Math.Abs(x.DeltaPct)) + " vs the previous period");
            // The volume and basket split is reported only when the previous period had invoices,
            // since the volume effect is scaled by the previous average invoice.
            if (x.PrevInvoices > 0 && Math.Abs(x.Delta) > RecEps)
            {
                bool volByCount = Math.Abs(x.VolumeEffect) >= Math.Abs(x.BasketEffect);
                add("info", "التغيّر من " + (volByCount ? "عدد الفواتير" : "قيمة الفاتورة") + " أكثر: أثر العدد " + SgN(x.VolumeEffect) + " (" + x.PrevInvoices + " ← " + x.Invoices + " فاتورة) وأثر القيمة " + SgN(x.BasketEffect) + " (متوسط الفاتورة " + N(x.PrevAvgBasket) + " ← " + N(x.AvgBasket) + ").",
                    "The change comes more from " + (volByCount ? "invoice count" : "basket value") + ": count effect " + SgN(x.VolumeEffect) + " (" + x.PrevInvoices + " → " + x.Invoices + " invoices), basket effect " + SgN(x.BasketEffect) + " (average invoice " + N(x.PrevAvgBasket) + " → " + N(x.AvgBasket) + ").");
            }
            // The change in returns is reported only when both periods have returns and it reaches
            // the larger of 500 and 20% of the absolute total change; a change of 10000 needs a
            // 2000 shift.
            if (x.Returns > RecEps && x.PrevReturns > RecEps && Math.Abs(x.Returns - x.PrevReturns) >= Math.Max(500, Math.Abs(x.Delta) * 0.2))
                add(x.Returns > x.PrevReturns ? "warn" : "good", "المرتجعات " + (x.Returns > x.PrevReturns ? "ارتفعت" : "انخفضت") + " من " + N(x.PrevReturns) + " إلى " + N(x.Returns) + ".", "Returns " + (x.Returns > x.PrevReturns ? "rose" : "fell") + " from " + N(x.PrevReturns) + " to " + N(x.Returns) + ".");
            var best = x.Dims.FirstOrDefault(d => d.Dim == x.BestDim);
            // A dimension counts as explanatory once its top three contributions reach 40% of the
            // change.
            if (best != null && best.TopShare >= 40)
            {
                add("info", "البُعد الأكثر تفسيراً: " + best.Label + " (أكبر 3 مساهمات = " + P(best.TopShare) + " من التغيّر). " + best.Text,
                    "Most explanatory dimension: " + best.Label + " (top 3 contributions = " + P(best.TopShare) + " of the change). " + best.Text);
                // The start-here recommendation is added only for a decline, naming the largest
                // row that also declined.
                var top = best.Rows.FirstOrDefault(r => (r.Delta < 0) == down);
                if (top != null && down) rec("ابدأ بـ" + top.Name + ": افتح تفاصيله (انقر الصف) وقارن عملاءه ومواده بالفترة السابقة.", "Start with " + top.Name + ": open its details (click the row) and compare its customers and items with the previous period.");
            }
            else if (best != null)
                add("info", "التغيّر موزَّع على كثيرين ولا يفسّره بُعد واحد (أفضل بُعد " + best.Label + " بحصة " + P(best.TopShare) + ").", "The change is spread across many keys; no single dimension explains it (best " + best.Label + " at " + P(best.TopShare) + ").");
            var cust = x.Dims.FirstOrDefault(d => d.Dim == "customer");
            // The lost-customer warning needs lost customers whose previous net reaches the larger
            // of 1000 and 25% of the absolute change.
            if (cust != null && cust.Lost > 0 && Math.Abs(cust.LostNet) >= Math.Max(1000, Math.Abs(x.Delta) * 0.25))
            {
                add("warn", cust.Lost + " عميلاً اشتروا في الفترة السابقة (" + N(cust.LostNet) + ") ولم يشتروا في هذه.", cust.Lost + " customers who bought in the previous period (" + N(cust.LostNet) + ") did not buy in this one.");
                rec("راجع العملاء المفقودين في صفوف بُعد «العميل» (علامة «مفقود») وتواصل مع أكبرهم.", "Review the lost customers in the Customer rows (marked lost) and contact the largest.");
            }
            // The fallback ensures a non-empty recommendation list whenever the function gets past
            // the no-previous-sales check.
            if (recs.Count == 0) rec(down ? "افتح البُعد الأكثر تفسيراً وانقر أكبر مساهم للنزول إلى فواتيره." : "ثبّت ما نجح: أكبر المساهمين في النمو يستحقون المتابعة.", down ? "Open the most explanatory dimension and click the largest contributor to reach its invoices." : "Lock in what worked: the largest growth contributors deserve follow-up.");
        }
    }
}
