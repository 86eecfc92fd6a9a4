/*
 * Turns vouchers, customer rows and stock rows into Raw findings: repeated same-amount vouchers
 * with one party, credit-limit breaches, overdue balances, negative stock, below-cost sales and
 * margins that fell from their usual level. Each skill reads its thresholds through the p lookup,
 * clamps them to a floor, and returns a list of Raw items, each with a severity, a key, an entity,
 * an impact, bilingual text from c.L and a list of facts. Customer findings share CustFacts and
 * item findings share ItemRaw, so their fact lists match. Measured is set when a finding is judged
 * against the party's or item's own pattern. Candidates that the pattern rules pass over are
 * counted in run.Excluded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Visual.Analytics
{
    public static partial class AiSkillData
    {
        /// <summary>
        /// Finds pairs of vouchers of the same family, party and amount that lie no more than days
        /// apart inside the period, and skips pairs that are part of a regular series.
        /// </summary>
        private static async Task<List<Raw>> DupPayAsync(SqlConnection conn, Ctx c, Dictionary<int, Acc> accs, Func<string, double> p, AiSkRun run)
        {
            // days is the largest gap in days for a pair, min is the smallest amount looked at
            // (never below 0.01), and recur is how many repeats make a series (0 turns series
            // handling off).
            int days = (int)Math.Max(0, p("days")); double min = Math.Max(0.01, p("min"));
            var recur = (int)Math.Max(0, p("recur"));
            var buckets = new List<Raw>();
            // Fam 1 is Mtype 7/9 with Ttype 2 and Fam 2 is Mtype 8/10 with Ttype 1. Lines are
            // summed per GID, so each result row is one whole voucher, with its earliest type,
            // date and number.
            const string sql = "SELECT t.GID, t.AID, CASE WHEN t.Mtype IN (7,9) THEN 1 ELSE 2 END AS Fam, " +
                "MIN(t.Mtype) Mt, MIN(t.TDate) D, SUM(t.Ltotal) V, MIN(t.MNo) MNo " +
                "FROM tblTeacher t WHERE t.IsOld = 0 AND ISNULL(t.GID,0) > 0 AND " +
                "((t.Mtype IN (7,9) AND t.Ttype = 2) OR (t.Mtype IN (8,10) AND t.Ttype = 1)) ";
            // Only the upper date bound goes into SQL, so earlier vouchers are read too. They help
            // find series, and the pair loop limits pairs to the period.
            string query = sql +
            " AND t.TDate < @t1" + BranchSql(c, "t.") + " AND t.AID IN (SELECT AID FROM tblCustSupp WHERE ISNULL(AID,0) > 0 AND ISNULL(MType,0) IN (1,2)) " +
              "GROUP BY t.GID, t.AID, CASE WHEN t.Mtype IN (7,9) THEN 1 ELSE 2 END";
            // Day numbers count from the fixed epoch, so a gap between two dates is a plain
            // integer difference. A voucher with no date gets day 0.
            var all = new List<Vch>(); var epoch = new DateTime(1900, 1, 1);
            using (var cmd = Cmd(conn, query, c))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    var d = Dt(r, "D");
                    all.Add(new Vch { Gid = I(r, "GID"), Aid = I(r, "AID"), Fam = I(r, "Fam"), Mt = I(r, "Mt"), D = d,
                        Day = d.HasValue ? (d.Value.Date - epoch).Days : 0, V = Math.Round(D(r, "V"), 2), MNo = S(r, "MNo") });
                }
            // from is inclusive and upto exclusive: a pair is kept only if both days are in [from,
            // upto).
            int from = (c.From - epoch).Days, upto = (c.To1 - epoch).Days;
            var confirmedPairs = new List<Tuple<Vch, Vch, string>>();
            // V is rounded to 2 decimals and written with the invariant culture, so amounts that
            // match to the cent share a key.
            foreach (var g in all.Where(v => v.V >= min).GroupBy(v => v.Fam + ":" + v.Aid + ":" + v.V.ToString(CultureInfo.InvariantCulture)))
            {
                // Sorting by day comes first so the inner loop can stop at the first partner that
                // is too far away. A group of one voucher has no pair.
                var one = g.OrderBy(v => v.Day).ThenBy(v => v.Gid).ToList(); if (one.Count < 2) continue;
                var per = one.GroupBy(v => v.Day).ToDictionary(gg => gg.Key, gg => gg.Count());
                var days0 = per.Keys.OrderBy(k => k).ToList();
                // typ is the median gap between consecutive distinct days. For days 10, 40, 43 and
                // 70 the gaps are 30, 3 and 27, so typ is 27. With fewer than two distinct days it
                // is -1.
                double typ = days0.Count >= 2 ? AiSkillBase.Median(days0.Skip(1).Select((_, k) => (double)(days0[k + 1] - days0[k])).ToList()) : -1;
                // With recur 3, the group above has 4 vouchers, so it counts as a series. Its typ
                // of 27 is above days = 7, so it is not a routine. The pair on days 40 and 43 is
                // kept, with a note saying "about every 27 days".
                bool daily = recur > 0 && one.Count >= recur;
                // A routine series repeats at about its own pair window or faster, so every close
                // pair in it is expected and is dropped further down.
                bool dailyRoutine = daily && days0.Count >= recur && typ >= 0 && typ <= days;
                for (int k = 0; k < one.Count; k++) for (int m = k + 1; m < one.Count; m++)
                    {
                        // one is sorted by day, so once this partner is more than days later,
                        // every later partner is too.
                        if (one[m].Day - one[k].Day > days) break;
                        if (one[k].Day < from || one[m].Day < from || one[k].Day >= upto || one[m].Day >= upto) continue;
                        // a always holds the lower GID, which keeps the key and the order of the
                        // two documents stable whatever their dates.
                        var a = one[k].Gid < one[m].Gid ? one[k] : one[m]; var b2 = one[k].Gid < one[m].Gid ? one[m] : one[k];
                        // Several vouchers of this amount on the same day, at least recur of them,
                        // are treated as a batch, not as a duplicate.
                        if (recur > 0 && one[k].Day == one[m].Day && per[one[k].Day] >= recur) { run.Excluded++; continue; }
                        if (dailyRoutine) { run.Excluded++; continue; }
                        // The note is added only for a series whose usual gap is wider than the
                        // window. Such a close pair breaks that rhythm, so it is still reported,
                        // with the note.
                        string nd = daily && typ > days
                            ? c.L("ضمن سلسلة دورية بالمبلغ نفسه (" + TimesAr(one.Count) + "، كل " + EveryAr(typ) + " تقريباً): سندان متقاربان خارج إيقاعها.", "Within a recurring series of the same amount (" + one.Count + " times, about every " + N0(typ) + " days): two vouchers close together, off its rhythm.")
                            : null;
                        confirmedPairs.Add(Tuple.Create(a, b2, nd));
                    }
            }
            // Only the 1000 largest pairs by amount are reported. Each one becomes a warning.
            foreach (var warn in confirmedPairs.OrderByDescending(p2 => p2.Item1.V).Take(1000)) { var a = warn.Item1; var b = warn.Item2;
                // Family 2 is worded as payments to the party, and family 1 as receipts from it.
                int aid = a.Aid; double v = a.V; bool isPay = a.Fam == 2;
                string t1 = (DocType(a.Mt, "", c.Ar) + " " + a.MNo).Trim();
                string t2 = (DocType(b.Mt, "", c.Ar) + " " + b.MNo).Trim();
                var raw = new Raw { Sev = "warn", Key = "G" + a.Gid + "-" + b.Gid, Entity = "A" + aid, Group = "F:" + a.Fam,
                    Code = AccNo(accs, aid), Subject = AccName(accs, aid, c.Ar), Impact = v, Measured = warn.Item3 != null,
                    Text = (isPay
                        ? c.L("دفعتان بالمبلغ نفسه " + N2(v) + " للطرف نفسه: " + t1 + " و" + t2 + ". تأكد أنها ليست دفعة مكررة.",
                              "Two payments of the same amount " + N2(v) + " to the same party: " + t1 + " and " + t2 + ". Check it is not a duplicate payment.")
                        : c.L("قبضان بالمبلغ نفسه " + N2(v) + " من الطرف نفسه: " + t1 + " و" + t2 + ". تأكد أنه ليس قبضاً مسجّلاً مرتين.",
                              "Two receipts of the same amount " + N2(v) + " from the same party: " + t1 + " and " + t2 + ". Check it was not recorded twice.")) + (warn.Item3 != null ? " " + warn.Item3 : "") }; // المفتاح لنسخة المستند نفسها (لا الطرف)
                raw.Facts.Add(F(c.L("الطرف", "Party"), AccNo(accs, aid) + " " + raw.Subject));
                raw.Facts.Add(F(c.L("المبلغ", "Amount"), N2(v)));
                raw.Facts.Add(F(c.L("المستند الأول", "First document"), t1 + "  " + (a.D.HasValue ? Iso(a.D.Value) : "")));
                raw.Facts.Add(F(c.L("المستند الثاني", "Second document"), t2 + "  " + (b.D.HasValue ? Iso(b.D.Value) : "")));
                // Days apart is shown as a positive number, even when the lower-GID voucher is the
                // later one.
                raw.Facts.Add(F(c.L("الفارق بالأيام", "Days apart"), Math.Abs(b.Day - a.Day).ToString(CultureInfo.InvariantCulture)));
                buckets.Add(raw); }
            return buckets;
        }

        /// <summary>
        /// Flags customers whose balance is over their credit limit by more than the pct tolerance.
        /// </summary>
        private static List<Raw> CreditSkill(Ctx c, List<CustAnaRow> rows, Func<string, double> p)
        {
            double pct = Math.Max(0, p("pct")), min = Math.Max(0, p("min"));
            var buckets = new List<Raw>();
            foreach (var x in rows)
            {
                // Customers with no limit (0.005 or less) are skipped. With limit 1000 and pct 10,
                // the balance must be above 1100.005 to be flagged.
                if (x.CreditLimit <= 0.005 || x.Balance <= x.CreditLimit * (1 + pct / 100.0) + 0.005) continue;
                // The excess is measured from the limit itself, not from the tolerance. A balance
                // of 1300 gives 300, and the row is dropped only if that is below min.
                double ex = x.Balance - x.CreditLimit; if (ex < min) continue;
                // It is bad when the excess reaches 20% of the limit (300 ≥ 200 in the example)
                // and warn otherwise. Salesman grouping uses D:id when the customer has one.
                var raw = new Raw { Sev = ex >= x.CreditLimit * 0.2 ? "bad" : "warn", Key = "A" + x.Aid, Entity = "A" + x.Aid, Group = x.DelegId>0 ? "D:" + x.DelegId : "",
                    Code = x.No, Subject = x.Name, Impact = ex,
                    Text = c.L("الرصيد " + N2(x.Balance) + " تجاوز حد الائتمان " + N2(x.CreditLimit) + " بـ" + N2(ex) + " (" + Pc(x.LimitUse) + " من الحد)" + (x.Overdue > 0.005 ? "، والمتأخر منه " + N2(x.Overdue) : "") + ".",
                            "Balance " + N2(x.Balance) + " is over the credit limit " + N2(x.CreditLimit) + " by " + N2(ex) + " (" + Pc(x.LimitUse) + " of the limit)" + (x.Overdue > 0.005 ? ", overdue " + N2(x.Overdue) : "") + ".") };
                CustFacts(c, x, raw); buckets.Add(raw);
            }
            return buckets;
        }

        /// <summary>
        /// Flags customers with old debt. It uses an aging card when ag has a term for the party,
        /// then the party's own payment pattern, and then a plain 90/180-day rule.
        /// </summary>
        private static List<Raw> AgingSkill(Ctx c, List<CustAnaRow> rows, Func<string, double> p, AiSkillBase.Base bs, AiSkRun run, AgOut ag)
        {
            // days of 180 or more switches the plain rule from over 90 days to over 180. mult and
            // mindays scale and floor the grace taken from the pattern.
            bool dst = p("days") >= 180; double min = Math.Max(0.01, p("min")), mult = Math.Max(1, p("mult")), mindays = Math.Max(15, p("mindays"));
            string ok = dst ? "180" : "90";
            var buckets = new List<Raw>();
            foreach (var x in rows)
            {
                if (x.Balance <= 0.005) continue;
                double old = dst ? x.A180 : x.Over90;
                AiSkillData.AgParty sp;
                // A party with a term in ag is left fully to AgingCardRaw, even when that returns
                // null, and none of the later rules run for it.
                if (ag != null && ag.Cust.TryGetValue(x.Aid, out sp) && sp.Term > 0)
                {
                    var cardRaw = AgingCardRaw(c, x, sp, min);
                    if (cardRaw != null) buckets.Add(cardRaw);
                    continue;
                }
                AiSkillBase.PayB pb = null; if (bs != null) bs.Pay.TryGetValue(x.Aid, out pb);
                // The pattern is used only when at least 3 paid debts give a median and the
                // remaining balance is split into age buckets.
                if (pb != null && pb.N >= 3 && x.AgeRem != null)
                {
                    // The grace is the largest of mindays, the credit term and mult times the
                    // median days to pay. With mindays 15, term 30, mult 2 and median 20 it is 40.
                    double grace = Math.Max(mindays, Math.Max(x.TermDays, mult * pb.Med));
                    // Each bucket is read as 15 days, so 40 days rounds up to bucket 3 and the
                    // grace becomes 45. The index is capped at the last bucket.
                    int from = Math.Min(x.AgeRem.Length - 1, (int)Math.Ceiling(grace / 15.0));
                    grace = from * 15;
                    // late sums the positive buckets from the grace onward. late2 sums those from
                    // twice the grace onward (bucket 6, or 90 days, in the example) and marks debt
                    // that is very late.
                    double late = 0, late2 = 0; int k2 = Math.Min(x.AgeRem.Length - 1, from * 2);
                    for (int k = from; k < x.AgeRem.Length; k++) { late += Math.Max(0, x.AgeRem[k]); if (k >= k2) late2 += Math.Max(0, x.AgeRem[k]); }
                    // A customer under min by their pattern, but whom the plain rule would have
                    // flagged, is counted as excluded.
                    if (late < min) { if (old >= min) run.Excluded++; continue; }
                    // It is bad when the grace is already 180 days or more, or when at least half
                    // of the late amount is twice past the grace.
                    var raw = new Raw { Sev = grace >= 180 || late2 >= late * 0.5 ? "bad" : "warn", Key = "A" + x.Aid, Entity = "A" + x.Aid,
                        Group = x.DelegId>0 ? "D:" + x.DelegId : "", Code = x.No, Subject = x.Name, Impact = late, Measured = true,
                        Text = c.L("يسدّد عادةً خلال " + DaysAr(pb.Med) + " (الوسيط في " + DebtsAr(pb.N) + " سدّدها)، وعليه " + N2(late) + " أقدم من " + DaysAr(grace) + " من رصيد " + N2(x.Balance) + (x.LastPayDays >= 0 ? "، وآخر سداد قبل " + DaysAr(x.LastPayDays) : "، ولا سداد مسجّل") + ".",
                                "Usually pays within " + N0(pb.Med) + " days (median of " + pb.N + " invoices paid), and owes " + N2(late) + " older than " + N0(grace) + " days of a " + N2(x.Balance) + " balance" + (x.LastPayDays >= 0 ? "; last payment " + x.LastPayDays + " days ago" : "; no payment recorded") + ".") };
                    CustFacts(c, x, raw);
                    raw.Facts.Add(F(c.L("مدة سداده المعتادة (الوسيط)", "Usual payment days (median)"), c.L(DaysAr(pb.Med), DaysEn(pb.Med))));
                    raw.Facts.Add(F(c.L("يسدّد 90% خلال", "Pays 90% within"), c.L(DaysAr(pb.P90), DaysEn(pb.P90))));
                    raw.Facts.Add(F(c.L("ديون مسدّدة في النمط", "Debts paid in the pattern"), pb.N.ToString(CultureInfo.InvariantCulture)));
                    raw.Facts.Add(F(c.L("العمر الذي يُعدّ تأخراً له", "Age that counts as late for them"), c.L(DaysAr(grace), DaysEn(grace))));
                    raw.Facts.Add(F(c.L("المتأخر عن نمطه", "Late against the pattern"), N2(late)));
                    buckets.Add(raw); continue;
                }
                // احتياطي: بلا ما يكفي من الدفتر — الحدّية العامة السابقة بمحاذاة 90/180
                if (old < min) continue;
                var rw = new Raw { Sev = x.A180 >= old * 0.5 ? "bad" : "warn", Key = "A" + x.Aid, Entity = "A" + x.Aid,
                    Group = x.DelegId>0 ? "D:" + x.DelegId : "", Code = x.No, Subject = x.Name, Impact = old,
                    Text = c.L(N2(old) + " من رصيد " + N2(x.Balance) + " عمره أكثر من " + ok + " يوماً" + (x.LastPayDays >= 0 ? "، وآخر سداد قبل " + DaysAr(x.LastPayDays) : "، ولا سداد مسجّل") + ".",
                            N2(old) + " of a " + N2(x.Balance) + " balance is older than " + ok + " days" + (x.LastPayDays >= 0 ? "; last payment " + x.LastPayDays + " days ago" : "; no payment recorded") + ".") };
                CustFacts(c, x, rw);
                buckets.Add(rw);
            }
            // Supplier findings from ag are added to the same list once every customer has been
            // looked at.
            if (ag != null) AgingSuppliers(c, ag, dst, min, buckets);
            return buckets;
        }

        /// <summary>حقائق العميل</summary>
        private static void CustFacts(Ctx c, CustAnaRow x, Raw raw, double? overdue = null)
        {
            // The optional overdue argument replaces the row's own Overdue in the Past the term
            // fact. The aging facts use 30-day bands up to 180 days.
            raw.Facts.Add(F(c.L("العميل", "Customer"), (x.No + " " + x.Name).Trim()));
            if (!string.IsNullOrEmpty(x.Delegate)) raw.Facts.Add(F(c.L("المندوب", "Salesman"), x.Delegate));
            raw.Facts.Add(F(c.L("الرصيد", "Balance"), N2(x.Balance)));
            raw.Facts.Add(F(c.L("حد الائتمان", "Credit limit"), x.CreditLimit > 0.005 ? N2(x.CreditLimit) : "-"));
            raw.Facts.Add(F(c.L("مدة الائتمان", "Credit term"), x.TermDays + c.L(" يوماً", " days")));
            raw.Facts.Add(F(c.L("المتأخر عن المدة", "Past the term"), N2(overdue ?? x.Overdue)));
            raw.Facts.Add(F("0-30", N2(x.A0))); raw.Facts.Add(F("31-60", N2(x.A30))); raw.Facts.Add(F("61-90", N2(x.A60)));
            raw.Facts.Add(F("91-180", N2(x.A90))); raw.Facts.Add(F("> 180", N2(x.A180)));
            raw.Facts.Add(F(c.L("آخر سند قبض", "Last receipt"), string.IsNullOrEmpty(x.LastReceipt) ? "-" : x.LastReceipt));
            if (!string.IsNullOrEmpty(x.Phone)) raw.Facts.Add(F(c.L("الهاتف", "Phone"), x.Phone));
        }

        // =================== مادة: سلبي أو تحت الكلفة أو هامشها منهار ===================

        /// <summary>مادة لها صفّ — يُستعمل في السلبي وتحت الكلفة اللذين لا اختبار انحراف فيهما (أنماطهما مطلقة)</summary>
        private static Raw ItemRaw(Ctx c, StkAnaRow x, string sev, double impact, string text)
        {
            // The key and entity are both M plus the item id, so two findings for one item share a
            // key. An item without a category gets no group.
            var raw = new Raw { Sev = sev, Key = "M" + x.Mid, Entity = "M" + x.Mid,
                Group = string.IsNullOrEmpty(x.Cat) ? "" : "C:" + x.Cat, Code = x.No, Subject = x.Name,
                Impact = impact, Text = text };
            raw.Facts.Add(F(c.L("المادة", "Item"), (x.No + " " + x.Name).Trim()));
            if (!string.IsNullOrEmpty(x.Cat)) raw.Facts.Add(F(c.L("المجموعة", "Group"), x.Cat));
            raw.Facts.Add(F(c.L("الرصيد", "Balance"), N2(x.Balance) + (string.IsNullOrEmpty(x.Unit) ? "" : " " + x.Unit)));
            raw.Facts.Add(F(c.L("كلفة الوحدة", "Unit cost"), N2(x.Cost)));
            raw.Facts.Add(F(c.L("القيمة بالكلفة", "Value at cost"), N2(x.Value)));
            raw.Facts.Add(F(c.L("الكمية المباعة في الفترة", "Sold in the period"), N2(x.NetQty)));
            raw.Facts.Add(F(c.L("آخر بيع", "Last sale"), string.IsNullOrEmpty(x.LastSale) ? "-" : x.LastSale));
            raw.Facts.Add(F(c.L("آخر شراء", "Last purchase"), string.IsNullOrEmpty(x.LastBuy) ? "-" : x.LastBuy));
            raw.Facts.Add(F(c.L("حالة المادة", "Item status"), x.StatusText));
            return raw;
        }

        /// <summary>
        /// Reports every item with a negative balance as bad, valued at cost.
        /// </summary>
        private static List<Raw> NegativeSkill(Ctx c, List<StkAnaRow> rows, Func<string, double> p)
        {
            double min = Math.Max(0, p("min"));
            var buckets = new List<Raw>();
            foreach (var x in rows.Where(r => r.Balance < -0.001))
            {
                // A negative cost counts as zero, so the value is never negative.
                double val = Math.Abs(x.Balance) * Math.Max(0, x.Cost);
                // With min at 0 the filter is off, so items with no cost are still reported, with
                // an impact of 0 and no shortage clause.
                if (min > 0 && val < min) continue;
                buckets.Add(ItemRaw(c, x, "bad", val, c.L(
                    "الرصيد سالب " + N2(x.Balance) + (x.Cost > 0 ? "، عجز بقيمة " + N2(val) + " بالكلفة" : "") + ". راجع مستندات الإدخال والمناقلات قبل الجرد.",
                    "The balance is negative " + N2(x.Balance) + (x.Cost > 0 ? ", a shortage of " + N2(val) + " at cost" : "") + ". Check receipts and transfers before the count.")));
            }
            return buckets;
        }

        /// <summary>
        /// Reports items sold below cost on at least one line, with a loss above 0.005 and at least
        /// min.
        /// </summary>
        private static List<Raw> BelowCostSkill(Ctx c, List<StkAnaRow> rows, Func<string, double> p)
        {
            double min = Math.Max(0, p("min"));
            var buckets = new List<Raw>();
            foreach (var x in rows.Where(r => r.LossLines > 0 && Math.Abs(r.LossValue) > 0.005 && Math.Abs(r.LossValue) >= min))
            {
                // It is bad when the item's overall margin in the period is negative, and warn
                // when other sales made up for the loss lines. The loss is taken as an absolute
                // value wherever it is used.
                var raw = ItemRaw(c, x, x.Margin < 0 ? "bad" : "warn", Math.Abs(x.LossValue), c.L(
                    "بيعت تحت الكلفة في " + x.LossLines + " سطر بخسارة " + N2(Math.Abs(x.LossValue)) + (x.NetSales > 0 ? "، وهامش المادة في الفترة " + Pc(x.Margin) : "") + ".",
                    "Sold below cost on " + x.LossLines + " lines with a loss of " + N2(Math.Abs(x.LossValue)) + (x.NetSales > 0 ? "; the item's margin in the period is " + Pc(x.Margin) : "") + "."));
                raw.Facts.Add(F(c.L("أسطر الخسارة", "Loss lines"), x.LossLines.ToString(CultureInfo.InvariantCulture)));
                raw.Facts.Add(F(c.L("الخسارة", "Loss"), N2(Math.Abs(x.LossValue))));
                raw.Facts.Add(F(c.L("صافي المبيعات", "Net sales"), N2(x.NetSales)));
                raw.Facts.Add(F(c.L("الربح", "Profit"), N2(x.Profit)));
                raw.Facts.Add(F(c.L("الهامش", "Margin"), Pc(x.Margin)));
                raw.Facts.Add(F(c.L("متوسط سعر البيع", "Average sale price"), N2(x.SalePrice)));
                buckets.Add(raw);
            }
            return buckets;
        }

        /// <summary>
        /// Compares each item's margin in its latest month with its usual median margin from
        /// bs.Margin. bs must not be null.
        /// </summary>
        private static List<Raw> LowMarginSkill(Ctx c, List<StkAnaRow> rows, Func<string, double> p, AiSkillBase.Base bs, AiSkRun run)
        {
            double drop = Math.Max(0.5, p("drop")), zt = Math.Max(1, p("z")), min = Math.Max(0, p("min"));
            var buckets = new List<Raw>();
            var by = new Dictionary<int, StkAnaRow>();
            // Rows are keyed by item id. If an id appears twice, the later row wins.
            foreach (var x in rows) by[x.Mid] = x;
            foreach (var kv in bs.Margin)
            {
                var mb = kv.Value; StkAnaRow x;
                // An item needs at least 3 months of history, a stock row, a latest month that
                // ends after the period starts, and sales in that month.
                if (mb.N < 3 || !by.TryGetValue(kv.Key, out x) || mb.RecentMonth.AddMonths(1) <= c.From || mb.RecentSales <= 0.005) continue;
                // The volatility is floored at 2 points. A drop counts only if it reaches both
                // drop and z times the volatility. With Rsd 3 and z 2 the threshold is 6 points.
                double rsd = Math.Max(mb.Rsd, 2), thr = Math.Max(drop, zt * rsd);
                double below = mb.Med - mb.RecentMargin; if (below < thr) continue;
                // The point drop is turned into lost profit on the month's sales. With median 25,
                // a month at 15 and sales of 8000, below is 10 and cost is 800.
                double cost = below / 100.0 * mb.RecentSales; if (cost < min || cost <= 0.005) continue;
                string mon = mb.RecentMonth.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                // It is bad when the drop is at least twice the threshold (12 here) or the month's
                // margin is negative. So the example is a warning.
                var raw = ItemRaw(c, x, below >= thr * 2 || mb.RecentMargin < 0 ? "bad" : "warn", cost, c.L(
                    "هامشها في " + Ltr(mon) + " " + Pc(mb.RecentMargin) + " مقابل معتادها " + Pc(mb.Med) + " (الوسيط في " + MonthsAr(mb.N) + "، وتذبذبه المعتاد ±" + N1(mb.Rsd) + " نقطة): ربح أقل بنحو " + N2(cost) + " على مبيعات " + N2(mb.RecentSales) + ". راجع الخصومات أو سعر البيع بعد آخر كلفة.",
                    "Its margin in " + mon + " was " + Pc(mb.RecentMargin) + " against a usual " + Pc(mb.Med) + " (median of " + mb.N + " months, usual volatility ±" + N1(mb.Rsd) + " points): about " + N2(cost) + " less profit on " + N2(mb.RecentSales) + " of sales. Review discounts, or the sale price after the latest cost."));
                raw.Measured = true;
                raw.Facts.Add(F(c.L("الشهر", "Month"), mon));
                raw.Facts.Add(F(c.L("هامش الشهر", "Margin in the month"), Pc(mb.RecentMargin)));
                raw.Facts.Add(F(c.L("الهامش المعتاد (الوسيط)", "Usual margin (median)"), Pc(mb.Med)));
                raw.Facts.Add(F(c.L("الهامش الموزون في الأشهر السابقة", "Weighted margin in earlier months"), Pc(mb.Mean)));
                raw.Facts.Add(F(c.L("تذبذب الهامش المعتاد", "Usual margin volatility"), "±" + N1(mb.Rsd)));
                raw.Facts.Add(F(c.L("أشهر في المعتاد", "Months in the normal"), mb.N.ToString(CultureInfo.InvariantCulture)));
                raw.Facts.Add(F(c.L("مبيعات الشهر", "Sales in the month"), N2(mb.RecentSales)));
                raw.Facts.Add(F(c.L("ربح الشهر", "Profit in the month"), N2(mb.RecentProfit)));
                buckets.Add(raw);
            }
            return buckets;
        }
    }
}
