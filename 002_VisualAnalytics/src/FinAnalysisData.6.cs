/*
 * Reads monthly invoice sales and profit from the sales-invoice table. It then turns ledger and
 * invoice figures into checks and findings on a FinAnaResult: a sales comparison, cost-of-sales
 * warnings and an indicative income tax or Zakat estimate. InvoiceSalesByMonthAsync only reads the
 * database. Each Build method adds to res.Checks, res.Findings or res.TaxEst from the P&L (Pl) and
 * balance sheet (Bs) values it is given. Small helpers map account codes to expense categories and
 * document type numbers to labels, choosing Arabic or English through c.L or an ar flag.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    public static partial class FinAnalysisData
    {
        // =================================================================
        // Invoice sales per month:
        //   Ym -> (Net = signed sales after discount, converted by the invoice rate,
        //          Profit = signed profit recorded on the invoices)
        // =================================================================
        private static async Task<Dictionary<string, (double, double)>> InvoiceSalesByMonthAsync(
            SqlConnection conn, AnaCtx c, DateTime from, DateTime to)
        {
            // Keys are year-month strings: CONVERT style 126 gives ISO 8601 text, and char(7) cuts
            // it to "yyyy-MM", which is why an ordinal comparer is enough.
            var d = new Dictionary<string, (double, double)>(StringComparer.Ordinal);
            // A SqlException is caught below and ends the read, so the caller gets whatever months
            // were already read, or an empty dictionary, instead of an exception.
            try
            {
                // Sales (IType 22) count positive and returns (23) negative, and deleted rows are
                // skipped. Net is (Total − Dis) times Rate, with a null or zero Rate treated as 1.
                // Example: a sale of 1000 with discount 100 and no rate gives +900, and a return
                // of 200 at rate 2 gives −400, so that month's N is 500. Profit takes the same
                // sign. The branch filter is added only when c.Branch is positive.
                string sql =
                    "SELECT CONVERT(char(7), IDate, 126) Ym, SUM((CASE WHEN IType = 22 THEN 1 ELSE -1 END) * (ISNULL(Total,0) - ISNULL(Dis,0)) * ISNULL(NULLIF(Rate,0),1)) N, SUM(CASE WHEN IType = 22 THEN ISNULL(Profit,0) ELSE -ISNULL(Profit,0) END) P FROM tblSaleInvoice WHERE ISNULL(IsDelete,0) = 0 AND IType IN (22,23) AND IDate >= @f AND IDate < @t"
                    + (c.Branch > 0 ? " AND BranchID = @b" : "") + " GROUP BY CONVERT(char(7), IDate, 126)";
                using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 300 })
                {
                    cmd.Parameters.Add(P("@f", from.Date));
                    // The upper bound is exclusive and one day past to.Date, so invoices at any
                    // time on the last day are included.
                    cmd.Parameters.Add(P("@t", to.Date.AddDays(1)));
                    if (c.Branch > 0) cmd.Parameters.Add(P("@b", c.Branch));
                    // Columns 1 and 2 are N and P in select order, and GROUP BY yields one row per
                    // month, so no key is written twice.
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await r.ReadAsync().ConfigureAwait(false))
                            d[S(r, "Ym")] = (r.IsDBNull(1) ? 0.0 : Convert.ToDouble(r.GetValue(1), System.Globalization.CultureInfo.InvariantCulture),
                                             r.IsDBNull(2) ? 0.0 : Convert.ToDouble(r.GetValue(2), System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch (SqlException) { }
            return d;
        }

        /// <summary>
        /// Adds one check every time and a finding only when ledger revenue (p.NS) and invoice net
        /// differ by more than a tolerance. The tolerance is the larger of 1 and 1% of the bigger
        /// magnitude. Example: NS 10000 and invoices 9850 give diff 150 &gt; tol 100, so "warn".
        /// With invoices at 9950, diff is 50 and the check is "good".
        /// </summary>
        private static void BuildSalesCompare(FinAnaResult res, AnaCtx c, Pl p, double invNet)
        {
            double diff = p.NS - invNet;
            double tol = Math.Max(1.0, 0.01 * Math.Max(Math.Abs(p.NS), Math.Abs(invNet)));
            // A ledger surplus is rated "warn" and an invoice surplus only "info". Inside the
            // tolerance both flags are false.
            bool ledgerMore = diff > tol;
            bool invMore = -diff > tol;
            res.Checks.Add(new FinAnaCheck
            {
                Sev = ledgerMore ? "warn" : invMore ? "info" : "good",
                Name = c.L("مبيعات الفواتير مقابل إيرادات الدفاتر", "Invoice sales vs ledger revenue"),
                Value = R(diff),
                Text = c.L("صافي إيرادات الدفاتر " + N(p.NS) + " · صافي مبيعات الفواتير " + N(invNet) + " (استعراض الفواتير: الإجمالي بعد الخصم، مبيعات − مرتجعات).",
                    "Ledger net revenue " + N(p.NS) + " · invoice net sales " + N(invNet) + " (invoice list: total after discount, sales − returns).")
            });
            if (ledgerMore)
            {
                res.Findings.Add(new FinAnaFinding
                {
                    View = "checks", Sev = "warn",
                    Keys = new List<string> { c.L("مبيعات الفواتير مقابل إيرادات الدفاتر", "Invoice sales vs ledger revenue") },
                    Text = c.L("إيرادات الدفاتر (" + N(p.NS) + ") أكبر من مبيعات الفواتير (" + N(invNet) + ") بفرق " + N(diff) + ": إيراد مسجّل بلا فاتورة، احتمال إيراد خاضع للضريبة غير مُصرَّح عنه؛ راجع القيود اليدوية على حسابات المبيعات.",
                        "Ledger revenue (" + N(p.NS) + ") exceeds invoice sales (" + N(invNet) + ") by " + N(diff) + ": revenue booked without an invoice, possibly taxable revenue that was not declared; review manual entries on the sales accounts.")
                });
            }
            else if (invMore)
            {
                res.Findings.Add(new FinAnaFinding
                {
                    View = "checks", Sev = "info",
                    Keys = new List<string> { c.L("مبيعات الفواتير مقابل إيرادات الدفاتر", "Invoice sales vs ledger revenue") },
                    Text = c.L("مبيعات الفواتير (" + N(invNet) + ") أكبر من إيرادات الدفاتر (" + N(p.NS) + ") بفرق " + N(-diff) + ": فواتير لم تُرحَّل كلها إلى الحسابات، أو حساب مبيعات غير مصنّف.",
                        "Invoice sales (" + N(invNet) + ") exceed ledger revenue (" + N(p.NS) + ") by " + N(-diff) + ": invoices not fully posted to the accounts, or an unclassified sales account.")
                });
            }
        }

        /// <summary>
        /// Does nothing when net revenue is near zero or the context is marked low activity.
        /// Otherwise it may add two independent findings: one when COGS was taken from invoices,
        /// and one when sales appear to carry no cost.
        /// </summary>
        private static void BuildCostFindings(FinAnaResult res, AnaCtx c, Pl p, double ledgerCogs, (bool f, double s, double g) inv)
        {
            if (p.NS <= 0.005 || c.LowActivity) return;
            if (c.CogsFromInv)
            {
                res.Findings.Add(new FinAnaFinding
                {
                    Sev = "warn",
                    Text = c.L("تكلفة المبيعات غير مقيّدة في الحسابات فأُخذت من الفواتير (" + N(p.Cogs) + ")؛ قيّد التكلفة في الأستاذ (قيد تكلفة المبيعات أو الجرد) لتطابق القوائم الرسمية.",
                        "Cost of sales is not booked in the accounts, so it was taken from the invoices (" + N(p.Cogs) + "); book it in the ledger (cost-of-sales or stocktake entries) so the official statements match.")
                });
            }
            // Margin uses the invoice tuple only when its flag is set and sales exceed 0.005;
            // otherwise it is NaN, so the margin test cannot fire. Example: s 1000 and g 950 give
            // 0.95, which reaches the 0.90 threshold.
            double margin = inv.f && inv.s > 0.005 ? inv.g / inv.s : double.NaN;
            bool suspectMargin = Ok(margin) && margin >= 0.90;
            // This case holds when ledger COGS and purchases are both near zero and there are no
            // usable invoice sales to judge a margin from.
            bool totalEmpty = Math.Abs(ledgerCogs) < 0.005 && Math.Abs(p.Pur) < 0.005 && !(inv.f && inv.s > 0.005);
            if (suspectMargin || totalEmpty)
            {
                res.Findings.Add(new FinAnaFinding
                {
                    Sev = "bad",
                    Text = c.L("مبيعات بلا تكلفة/مشتريات" + (suspectMargin ? " (هامش الفواتير " + Pc(margin * 100) + ")" : "") + ": احتمال مشتريات غير مسجّلة (تهرّب من ضريبة المدخلات والمشتريات)، أو مواد تُباع بلا سعر كلفة؛ راجع فواتير الشراء وكلفة المواد.",
                        "Sales without cost/purchases" + (suspectMargin ? " (invoice margin " + Pc(margin * 100) + ")" : "") + ": possibly unrecorded purchases (input-tax and purchase evasion), or items sold without a cost price; review purchase invoices and item costs.")
                });
            }
        }

        // ---------------- ESTIMATED TAX: company income tax or establishment Zakat (indicative only) ----------------
        // entity: 1 = company, 2 = establishment
        private static void BuildTaxEst(FinAnaResult res, AnaCtx c, Pl p, Bs b, int entity)
        {
            // Any entity other than 1 or 2 leaves res.TaxEst unchanged and adds no finding.
            if (entity != 1 && entity != 2) return;
            string note = c.L("تقدير تقريبي للاسترشاد؛ الوعاء الفعلي والإقرار بحسب لوائح هيئة الزكاة والضريبة والجمارك.",
                "A rough estimate for guidance; the actual base and return follow the Zakat, Tax and Customs Authority rules.");
            FinAnaTaxEst te;
            if (entity == 1)
            {
                // A loss clamps the base to 0. Example: Pbt 50000 gives a base of 50000 and tax of
                // 10000.
                double baseY = Math.Max(0, p.Pbt);
                te = new FinAnaTaxEst { Kind = 1, Name = c.L("ضريبة الدخل المقدّرة (20%)", "Estimated income tax (20%)"),
                    BaseName = c.L("الربح قبل الزكاة والضريبة", "Profit before Zakat and tax"), Base = R(baseY), Rate = 20, Amount = R(baseY * 0.20) };
                te.Text = c.L("شركة / استثمار أجنبي: 20% من الربح الخاضع " + N(baseY) + " = " + N(te.Amount) + ".",
                    "Company / foreign investment: 20% of taxable profit " + N(baseY) + " = " + N(te.Amount) + ".");
            }
            else
            {
                // Zakat base: equity + non-current liabilities - non-current assets, never below profit
                double nBase = b.Eq + b.NCL - b.NCA;
                // Example: Eq 400000, NCL 100000 and NCA 300000 give nBase 200000. With Pbt 250000
                // the base becomes 250000 and Zakat 6250. If both values are negative, the base is
                // 0.
                double baseY = Math.Max(0, Math.Max(nBase, p.Pbt));
                te = new FinAnaTaxEst { Kind = 2, Name = c.L("الزكاة المقدّرة (2.5%)", "Estimated Zakat (2.5%)"),
                    BaseName = c.L("الوعاء: حقوق الملكية + الالتزامات غير المتداولة − الأصول غير المتداولة، ولا يقل عن الربح",
                        "Base: equity + non-current liabilities − non-current assets, not below profit"), Base = R(baseY), Rate = 2.5, Amount = R(baseY * 0.025) };
                te.Text = c.L("مؤسسة: 2.5% من الوعاء الزكوي " + N(baseY) + " = " + N(te.Amount) + ".",
                    "Establishment: 2.5% of the Zakat base " + N(baseY) + " = " + N(te.Amount) + ".");
            }
            // The same guidance note is stored on the estimate and appended to the info finding.
            te.Note = note;
            res.TaxEst = te;
            res.Findings.Add(new FinAnaFinding { Sev = "info", Text = te.Name + ": " + te.Text + " " + note });
        }

        // =================================================================
        // Small helpers (expense categorization, names, document typing)
        // =================================================================
        // Expense category of an account: mapOpex forces OPEX; direct costs only when withDirect; anything else is null
        private static string ExpCat(AnaCtx c, int aid, bool withDirect, HashSet<int> mapOpex)
        {
            // An account in mapOpex is OPEX whatever its auto code, and a null set skips this
            // override.
            if (mapOpex != null && mapOpex.Contains(aid)) return "OPEX";
            string a = AutoCode(c, aid);
            if (a == "PL_OPEX") return "OPEX";
            if (a == "PL_UNCL") return "UNCL";
            if (a == "PL_FIN") return "FIN";
            if (a == "PL_TAX") return "TAX";
            // Direct-cost codes are reported only when the caller asks for them; other unmatched
            // codes also return null.
            if (a == "PL_COGSD" || a == "PL_PEXP") return withDirect ? "DIRECT" : null;
            return null;
        }

        /// <summary>
        /// Turns a category code from ExpCat into a display name in the chosen language.
        /// </summary>
        private static string ExpCatName(string cat, bool ar)
        {
            switch (cat)
            {
                case "OPEX": return ar ? "مصروفات تشغيلية" : "Operating expenses";
                case "UNCL": return ar ? "مصروفات غير مصنّفة" : "Unclassified expenses";
                case "FIN": return ar ? "تكاليف التمويل والعمولات البنكية" : "Finance costs and bank charges";
                case "TAX": return ar ? "الزكاة وضريبة الدخل" : "Zakat and income tax";
                case "DIRECT": return ar ? "تكاليف مباشرة (تكلفة المبيعات)" : "Direct costs (cost of sales)";
                // Unknown codes come back unchanged, so a null category stays null.
                default: return cat;
            }
        }

        /// <summary>
        /// Labels a document type number; 22 and 23 are the sales invoice and sales return types
        /// used by the invoice query above.
        /// </summary>
        private static string DocKindName(int tp, bool ar)
        {
            switch (tp)
            {
                case 1: return ar ? "سند قيد" : "Entry voucher";
                case 2: return ar ? "سندات صرافة" : "Exchange voucher";
                case 6: return ar ? "يومية الصندوق" : "Cash journal";
                case 7: return ar ? "سند قبض" : "Receipt";
                case 8: return ar ? "سند دفع" : "Payment";
                case 9: return ar ? "تحصيل شيك قبض" : "Cheque receipt collection";
                case 10: return ar ? "تحصيل شيك دفع" : "Cheque payment collection";
                case 20: return ar ? "فاتورة مشتريات" : "Purchase invoice";
                case 21: return ar ? "مرتجع مشتريات" : "Purchase return";
                case 22: return ar ? "فاتورة مبيعات" : "Sales invoice";
                case 23: return ar ? "مرتجع مبيعات" : "Sales return";
                case 31: return ar ? "مناقلة" : "Transfer";
                case 42: return ar ? "إشعار استلام" : "Receive note";
                case 43: return ar ? "إشعار تسليم" : "Delivery note";
                case 120: return ar ? "تسوية فرق الحسم - إدخال" : "Settle discount - in";
                case 122: return ar ? "تسوية فرق الحسم - إخراج" : "Settle discount - out";
                // Types without a label get a generic name with the number formatted in invariant
                // culture.
                default: return (ar ? "مستند " : "Document ") + tp.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        // Document types of invoices, returns, transfers and receive/delivery notes
        private static bool AutoDoc(int mtype)
        {
            // Returns true for types 20–23, 31, 42 and 43. Vouchers, cash types (1, 2, 6–10) and
            // discount settlements (120, 122) return false.
            return mtype == 20 || mtype == 21 || mtype == 22 || mtype == 23 || mtype == 31 || mtype == 42 || mtype == 43;
        }
    }
}
