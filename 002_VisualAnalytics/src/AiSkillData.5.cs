/*
 * Turns per-item stock analysis rows into findings for three stock skills: dead stock, purchase
 * price spikes and reorder needs. Each skill reads its thresholds through the p lookup. Where the
 * base bs has enough history for an item, dead stock and price spikes judge it against its own
 * sale rhythm or usual price instead of the fixed limit, and add to run.Excluded when the fixed
 * rule would have flagged it. The aging part reads party cards and daily debit and credit sums
 * from SQL, lays each open balance against the newest days, then AgSplit ages those amounts from
 * the AgRef date and AgingCardRaw turns the overdue part into a finding. Small readers turn DBNull
 * columns into defaults, and formatters render numbers in the invariant culture and Arabic counted
 * nouns.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics
{
    // Numeric fact layers that feed the skills: inventory analytics and
    // customer and supplier balances aged against their terms.
    public static partial class AiSkillData
    {
        // ── Stock skills ─────────────────────────────────────────────────
        private static List<Raw> DeadSkill(Ctx c, List<StkAnaRow> rows, Func<string, double> p, AiSkillBase.Base bs, AiSkRun run)
        {
            // Each setting is clamped so that a zero or negative value cannot disable the test:
            // days and mindays are at least 1, mult is at least 1 and min is never negative. The
            // int cast then truncates, so 45.7 becomes 45.
            int days = (int)Math.Max(1, p("days"));
            double min = Math.Max(0, p("min"));
            double mult = Math.Max(1, p("mult"));
            double mindays = Math.Max(1, p("mindays"));
            var res = new List<Raw>();
            foreach (var r in rows)
            {
                // Stock in transit is taken off the balance. For example, balance 10 with 4 in
                // transit leaves 6. Negative transit counts as zero, and the result never drops
                // below zero.
                var bal = Math.Max(0, r.Balance - Math.Max(0, r.TransitQty));
                // Rows with nothing usable on hand are skipped, and so are rows whose DaysNoSale
                // is negative.
                if (bal <= 0.001 || r.DaysNoSale < 0) continue;
                // A raw item that is being consumed is not treated as dead, even when it has no
                // sales.
                if (r.IsRaw && r.ConsQty > 0.001) continue;
                // Negative cost counts as zero, so such a value then fails the 0.005 test below.
                var val = bal * Math.Max(0, r.Cost);
                if (val < min || val <= 0.005) continue;
                // An item with a sale rhythm of its own (at least four sale
                // days) is judged by its usual and longest gaps; one still
                // inside that limit which the fixed limit would have flagged
                // is counted as excluded.
                AiSkillBase.RhythmB rhythm = null;
                // When bs is null the call does not run, rhythm stays null and the fixed-limit
                // path is used. A missing item also leaves rhythm null.
                bs?.Rhythm.TryGetValue(r.Mid, out rhythm);
                Raw f;
                if (rhythm != null && rhythm.N >= 4)
                {
                    // The limit is the largest of mindays, mult times the median gap, and one more
                    // than the longest earlier gap, rounded up and capped at 365. For example,
                    // mult 3, MedGap 7, MaxGap 40 and mindays 30 give max(30, 21, 41) = 41 days.
                    var dayLimit = (int)Math.Min(365, Math.Ceiling(Math.Max(mindays, Math.Max(mult * rhythm.MedGap, rhythm.MaxGap + 1))));
                    if (r.DaysNoSale < dayLimit)
                    {
                        // An item under both limits is simply dropped. One past the fixed days but
                        // under its own limit is counted in run.Excluded instead.
                        if (r.DaysNoSale < days) continue;
                        run.Excluded++;
                        continue;
                    }
                    // Severity rises to warn at twice the item's own limit, so 82 days for a limit
                    // of 41.
                    var sev = r.DaysNoSale >= dayLimit * 2 ? "warn" : "info";
                    f = ItemRaw(c, r, sev, val,
                        c.L("تُباع عادةً كل " + EveryAr(rhythm.MedGap) + " (الوسيط في " + SaleDaysAr(rhythm.N) + ") وأطول انقطاع سابق " + DaysAr(rhythm.MaxGap) + "، ولم تُبع منذ " + DaysAr(r.DaysNoSale) + " ورصيدها " + N2(bal) + " بقيمة " + N2(val) + " بالكلفة.",
                            "Usually sells every " + N0(rhythm.MedGap) + " days (median over " + rhythm.N + " sale days) and its longest earlier gap was " + N0(rhythm.MaxGap) + " days, but it has not sold for " + r.DaysNoSale + " days with " + N2(bal) + " in stock worth " + N2(val) + " at cost."));
                    // Measured marks a finding that was judged against the item's own history
                    // rather than the fixed setting.
                    f.Measured = true;
                    f.Facts.Add(F(c.L("فاصل البيع المعتاد (الوسيط)", "Usual gap between sales (median)"), c.L(DaysAr(rhythm.MedGap), DaysEn(rhythm.MedGap))));
                    f.Facts.Add(F(c.L("أطول انقطاع سابق", "Longest earlier gap"), c.L(DaysAr(rhythm.MaxGap), DaysEn(rhythm.MaxGap))));
                    f.Facts.Add(F(c.L("أيام البيع في المعتاد", "Sale days in the normal"), rhythm.N.ToString(CultureInfo.InvariantCulture)));
                    f.Facts.Add(F(c.L("الانقطاع الذي يُعدّ ركوداً لها", "Gap that counts as dead for it"), c.L(DaysAr(dayLimit), DaysEn(dayLimit))));
                }
                else
                {
                    // Fixed-limit path, used when there is no base or the item has fewer than four
                    // sale days.
                    if (r.DaysNoSale < days) continue;
                    // With days 90, warn starts at 180 days without a sale.
                    var sev = r.DaysNoSale >= days * 2 ? "warn" : "info";
                    f = ItemRaw(c, r, sev, val,
                        c.L("لم تُبع منذ " + DaysAr(r.DaysNoSale) + " ورصيدها " + N2(bal) + " بقيمة " + N2(val) + " بالكلفة.",
                            "Not sold for " + r.DaysNoSale + " days with " + N2(bal) + " in stock worth " + N2(val) + " at cost."));
                }
                // These two facts are added on both paths, after any rhythm facts.
                f.Facts.Add(F(c.L("أيام بلا بيع", "Days without a sale"), r.DaysNoSale.ToString(CultureInfo.InvariantCulture)));
                f.Facts.Add(F(c.L("القيمة المجمّدة", "Tied value"), N2(val)));
                res.Add(f);
            }
            return res;
        }

        // The base's own usual purchase price for an item replaces the fixed
        // percentage trigger when one exists (at least four purchases). With
        // no usual price, the percentage rise over the previous price decides.
        private static List<Raw> PriceSpikeSkill(Ctx c, List<StkAnaRow> rows, Func<string, double> p, AiSkillBase.Base bs, AiSkRun run)
        {
            // pct and z are at least 1 and min is never negative, so every trigger needs some real
            // rise.
            double pct = Math.Max(1, p("pct"));
            double z = Math.Max(1, p("z"));
            double min = Math.Max(0, p("min"));
            var res = new List<Raw>();
            // Items with no last purchase price are never considered.
            foreach (var r in rows.Where(r => r.LastBuyPrice > 0.0001))
            {
                // The fixed percentage rule needs a recorded change and a positive previous price.
                // It decides the fallback path and also whether a within-pattern item counts as
                // excluded.
                bool rise = r.HasBuyChange && r.PrevBuyPrice > 0.0001 && r.BuyChangePct >= pct;
                AiSkillBase.PriceB pb = null;
                bs?.Price.TryGetValue(r.Mid, out pb);
                // Quantity used to weigh the impact: stock on hand, or the purchased quantity when
                // nothing is on hand. It is later raised to at least 1 unit.
                var base_ = r.Balance > 0.001 ? r.Balance : Math.Max(0, r.BuyQty);
                // The below-sale-price check only applies when c.Profit is set and a sale price
                // exists.
                bool underSale = c.Profit && r.SalePrice > 0.0001 && r.LastBuyPrice >= r.SalePrice;
                Raw f;
                // The own-pattern path needs at least four purchases and a positive median price.
                if (pb != null && pb.N >= 4 && pb.Med > 0.0001)
                {
                    var over = (r.LastBuyPrice - pb.Med) / pb.Med * 100;
                    // With no recorded spread its own level sets the scale:
                    // 2% of the usual price.
                    var scale = Math.Max(pb.Rsd, pb.Med * 0.02);
                    // Distance in units of the usual spread. For example, Med 100, Rsd 1 and last
                    // 110 give scale max(1, 2) = 2, so over is 10% and sigma is 5.
                    var sigma = (r.LastBuyPrice - pb.Med) / scale;
                    // A flag needs both conditions: at least 5% above the median and at least z
                    // spreads. A last price of 104 gives over 4%, so the item stays within its
                    // pattern however large sigma is.
                    if (over < 5 || sigma < z)
                    {
                        // Within its own pattern: counted as excluded when
                        // the percentage rule would have flagged it.
                        if (!rise) continue;
                        run.Excluded++;
                        continue;
                    }
                    // Impact is the excess per unit times the quantity. For example, (110 − 100) ×
                    // 20 = 200.
                    var val = (r.LastBuyPrice - pb.Med) * Math.Max(1, base_);
                    if (val < min) continue;
                    // The finding is bad when the buy price has reached the sale price or sigma is
                    // at least twice z. Otherwise it is warn.
                    f = ItemRaw(c, r, underSale || sigma >= z * 2 ? "bad" : "warn", val,
                        c.L("آخر سعر شراء " + N2(r.LastBuyPrice) + " مقابل سعرها المعتاد " + N2(pb.Med) + " (الوسيط في " + BuysAr(pb.N) + (pb.Rsd >= 0.005 ? "، وتذبذبه المعتاد ±" + N2(pb.Rsd) : "، والسعر ثابت فيها") + "): أعلى بـ" + Pc(over) + (pb.Rsd >= 0.005 ? "، أي " + N1(sigma) + " × تذبذبها" : "") + (underSale ? "، وهو أعلى من متوسط سعر البيع " + N2(r.SalePrice) : "") + (over >= 200 ? ". قد يكون الإدخال بوحدة أخرى" : "") + ". تأكد من الإدخال أو راجع المورد.", "Last purchase price " + N2(r.LastBuyPrice) + " against its usual " + N2(pb.Med) + " (median of " + pb.N + " purchases, usual volatility ±" + N2(pb.Rsd) + "): " + Pc(over) + " higher, " + N1(sigma) + " times its volatility" + (underSale ? ", above the average sale price " + N2(r.SalePrice) : "") + (over >= 200 ? ". It may have been entered in another unit" : "") + ". Check the entry or review the supplier."));
                    // Marks this finding as judged against the item's own price history.
                    f.Measured = true;
                    f.Facts.Add(F(c.L("السعر المعتاد (الوسيط)", "Usual price (median)"), N2(pb.Med)));
                    f.Facts.Add(F(c.L("التذبذب المعتاد", "Usual volatility"), "±" + N2(pb.Rsd)));
                    f.Facts.Add(F(c.L("مشتريات في المعتاد", "Purchases in the normal"), pb.N.ToString(CultureInfo.InvariantCulture)));
                    f.Facts.Add(F(c.L("أضعاف التذبذب", "Times the volatility"), N1(sigma)));
                    f.Facts.Add(F(c.L("آخر سعر", "Last price"), N2(r.LastBuyPrice) + (string.IsNullOrEmpty(r.LastBuy) ? "" : "  " + r.LastBuy)));
                    // The previous price is shown only when a buy change was recorded.
                    if (r.HasBuyChange) f.Facts.Add(F(c.L("السعر السابق", "Previous price"), N2(r.PrevBuyPrice) + (string.IsNullOrEmpty(r.PrevBuyDate) ? "" : "  " + r.PrevBuyDate)));
                }
                else
                {
                    // Fallback path, used when there is no usual price: only the percentage rule
                    // can flag.
                    if (!rise) continue;
                    // The absolute price difference weighs the impact. For example, previous 50,
                    // last 80 and quantity 10 give 300.
                    var val = Math.Abs(r.LastBuyPrice - r.PrevBuyPrice) * Math.Max(1, base_);
                    if (val < min) continue;
                    // The finding is bad when the buy price has reached the sale price or the rise
                    // is at least twice pct.
                    f = ItemRaw(c, r, underSale || r.BuyChangePct >= pct * 2 ? "bad" : "warn", val,
                        c.L("آخر سعر شراء " + N2(r.LastBuyPrice) + " مقابل " + N2(r.PrevBuyPrice) + " قبله (+" + Pc(r.BuyChangePct) + ")" + (underSale ? "، وهو أعلى من متوسط سعر البيع " + N2(r.SalePrice) : "") + (r.BuyChangePct >= 200 ? ". قد يكون الإدخال بوحدة أخرى" : "") + ". تأكد من الإدخال أو راجع المورد.", "Last purchase price " + N2(r.LastBuyPrice) + " against " + N2(r.PrevBuyPrice) + " before it (+" + Pc(r.BuyChangePct) + ")" + (underSale ? ", above the average sale price " + N2(r.SalePrice) : "") + (r.BuyChangePct >= 200 ? ". It may have been entered in another unit" : "") + ". Check the entry or review the supplier."));
                    f.Facts.Add(F(c.L("السعر السابق", "Previous price"), N2(r.PrevBuyPrice) + (string.IsNullOrEmpty(r.PrevBuyDate) ? "" : "  " + r.PrevBuyDate)));
                    f.Facts.Add(F(c.L("آخر سعر", "Last price"), N2(r.LastBuyPrice) + (string.IsNullOrEmpty(r.LastBuy) ? "" : "  " + r.LastBuy)));
                    f.Facts.Add(F(c.L("الزيادة", "Increase"), Pc(r.BuyChangePct)));
                }
                // The supplier and sale-price facts below are added on both paths.
                if (!string.IsNullOrEmpty(r.LastSupplier)) f.Facts.Add(F(c.L("آخر مورد", "Last supplier"), r.LastSupplier));
                if (!string.IsNullOrEmpty(r.BestSupplier) && r.BestPrice > 0) f.Facts.Add(F(c.L("أرخص مورد في الفترة", "Cheapest supplier in the period"), r.BestSupplier + "  " + N2(r.BestPrice)));
                if (c.Profit && r.SalePrice > 0) f.Facts.Add(F(c.L("متوسط سعر البيع", "Average sale price"), N2(r.SalePrice)));
                res.Add(f);
            }
            return res;
        }

        /// <summary>
        /// Uses no base. It takes only rows with status out or reorder that have both a suggested
        /// quantity and a positive daily demand.
        /// </summary>
        private static List<Raw> ReorderSkill(Ctx c, List<StkAnaRow> rows, Func<string, double> p)
        {
            double min = Math.Max(0, p("min"));
            var res = new List<Raw>();
            foreach (var r in rows.Where(r => (r.Status == "out" || r.Status == "reorder") && r.OrderQty > 0.001 && r.DailyDemand > 0))
            {
                // The order is valued at the sale price when one exists, otherwise at cost. A
                // negative value counts as zero.
                double u = r.SalePrice > 0 ? r.SalePrice : r.Cost;
                double val = r.OrderQty * Math.Max(0, u);
                // A min of zero sets no floor at all.
                if (min > 0 && val < min) continue;
                // Out of stock is bad and below the reorder point is warn.
                var f = ItemRaw(c, r, r.Status == "out" ? "bad" : "warn", val,
                    r.Status == "out"
                        ? c.L("نفدت ولها طلب يومي " + N2(r.DailyDemand) + "؛ اطلب " + N2(r.OrderQty) + (r.OrderValue > 0 ? " بكلفة " + N2(r.OrderValue) : "") + ".", "Out of stock with a daily demand of " + N2(r.DailyDemand) + "; order " + N2(r.OrderQty) + (r.OrderValue > 0 ? " costing " + N2(r.OrderValue) : "") + ".")
                        : c.L("الرصيد " + N2(r.Balance) + " نزل عن نقطة إعادة الطلب " + N2(r.Rop) + "؛ اطلب " + N2(r.OrderQty) + (r.OrderValue > 0 ? " بكلفة " + N2(r.OrderValue) : "") + ".", "Balance " + N2(r.Balance) + " is below the reorder point " + N2(r.Rop) + "; order " + N2(r.OrderQty) + (r.OrderValue > 0 ? " costing " + N2(r.OrderValue) : "") + "."));
                f.Facts.Add(F(c.L("الطلب اليومي", "Daily demand"), N2(r.DailyDemand)));
                f.Facts.Add(F(c.L("نقطة إعادة الطلب", "Reorder point"), N2(r.Rop)));
                f.Facts.Add(F(c.L("الكمية المقترحة", "Suggested quantity"), N2(r.OrderQty)));
                // The order cost fact is always added, even at zero, while the text mentions the
                // cost only when it is positive.
                f.Facts.Add(F(c.L("كلفة الطلب", "Order cost"), N2(r.OrderValue)));
                if (r.Committed > 0.001) f.Facts.Add(F(c.L("محجوز لطلبيات مفتوحة", "Committed to open orders"), N2(r.Committed)));
                if (!string.IsNullOrEmpty(r.LastSupplier)) f.Facts.Add(F(c.L("آخر مورد", "Last supplier"), r.LastSupplier));
                res.Add(f);
            }
            return res;
        }

        // ── Readers and formatting helpers ───────────────────────────────
        private static SqlCommand Cmd(SqlConnection conn, string sql, Ctx c)
        {
            // @f and @t1 are always bound, while @b is added only for a positive branch. SQL
            // passed here must therefore use @b only under that condition. The timeout is in
            // seconds.
            var cmd = new SqlCommand(sql, conn) { CommandTimeout = 300 };
            cmd.Parameters.Add(new SqlParameter("@f", System.Data.SqlDbType.DateTime) { Value = c.From });
            cmd.Parameters.Add(new SqlParameter("@t1", System.Data.SqlDbType.DateTime) { Value = c.To1 });
            if (c.Branch > 0) cmd.Parameters.AddWithValue("@b", c.Branch);
            return cmd;
        }

        /// <summary>
        /// A null value becomes an empty string, so fact values are never null.
        /// </summary>
        private static AiSkFact F(string l, string v) { return new AiSkFact { L = l, V = v ?? "" }; }

        /// <summary>
        /// The readers map DBNull to "", 0 or null. S also trims the text.
        /// </summary>
        private static string S(System.Data.IDataRecord r, string c) { return r[c] is DBNull ? "" : Convert.ToString(r[c]).Trim(); }
        private static int I(System.Data.IDataRecord r, string c) { return r[c] is DBNull ? 0 : Convert.ToInt32(r[c]); }
        private static double D(System.Data.IDataRecord r, string c) { return r[c] is DBNull ? 0 : Convert.ToDouble(r[c]); }
        private static DateTime? Dt(System.Data.IDataRecord r, string c) { return r[c] is DBNull ? (DateTime?)null : Convert.ToDateTime(r[c]); }
        /// <summary>
        /// Prefixes a left-to-right mark so that codes keep their direction inside Arabic text.
        /// Null or empty input is returned unchanged.
        /// </summary>
        private static string Ltr(string s) { return string.IsNullOrEmpty(s) ? s : "\u200E" + s; }
        private static string Iso(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Rounds to whole numbers with comma grouping. For example, 1234.6 becomes "1,235".
        /// </summary>
        private static string N0(double v) { return v.ToString("#,##0", CultureInfo.InvariantCulture); }

        // Arabic number agreement: 1 and 2 have their own forms without a
        // number, 3-10 take the plural, 11-99 the accusative singular and
        // the rest the plain singular.
        private static string Cnt(double v, string one, string two, string few, string many, string single)
        {
            // The count is rounded first and the form is chosen from the last two digits. For
            // example, 25 takes the many form, 103 the few form, and 100 or 0 the single form. A
            // negative count also falls to the single form.
            long n = (long)Math.Round(v);
            if (n == 1) return one;
            if (n == 2) return two;
            long m = n % 100;
            string noun = (m >= 3 && m <= 10) ? few : (m >= 11 && m <= 99) ? many : single;
            return N0(n) + " " + noun;
        }
        /// <summary>
        /// A gap of one day or less returns the bare day noun without a number.
        /// </summary>
        private static string EveryAr(double n) { return Math.Round(n) <= 1 ? "يوم" : DaysAr(n); }
        private static string NotesAr(double n) { return Cnt(n, "ملاحظة واحدة", "ملاحظتين", "ملاحظات", "ملاحظة", "ملاحظة"); }
        private static string DaysAr(double n) { return Cnt(n, "يوم واحد", "يومين", "أيام", "يوماً", "يوم"); }
        private static string MonthsAr(double n) { return Cnt(n, "شهر واحد", "شهرين", "أشهر", "شهراً", "شهر"); }
        private static string TimesAr(double n) { return Cnt(n, "مرة واحدة", "مرتين", "مرات", "مرة", "مرة"); }
        private static string PairsAr(double n) { return Cnt(n, "زوج واحد", "زوجين", "أزواج", "زوجاً", "زوج"); }
        private static string DebtsAr(double n) { return Cnt(n, "دين واحد", "دينين", "ديون", "ديناً", "دين"); }
        private static string BuysAr(double n) { return Cnt(n, "عملية شراء واحدة", "عمليتي شراء", "عمليات شراء", "عملية شراء", "عملية شراء"); }
        private static string SaleDaysAr(double n) { return Cnt(n, "يوم بيع واحد", "يومي بيع", "أيام بيع", "يوم بيع", "يوم بيع"); }
        /// <summary>
        /// Only a rounded 1 is singular, so 0 gives "0 days".
        /// </summary>
        private static string DaysEn(double n) { long m = (long)Math.Round(n); return N0(m) + (m == 1 ? " day" : " days"); }
        /// <summary>
        /// N1 shows up to one decimal and N2 up to two, both with grouping. Pc shows one decimal
        /// without grouping.
        /// </summary>
        private static string N1(double v) { return v.ToString("#,##0.#", CultureInfo.InvariantCulture); }
        private static string N2(double v) { return v.ToString("#,##0.##", CultureInfo.InvariantCulture); }
        private static string Pc(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture) + "%"; }
        // Ages run from the window's end when that is behind today: aging a
        // period that is already closed from today's date would turn every
        // historical invoice into a stale debt.
        private static DateTime AgRef(Ctx c) { return c.To.Date < DateTime.Today ? c.To.Date : DateTime.Today; }

        // ---- Aging (customers and suppliers) -----------------------------
        // One pass over the card headers and one over the daily sums. The
        // open balance is debits less credits; it is laid against the newest
        // debit days (customers) or credit days (suppliers) first, and the
        // latest receipt or payment day is kept as the last payment.
        private static async System.Threading.Tasks.Task<AgOut> AgingCardsAsync(Ctx c, string connStr, bool withSup)
        {
            // The elapsed time is stored in outp.Ms on the early return as well as at the end.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var outp = new AgOut();
            // The same filter w is used by both queries, so the daily sums cover exactly the cards
            // that were read. With withSup, supplier cards are included along with customer cards
            // that have a credit term. The branch filter keeps cards with no branch as well as
            // cards in the chosen branch.
            string w = (withSup ? "c.AID > 0 AND (c.MType = 2 OR (c.MType = 1 AND ISNULL(c.CDays,0) > 0))"
                                : "c.AID > 0 AND c.MType = 1 AND ISNULL(c.CDays,0) > 0") + (c.Branch > 0 ? " AND (ISNULL(c.BranchId,0) = 0 OR c.BranchId = @b)" : "");
            // Keyed by AID: one AID can carry both a customer row and a supplier row.
            var cards = new Dictionary<int, AgCard>();
            using (var conn = new SqlConnection(connStr)) {
                await conn.OpenAsync().ConfigureAwait(false);
                string hq = @"SELECT c.AID, c.MType, ISNULL(c.CDays,0) AS CDays, ISNULL(c.MNo,'') AS MNo, ISNULL(c.ANa,'') AS ANa, ISNULL(c.ENa,'') AS ENa, ISNULL(NULLIF(c.Mobil,''), ISNULL(c.Phone,'')) AS Phone FROM tblCustSupp c WHERE " + w + " ORDER BY c.MID";
                using (var cmd = new SqlCommand(hq, conn) { CommandTimeout = 180 })
                {
                    // @b is always bound, even when w does not use it. Its value is 0 when there
                    // is no branch.
                    cmd.Parameters.Add("@b", System.Data.SqlDbType.Int).Value = c.Branch;
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // A negative term is read as 0.
                        int aid = I(r, "AID"); int mt = I(r, "MType"); int d = Math.Max(0, I(r, "CDays"));
                        // A type's fields are filled only while its term is still negative. Since
                        // read terms are at least 0, later rows of the same type for an AID cannot
                        // overwrite the first one in MID order.
                        AgCard k; if (!cards.TryGetValue(aid, out k)) cards[aid] = k = new AgCard();
                        // The name in the user's language is preferred, falling back to the other
                        // language when it is empty.
                        string an = S(r, "ANa").Trim(), en = S(r, "ENa").Trim(), nm = c.Ar ? (an != "" ? an : en) : (en != "" ? en : an);
                        if (mt == 1 && k.CustTerm < 0) { k.CustTerm = d; k.CNo = S(r, "MNo"); k.CName = nm; }
                        if (mt == 2 && k.SupTerm < 0) { k.SupTerm = d; k.SNo = S(r, "MNo"); k.SName = nm; k.SPhone = S(r, "Phone"); }
                    }
                }
                // With no cards, the daily query is not run at all.
                if (cards.Count == 0) { outp.Ms = sw.ElapsedMilliseconds; return outp; }
                // Sums per party and calendar day, truncating the time of day. Debits come from
                // Ttype 1 and credits from Ttype 2. Rc and Py flag days holding the listed
                // movement types. Only rows before @t1 count, so balances are as at the end of the
                // window.
                string dq = @"SELECT t.AID, DATEADD(day, DATEDIFF(day, 0, t.TDate), 0) AS D,
 SUM(CASE WHEN t.Ttype = 1 THEN ISNULL(t.LTotal,0) ELSE 0 END) AS Dr,
 SUM(CASE WHEN t.Ttype = 2 THEN ISNULL(t.LTotal,0) ELSE 0 END) AS Cr,
 MAX(CASE WHEN t.Ttype = 2 AND t.Mtype IN (7,9) THEN 1 ELSE 0 END) AS Rc,
 MAX(CASE WHEN t.Ttype = 1 AND t.Mtype IN (8,10) THEN 1 ELSE 0 END) AS Py
FROM tblTeacher t WHERE t.TDate < @t1 AND t.AID IN (SELECT c.AID FROM tblCustSupp c WHERE " + w + ") GROUP BY t.AID, DATEADD(day, DATEDIFF(day, 0, t.TDate), 0)";
                // Tuple items: the day, its debit, its credit, the receipt flag and the payment
                // flag.
                var byA = new Dictionary<int, List<Tuple<DateTime, double, double, bool, bool>>>();
                using (var cmd = new SqlCommand(dq, conn) { CommandTimeout = 300 })
                {
                    cmd.Parameters.Add("@b", System.Data.SqlDbType.Int).Value = c.Branch;
                    cmd.Parameters.Add("@t1", System.Data.SqlDbType.DateTime).Value = c.To1;
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        int aid = I(r, "AID");
                        List<Tuple<DateTime, double, double, bool, bool>> l;
                        if (!byA.TryGetValue(aid, out l)) byA[aid] = l = new List<Tuple<DateTime, double, double, bool, bool>>();
                        l.Add(Tuple.Create(((DateTime)r["D"]).Date, D(r, "Dr"), D(r, "Cr"), I(r, "Rc") == 1, I(r, "Py") == 1));
                    }
                }
                foreach (var kv in byA) {
                    // Sums for AIDs that are not in cards are ignored.
                    AgCard a; if (!cards.TryGetValue(kv.Key, out a)) continue;
                    // Newest first, so the open balance is laid against the most recent days and
                    // older days count as settled.
                    var dys = kv.Value.OrderByDescending(z => z.Item1).ToList();
                    // The balance is rounded to two decimals before the sign test below.
                    double bal = Math.Round(dys.Sum(z => z.Item2) - dys.Sum(z => z.Item3), 2);
                    // A debit balance with a customer term makes kind 1. A credit balance on a
                    // card that has a supplier row makes kind 2. Anything else is dropped.
                    int kind = bal > 0.005 && a.CustTerm > 0 ? 1 : (bal < -0.005 && a.SupTerm >= 0 ? 2 : 0);
                    if (kind == 0) continue;
                    // Only suppliers carry a phone number.
                    var p = new AgParty { Aid = kv.Key, Kind = kind, Term = kind == 1 ? a.CustTerm : a.SupTerm, Bal = Math.Abs(bal), No = kind == 1 ? a.CNo : a.SNo, Name = kind == 1 ? a.CName : a.SName, Phone = kind == 1 ? "" : a.SPhone };
                    double bd = p.Bal;
                    // Allocation example: a balance of 150 against debit days of 100, 80 and 60,
                    // newest first, opens 100 and 50 and leaves the third day out. The loop goes
                    // on after the balance is used up, to find the last payment.
                    foreach (var dd in dys) {
                        // In newest-first order, the first flagged day is the latest receipt or
                        // payment.
                        if (!p.LastPay.HasValue && (kind == 1 ? dd.Item4 : dd.Item5)) p.LastPay = dd.Item1;
                        if (bd <= 0.005) continue;
                        double od = kind == 1 ? dd.Item2 : dd.Item3;
                        if (od <= 0.005) continue;
                        double a2 = Math.Min(od, bd); bd -= a2;
                        p.Open.Add(new KeyValuePair<DateTime, double>(dd.Item1, a2));
                    }
                    (kind == 1 ? outp.Cust : outp.Sup)[p.Aid] = p;
                }
            }
            outp.Ms = sw.ElapsedMilliseconds;
            return outp;
        }

        // Split one party's open amount at a term boundary: the part past it,
        // the part past twice it, the oldest open date and its age, and an
        // optional 0-30/30-60/60-90/90-180/+180 breakdown.
        private static void AgSplit(AgParty x, DateTime refD, int t, out double v, out double v2, out int oldest, out DateTime? oldDate, double[] bk)
        {
            // With no open amounts, oldest stays −1 and oldDate stays null.
            v = 0; v2 = 0; oldest = -1; oldDate = null;
            foreach (var kv in x.Open) {
                // Age in whole days from refD. Dates after refD count as age 0.
                int a = Math.Max(0, (refD - kv.Key).Days);
                // The tests are strict. For example, with term 30, ages 10, 45 and 70 holding 100,
                // 50 and 20 give v = 70, v2 = 20 and oldest = 70.
                if (a > t) v += kv.Value;
                if (a > 2 * t) v2 += kv.Value;
                if (a > oldest) { oldest = a; oldDate = kv.Key; }
                // bk needs at least five slots. Bucket edges are lower bounds, so an age of
                // exactly 30 goes to the second bucket.
                if (bk != null) bk[a < 30 ? 0 : a < 60 ? 1 : a < 90 ? 2 : a < 180 ? 3 : 4] += kv.Value;
            }
        }

        /// <summary>
        /// Returns null when the overdue amount is below min, so callers must skip null results.
        /// </summary>
        private static Raw AgingCardRaw(Ctx c, CustAnaRow x, AgParty cp, double min)
        {
            double v, v2; int oldest; DateTime? oldDate;
            AgSplit(cp, AgRef(c), cp.Term, out v, out v2, out oldest, out oldDate, null);
            if (v < min) return null;
            // Severity is bad for terms of 180 days or more, or when at least half the overdue
            // amount is past twice the term. The earlier example, 20 of 70, stays warn. The
            // finding is grouped by delegate when one is set.
            var f = new Raw { Sev = cp.Term >= 180 || v2 >= v * 0.5 ? "bad" : "warn", Key = "A" + x.Aid, Entity = "A" + x.Aid, Group = x.DelegId > 0 ? "D:" + x.DelegId : "", Code = x.No, Subject = x.Name, Impact = v,
                Text = c.L("مدة الدين في بطاقته " + DaysAr(cp.Term) + "، وعليه " + N2(v) + " تجاوزها من رصيد " + N2(x.Balance) + "، وعمر أقدمه " + DaysAr(oldest) + (x.LastPayDays >= 0 ? "، وآخر سداد قبل " + DaysAr(x.LastPayDays) : "، ولا سداد مسجّل") + ".", "The card's debt term is " + DaysEn(cp.Term) + ", and " + N2(v) + " of a " + N2(x.Balance) + " balance is past it, the oldest " + DaysEn(oldest) + " old" + (x.LastPayDays >= 0 ? "; last payment " + DaysEn(x.LastPayDays) + " ago" : "; no payment recorded") + ".") };
            // The shared customer facts go before the term-specific ones.
            CustFacts(c, x, f, v);
            f.Facts.Add(F(c.L("مدة الدين في البطاقة", "Debt term on the card"), c.L(DaysAr(cp.Term), DaysEn(cp.Term))));
            f.Facts.Add(F(c.L("المتأخر أكثر من ضعف المدة", "Past twice the term"), N2(v2)));
            // The oldest-date fact is shown only when the party had at least one open amount.
            if (oldDate.HasValue) f.Facts.Add(F(c.L("أقدم دين غير مسدّد", "Oldest unpaid debt"), Iso(oldDate.Value) + " (" + c.L(DaysAr(oldest), DaysEn(oldest)) + ")"));
            return f;
        }
    }
}
