using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics.VatAudit
{
    // Out-of-place ordinary lines: a taxable SALE line whose tax class or rate differs from the usual one for its own
    // client. The usual class per client is the card's class, falling back to the company default (the class most
    // often billed on sale invoices over the year before the period end).
    // Identity is the class CODE, not the id: the same code under two ids with the same rate is not out of place.
    // Sale side only. Excluded: invoices without taxable lines. Inclusive lines are compared on the basic-price net.
    public sealed class PreOdd
    {
        public int Iid { get; set; }
        public int Tp { get; set; }
        public string Num { get; set; }
        public string Date { get; set; }        // yyyy-MM-dd, the invoice's date
        public int Branch { get; set; }         // branch of the invoice
        public int Status { get; set; }         // 1 = deleted invoice; 0 when the invoice was not evaluated
        public int Form { get; set; }           // the evaluated invoice's form; 0 when not evaluated
        public int Line { get; set; }           // 1-based line number on the invoice
        public int Mid { get; set; }
        public string MNo { get; set; }
        public string Item { get; set; }        // bilingual pick at read time
        public string Cls { get; set; }         // current class code; "#id" when the class row is gone
        public string ClsName { get; set; }     // its name
        public string Usual { get; set; }       // the suggested class code; empty = no default resolvable
        public string UsualName { get; set; }   // its name, for display beside Usual
        public string UsualFrom { get; set; }   // card | company — where the suggestion came from
        public double Rate { get; set; }        // the bill
        public double UsualRate { get; set; }   // what that client is usually billed
        public double Net { get; set; }         // the line's basic-price net
        public double Vat { get; set; }         // tax as billed
        public double UsualVat { get; set; }    // what the usual rate would have billed on the same net
        public List<string> Reasons { get; set; }   // none | cls | rate — why the line is flagged

        public PreOdd() { }
    }

    public static class VatPreOdd
    {
        // Reads the tax classes per call; the company fallback looks BACK a year from the period end.
        public static List<PreOdd> Load(string cs, List<PreRaw> raws, List<PreInvoice> evaluated,
                                        DateTime toExclusive, bool ar, out string usual)
        {
            usual = "";
            // With no taxable lines at all, this returns an empty list without touching the
            // database, and usual stays empty.
            if (raws == null || raws.Count == 0 || raws.All(r => r.Lines.Count == 0))
            {
                return new List<PreOdd>();
            }
            Dictionary<int, TaxClassInfo> cls;
            int company = 0;
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                cls = VatAuditBooks.TaxClasses(cn, ar);
                // The company fallback is only needed when some line's card carries no sale class.
                if (raws.Any(r => r.Lines.Any(l => !SaleClass(cls, l.CardClassId))))
                    company = CompanyUsual(cn, cls, toExclusive);
            }
            TaxClassInfo uc;
            // usual is set only when the company default resolved to a known class.
            if (company > 0 && cls.TryGetValue(company, out uc)) usual = Label(uc);
            return Of(raws, evaluated, cls, company, ar);
        }

        // The class most often billed on lines of SALE invoices (types 22, 23) over the year ending at the
        // period end, ties to the lower id.
        internal static int CompanyUsual(SqlConnection cn, Dictionary<int, TaxClassInfo> cls, DateTime toExclusive)
        {
            // The cOpt2 filter applies only where that column exists.
            string ib = VatAuditStats.HasColumn(cn, "tblMatMoves", "cOpt2") ? " AND ISNULL(m.cOpt2, 0) <> 24" : "";
            using (var cmd = new SqlCommand(
                "SELECT m.ClassTax, COUNT(*) FROM dbo.tblMatMoves m JOIN dbo.tblSaleInvoice i ON i.IID = m.IID AND i.IType = m.IType"
                + " WHERE i.IType IN (22, 23) AND ISNULL(i.IsDelete, 0) = 0 AND i.IDate >= @f AND i.IDate < @t"
                + " AND ISNULL(m.ClassTax, 0) > 0" + ib + " GROUP BY m.ClassTax", cn))
            {
                cmd.CommandTimeout = 120;
                // The window is the year before the period end's date. The end is exclusive.
                cmd.Parameters.AddWithValue("@f", toExclusive.Date.AddYears(-1));
                cmd.Parameters.AddWithValue("@t", toExclusive.Date);
                int best = 0;
                long bestN = 0;
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        int c = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0), Inv);
                        long n = r.IsDBNull(1) ? 0 : Convert.ToInt64(r.GetValue(1), Inv);
                        // Only sale-side classes can become the company default.
                        if (!SaleClass(cls, c)) continue;
                        // Ties go to the lower id. If no sale class was billed in the window, 0 is
                        // returned, meaning there is no company default.
                        if (n > bestN || (n == bestN && c < best)) { best = c; bestN = n; }
                    }
                return best;
            }
        }

        public static List<PreOdd> Of(List<PreRaw> raws, List<PreInvoice> evaluated, Dictionary<int, TaxClassInfo> cls,
                                      int company, bool ar)
        {
            var result = new List<PreOdd>();
            var form = new Dictionary<long, PreInvoice>();
            foreach (var v in evaluated ?? new List<PreInvoice>())
            {
                // Packs Tp into the high 32 bits and Iid into the low 32. The uint cast stops a
                // negative Iid from sign-extending over Tp. On duplicate keys the first evaluated
                // entry is kept.
                long k = ((long)v.Tp << 32) | (uint)v.Iid;
                if (!form.ContainsKey(k)) form[k] = v;
            }

            foreach (var raw in raws)
            {
                if (raw.Lines.Count == 0) continue;   // Zero/service invoices: no ordinary classification target
                PreInvoice ev;
                // ev stays null for invoices that were not evaluated, so Status and Form become 0.
                form.TryGetValue(((long)raw.Tp << 32) | (uint)raw.Iid, out ev);
                bool inc = Inclusive(raw);
                for (int i = 0; i < raw.Lines.Count; i++)
                {
                    var l = raw.Lines[i];
                    TaxClassInfo cur;
                    cls.TryGetValue(l.ClassId, out cur);
                    TaxClassInfo want;
                    // A card class counts only if it is a known sale-side class. Otherwise the
                    // company class is used if it resolved to a known class. If neither applies,
                    // want stays null and only a missing class can flag the line.
                    string src = SaleClass(cls, l.CardClassId) ? "card" : (company > 0 && cls.ContainsKey(company) ? "company" : "");
                    int wantId = src == "card" ? l.CardClassId : (src == "company" ? company : 0);
                    cls.TryGetValue(wantId, out want);
                    var why = new List<string>();
                    // A line with no class is flagged "none" and skips the class check, but can
                    // still be flagged "rate".
                    if (l.ClassId <= 0) why.Add("none");
                    else if (want != null && l.ClassId != wantId && !SameCode(cur, want)) why.Add("cls");
                    // A rate of -1 marks that there is no usual class. UsualVat then falls back to
                    // the billed tax.
                    double ur = want != null ? (double)want.Rate : -1;
                    // Rates within 0.0001 of each other count as equal, which absorbs
                    // decimal-to-double noise.
                    if (want != null && Math.Abs(l.Rate - ur) > 0.0001) why.Add("rate");
                    if (why.Count == 0) continue;
                    double net = LineNet(l, inc);
                    double vat = P2(net * l.Rate / 100d);
                    result.Add(new PreOdd
                    {
                        Iid = raw.Iid, Tp = raw.Tp, Num = (raw.Num ?? "").Trim(),
                        Date = raw.Date == DateTime.MinValue ? "" : raw.Date.ToString("yyyy-MM-dd", Inv),
                        Branch = raw.Branch,
                        Status = ev != null ? ev.Status : 0,
                        Form = ev != null ? ev.Form : 0,
                        Line = i + 1, Mid = l.Mid, MNo = l.MNo ?? "", Item = Pick(ar, l.Name, l.NameEn),
                        Cls = cur != null ? cur.Code ?? "" : (l.ClassId > 0 ? "#" + l.ClassId.ToString(Inv) : ""),
                        ClsName = cur != null ? cur.Name ?? "" : "",
                        Usual = want != null ? want.Code ?? "" : "",
                        UsualName = want != null ? want.Name ?? "" : "",
                        UsualFrom = want != null ? src : "",
                        Rate = l.Rate, UsualRate = ur, Net = net, Vat = vat,
                        UsualVat = ur >= 0 ? P2(net * ur / 100d) : vat, Reasons = why
                    });
                }
            }

            // Deleted invoices (Status 1) sort last. Dates are yyyy-MM-dd strings, so ordinal
            // order is chronological, and an empty date sorts first.
            return result.OrderBy(o => o.Status == 1 ? 1 : 0).ThenBy(o => o.Date, StringComparer.Ordinal).ThenBy(o => o.Iid).ThenBy(o => o.Line).ToList();
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static bool SaleClass(Dictionary<int, TaxClassInfo> cls, int id)
        {
            TaxClassInfo t;
            // Ids of zero or less, and ids missing from cls, are never sale classes.
            return id > 0 && cls.TryGetValue(id, out t) && t.Side == 1;
        }

        // The same class by CODE counts as the same class even under another id. An empty code is no verdict of its
        // own — rate-only then.
        private static bool SameCode(TaxClassInfo a, TaxClassInfo b)
            => a != null && b != null && !string.IsNullOrWhiteSpace(a.Code) && string.Equals(a.Code.Trim(), (b.Code ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The code is preferred over the name, with the rate printed with up to 2 decimals. A
        /// class with neither code nor name at 15 gives "15%".
        /// </summary>
        private static string Label(TaxClassInfo c)
            => ((string.IsNullOrWhiteSpace(c.Code) ? (c.Name ?? "").Trim() : c.Code.Trim()) + " " + c.Rate.ToString("0.##", Inv) + "%").Trim();

        // True on the in-price basis (basic = priced / (1+rate%)): the candidate whose tax total lands closer to the
        // invoice header's tax wins.
        internal static bool Inclusive(PreRaw r)
        {
            double cx = 0, ix = 0;
            foreach (var l in r.Lines)
            {
                double d = l.Dis + l.Dis2;
                // The two discounts are summed as percentages, and a total of zero or less leaves
                // the price unchanged.
                double p = l.Price - (d > 0 ? l.Price * d / 100d : 0);
                cx += p * l.Quant * l.Rate / 100d;
                ix += p * l.Quant * l.Rate / (100d + l.Rate);
            }
            // A strict comparison, so a tie means exclusive. Example: price 110, quant 1, rate 10,
            // header tax 10 gives cx = 11 and ix = 10, so the line is inclusive.
            return Math.Abs(ix - r.HeaderTax) < Math.Abs(cx - r.HeaderTax);
        }

        // The line's net after discounts, on the basic price: quant*base rounded to 3 places, then to 2.
        internal static double LineNet(PreLine l, bool inclusive)
        {
            double d = l.Dis + l.Dis2;
            double p = l.Price - (d > 0 ? l.Price * d / 100d : 0);
            // Inclusive prices have the tax stripped first: 115 at 15% gives a base of 100.
            double b = inclusive ? p / (1d + l.Rate / 100d) : p;
            // Example: quant 3 × base 3.3333 = 9.9999, rounded to 3 places is 10.000, and
            // formatting to 2 places gives 10.00.
            return double.Parse(Math.Round(l.Quant * b, 3).ToString("0.00", Inv), Inv);
        }

        /// <summary>
        /// Rounds to 2 places by way of the invariant "0.00" format.
        /// </summary>
        private static double P2(double v) => double.Parse(v.ToString("0.00", Inv), Inv);

        private static string Pick(bool ar, string a, string e)
        {
            a = (a ?? "").Trim();
            e = (e ?? "").Trim();
            // When ar is true, a is preferred and e is the fallback. Otherwise it is the reverse.
            return ar ? (a.Length > 0 ? a : e) : (e.Length > 0 ? e : a);
        }
    }
}
