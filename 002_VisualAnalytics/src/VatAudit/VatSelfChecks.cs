/*
 * Builds lists of self-check records, each comparing a figure produced elsewhere with the same
 * figure recomputed another way. The second figure comes either from totals already held in a
 * result object or from fresh SQL queries against the index and invoice tables. Each public method
 * takes one result object and a flag that picks Arabic or English labels. It returns an empty list
 * when its input is null, refused or lacks a total; otherwise it adds one record per comparison
 * through Make. Methods given a connection string open their own connection and probe for tables
 * or columns first, skipping checks whose table is absent.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Visual.Analytics.VatAudit
{
    public static class VatSelfChecks
    {
        /// <summary>
        /// Default tolerance of one hundredth, used by the reconciliation, purchase and branch
        /// checks.
        /// </summary>
        public const decimal Tol = 0.01m;

        /// <summary>
        /// Returns the Arabic text when ar is true, the English text otherwise.
        /// </summary>
        private static string L(bool ar, string a, string e)
        {
            return ar ? a : e;
        }

        /// <summary>
        /// Ok is an inclusive comparison. With expected 100.00, actual 100.01 and tol 0.01, the
        /// difference 0.01 is not above 0.01, so the check passes. A tolerance of 0 demands exact
        /// equality. A null note is stored as an empty string.
        /// </summary>
        public static VatSelfCheck Make(string code, string name, decimal expected,
            decimal actual, decimal tol, string note = null)
        {
            return new VatSelfCheck
            {
                Code = code, Name = name,
                Expected = expected, Actual = actual,
                Tolerance = tol,
                Ok = Math.Abs(expected - actual) <= tol,
                Note = note ?? ""
            };
        }

        public static List<VatSelfCheck> Index(VatAuditIndex.StepResult ix, bool ar)
        {
            var r = new List<VatSelfCheck>();
            // With no archive there is nothing to compare, so no check is produced.
            if (ix == null || ix.NoArchive) return r;
            // Passes only when Remaining is zero. With Total 500 and Remaining 3, actual is 497
            // against expected 500, so it fails.
            r.Add(Make("idx", L(ar, "الفهرس يغطي كل مستندات الأرشيف",
                "The index covers every archive document"),
                ix.Total, ix.Total - ix.Remaining, 0));
            // Expected is 0, so any parse error fails this check.
            r.Add(Make("parse", L(ar, "كل المستندات المفهرسة مقروءة",
                "Every indexed document is readable"), 0, ix.ParseErrors, 0,
                L(ar, "المستند غير المقروء لا يدخل أي رقم.",
                    "An unreadable document is left out of every number.")));
            return r;
        }

        // The dashboard between two dates, recomputed from the tables
        // themselves by two queries the dashboard did not use.
        public static List<VatSelfCheck> Dashboard(string cs, VatDashboard d, DateTime from,
            DateTime toExclusive, ICollection<string> allowedTrns, bool ar)
        {
            var r = new List<VatSelfCheck>();
            // Without a dashboard total there are no figures to compare against.
            if (d == null || d.Total == null) return r;
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                // The accepted-documents checks run only when the index table exists; the book
                // checks further down do not depend on it.
                if (VatAuditIndex.IndexExists(cn))
                {
                    using (var cmd = new SqlCommand())
                    {
                        cmd.Connection = cn;
                        cmd.CommandTimeout = 300;
                        string sellerSql = "";
                        // A null list means no seller filter at all. A non-null list whose entries
                        // are all blank still keeps only rows with an empty or null SellerTrn.
                        if (allowedTrns != null)
                        {
                            var sp = new List<string>();
                            int k = 0;
                            // Blank and duplicate numbers are skipped. Each distinct one is bound
                            // as its own parameter @s0, @s1 and so on, rather than written into
                            // the SQL text.
                            foreach (var s in allowedTrns.Where(x => !string.IsNullOrEmpty(x)).Distinct())
                            {
                                sp.Add("@s" + k.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                cmd.Parameters.AddWithValue("@s" + k.ToString(System.Globalization.CultureInfo.InvariantCulture), s);
                                k++;
                            }
                            // With two numbers this yields " AND (ISNULL(SellerTrn,'') = '' OR
                            // SellerTrn IN (@s0,@s1))". Rows without a seller number always pass
                            // the filter.
                            sellerSql = " AND (ISNULL(SellerTrn,'') = ''" + (sp.Count > 0 ? " OR SellerTrn IN (" + string.Join(",", sp) + ")" : "") + ")";
                        }
                        // The inner query numbers the rows of each Uuid by VatInfoId and keeps
                        // only the first, so a document indexed more than once is counted once.
                        // Type 381 has its VAT negated and every other type adds. ISNULL turns the
                        // sum over no rows into 0.
                        cmd.CommandText =
                            "SELECT COUNT(*), ISNULL(SUM(CASE WHEN TypeCode = '381' THEN -ISNULL(VatAmount,0) ELSE ISNULL(VatAmount,0) END), 0) FROM " +
                            "(SELECT TypeCode, VatAmount, ROW_NUMBER() OVER (PARTITION BY Uuid ORDER BY VatInfoId) AS rn " +
                            "FROM dbo.tblVatAuditIdx WHERE Accepted = 1 AND ParseOk = 1 " +
                            "AND IssueDate >= @f AND IssueDate < @t" + sellerSql + ") x WHERE x.rn = 1";
                        // Both bounds are cut to the date, giving the half-open range from 00:00
                        // of from up to but not including toExclusive.
                        cmd.Parameters.AddWithValue("@f", from.Date);
                        cmd.Parameters.AddWithValue("@t", toExclusive.Date);
                        using (var rd = cmd.ExecuteReader())
                            if (rd.Read())
                            {
                                int n = Convert.ToInt32(rd.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
                                decimal v = Convert.ToDecimal(rd.GetValue(1), System.Globalization.CultureInfo.InvariantCulture);
                                // The independent count must equal invoices plus credit notes plus
                                // debit notes exactly.
                                r.Add(Make("accN", L(ar, "عدد المستندات المقبولة (حساب مستقل)",
                                    "Accepted documents (independent count)"), n,
                                    d.Total.InvCount + d.Total.CrnCount + d.Total.DbnCount, 0));
                                r.Add(Make("accV", L(ar, "صافي الضريبة المقبولة (حساب مستقل)",
                                    "Net accepted VAT (independent sum)"), v, d.Total.NetVat, 0.01m));
                            }
                    }
                }
                // The book checks run only when tblSaleInvoice has an IID column, and are skipped
                // otherwise.
                if (VatAuditStats.HasColumn(cn, "tblSaleInvoice", "IID"))
                {
                    // The pending filter is added only when the IsPending column exists.
                    bool pend = VatAuditStats.HasColumn(cn, "tblSaleInvoice", "IsPending");
                    // Only types 22 and 23 are read, with type 23 tax subtracted. Rows marked
                    // deleted are left out.
                    using (var cmd = new SqlCommand(
                        "SELECT COUNT(*), ISNULL(SUM(CASE WHEN IType = 23 THEN -ISNULL(TaxTotal,0) ELSE ISNULL(TaxTotal,0) END), 0) " +
                        "FROM dbo.tblSaleInvoice WHERE IType IN (22,23) AND ISNULL(IsDelete,0) = 0" +
                        (pend ? " AND ISNULL(IsPending,0) = 0" : "") +
                        " AND IDate >= @f AND IDate < @t", cn))
                    {
                        cmd.CommandTimeout = 300;
                        cmd.Parameters.AddWithValue("@f", from.Date);
                        cmd.Parameters.AddWithValue("@t", toExclusive.Date);
                        using (var rd = cmd.ExecuteReader())
                            if (rd.Read())
                            {
                                // The book count must equal sales plus returns exactly, while the
                                // VAT below allows 0.01.
                                r.Add(Make("bookN", L(ar, "عدد فواتير المبيع ومرتجعه (حساب مستقل)",
                                    "Sale and return invoices (independent count)"),
                                    Convert.ToInt32(rd.GetValue(0), System.Globalization.CultureInfo.InvariantCulture),
                                    d.Total.BookSales + d.Total.BookReturns, 0));
                                r.Add(Make("bookV", L(ar, "صافي ضريبة الدفاتر (حساب مستقل)",
                                    "Books net VAT (independent sum)"),
                                    Convert.ToDecimal(rd.GetValue(1), System.Globalization.CultureInfo.InvariantCulture),
                                    d.Total.BookNetVat, 0.01m));
                            }
                    }
                }
            }
            return r;
        }

        // The reconciliation identity: what the file counts is what we
        // count, adjusted by exactly the named effects and no others.
        public static List<VatSelfCheck> Recon(ReconSummary s, bool ar)
        {
            var r = new List<VatSelfCheck>();
            if (s == null || s.Refused) return r;
            // The adjusted figure is OurForFile plus Effects 1 through 7 and Effects 9; Effects 8
            // is not added. With OurForFile 1000, effects 1 to 7 summing to 20 and Effects 9 at
            // -5, adj is 1015, which must match FileAsGiven within Tol.
            decimal adj = s.OurForFile;
            for (int k = 1; k <= 7; k++) adj += s.Effects[k];
            adj += s.Effects[9];
            r.Add(Make("bridge", L(ar, "مجموع الملف = المقبول + تفسير الفرق",
                "File total = accepted + explained difference"),
                s.FileAsGiven, adj, Tol));
            return r;
        }

        // The full reconciliation: every line of the document classified
        // into exactly one bucket, or explained by the summary.
        public static List<VatSelfCheck> Recon(ReconResult r, bool ar)
        {
            // Reuses the bridge check on the summary; a null result passes null, which yields an
            // empty list.
            var list = Recon(r == null ? null : r.Summary, ar);
            if (r == null || r.Summary == null || r.Summary.Refused) return list;
            // Lines of category 8 are dropped first. The count then keeps categories 1 to 9, so a
            // line of category 0 or above 9 makes this check fail.
            var lines = r.Lines.Where(x => x.Category != 8).ToList();
            list.Add(Make("lines", L(ar, "كل سطر في الملف مصنّف",
                "Every file line is classified"), r.Summary.FileRows,
                lines.Count(x => x.Category >= 1 && x.Category <= 9), 0));
            return list;
        }

        // Recomputed on an independent path: the entering query over the
        // archive, the same query grouped by account, and the sum.
        public static List<VatSelfCheck> Entries(EntryTaxResult r, bool ar)
        {
            var list = new List<VatSelfCheck>();
            if (r == null) return list;
            // Each total must equal the sum of the same field over the accounts.
            list.Add(Make("entN", L(ar, "سطور الحسابات = سطور القائمة", "Account lines = listed lines"),
                r.MissingLines, r.Accounts.Sum(a => a.MissingLines), 0));
            list.Add(Make("entO", L(ar, "سطور الجهة العكسية في الحسابات = القائمة", "Opposite-side lines in accounts = list"),
                r.OppLines, r.Accounts.Sum(a => a.OppLines), 0));
            // The VAT tolerance grows with the account count as 0.01 times (accounts + 1), so 4
            // accounts allow 0.05 of per-account rounding.
            list.Add(Make("entV", L(ar, "الضريبة المحتملة: الحسابات = الإجمالي", "Potential VAT: accounts = total"),
                r.MissingVat, r.Accounts.Sum(a => a.MissingVat), 0.01m * (r.Accounts.Count + 1)));
            return list;
        }

        // Recomputed on an independent path: the invoice headers as listed,
        // and the per-item table, and the two added together.
        public static List<VatSelfCheck> Items(ItemTaxResult r, bool ar)
        {
            var list = new List<VatSelfCheck>();
            if (r == null) return list;
            // The same Lines total is checked twice: against the per-invoice sum and against the
            // per-item sale and purchase lines.
            list.Add(Make("itmI", L(ar, "أسطر الفواتير = الإجمالي", "Invoice lines = total"), r.Lines,
                r.Invoices.Sum(i => i.LinesNoClass), 0));
            list.Add(Make("itmM", L(ar, "أسطر المواد = الإجمالي", "Item lines = total"), r.Lines,
                r.Items.Sum(m => m.SaleLines + m.BuyLines), 0));
            // Types 21 and 23 count negatively and all other types positively.
            decimal v = r.Invoices.Sum(i => (i.IType == 21 || i.IType == 23) ? -i.Vat : i.Vat);
            // The tolerance is 0.01 times (invoices + 2), for example 0.10 for 8 invoices.
            list.Add(Make("itmV", L(ar, "ضريبة الفواتير = ضريبة المبيعات والمشتريات", "Invoice VAT = sales and purchases VAT"),
                r.SaleVat + r.BuyVat, v, 0.01m * (r.Invoices.Count + 2)));
            return list;
        }

        // The purchases side, recomputed on an independent path against
        // the purchase module itself under its own rule.
        public static List<VatSelfCheck> Buys(string cs, BuyCheckResult r, DateTime from, DateTime toExclusive, int branch, bool ar)
        {
            var list = new List<VatSelfCheck>();
            if (r == null) return list;
            int nv = 0; decimal ve = 0;
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                // If tblBayInvoice does not exist the method returns at once, so none of the five
                // checks is added, including those that need no query.
                using (var q = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.tblBayInvoice', N'U') IS NULL THEN 0 ELSE 1 END", cn))
                    if (Convert.ToInt32(q.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) == 0) return list;
                bool pend = VatAuditStats.HasColumn(cn, "tblBayInvoice", "IsPending");
                // The first column counts type 20 invoices whose absolute tax is at least 0.01.
                // The second adds type 20 tax and subtracts the tax of every other type the WHERE
                // clause lets through.
                using (var cmd = new SqlCommand(
                    "SELECT SUM(CASE WHEN h.IType = 20 AND ABS(ISNULL(h.TaxTotal,0)) >= 0.01 THEN 1 ELSE 0 END), " +
                    "SUM(CASE WHEN h.IType = 20 THEN 1 ELSE -1 END * ISNULL(h.TaxTotal,0)) FROM dbo.tblBayInvoice h" +
                    VatAuditBuys.Where(pend, branch), cn))
                {
                    cmd.CommandTimeout = 300;
                    VatAuditBuys.Params(cmd, from, toExclusive, branch);
                    using (var rd = cmd.ExecuteReader())
                        if (rd.Read())
                        {
                            // SUM over no rows returns NULL, which is read here as 0.
                            nv = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
                            // Rounded to two places with midpoints away from zero, so 12.345
                            // becomes 12.35.
                            ve = rd.IsDBNull(1) ? 0m : Math.Round(Convert.ToDecimal(rd.GetValue(1), System.Globalization.CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero);
                        }
                }
            }
            list.Add(Make("buyC", L(ar, "فواتير الشراء بضريبة: المحرّك = استعلام مستقل",
                "Purchase invoices with VAT: engine = independent query"), nv, r.WithVat, 0));
            list.Add(Make("buyV", L(ar, "ضريبة المشتريات ناقص مرتجعها: المحرّك = استعلام مستقل",
                "Purchases VAT less returns: engine = independent query"), ve, r.InputVat, Tol));
            // Every invoice with VAT must fall into exactly one of valid number, no number
            // (Counts[1]) or foreign.
            list.Add(Make("buyT", L(ar, "الفواتير بضريبة = برقم صالح + بلا رقم + خارج المملكة",
                "Invoices with VAT = valid number + no number + outside the Kingdom"),
                r.WithVat, r.TrnOk + r.Counts[1] + r.Foreign, 0));
            // The supplier grouping is rebuilt from the rows and compared with the no-number
            // counters.
            var suppliers = VatAuditBuys.SuppliersOf(r.Rows);
            list.Add(Make("buyS", L(ar, "تجميع الموردين بلا رقم = فواتيرهم",
                "Suppliers without a number = their invoices"),
                r.Counts[1], suppliers.Sum(x => x.Invoices), 0));
            // The tolerance is Tol times (suppliers + 1).
            list.Add(Make("buySV", L(ar, "ضريبة الموردين بلا رقم = ضريبة فواتيرهم",
                "VAT of suppliers without a number = VAT of their invoices"),
                r.Vats[1], suppliers.Sum(x => x.Vat), Tol * (suppliers.Count + 1)));
            return list;
        }

        // The split among locations, recomputed on an independent path:
        // the two headers' sums for the whole period, and the share total.
        public static List<VatSelfCheck> Branches(string cs, BranchTaxResult r, DateTime from,
            DateTime toExclusive, bool ar)
        {
            var list = new List<VatSelfCheck>();
            if (r == null || r.Total == null) return list;
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                // Runs the sales side and then the purchase side on the same connection.
                foreach (bool sales in new bool[] { true, false })
                {
                    string table = sales ? "tblSaleInvoice" : "tblBayInvoice";
                    // A side whose table lacks the IID column adds no check.
                    if (!VatAuditStats.HasColumn(cn, table, "IID")) continue;
                    bool pend = VatAuditStats.HasColumn(cn, table, "IsPending");
                    // Sales use types 22 and 23, purchases 20 and 21; the second type of each pair
                    // is subtracted.
                    int pos = sales ? 22 : 20, neg = sales ? 23 : 21;
                    using (var cmd = new SqlCommand(
                        "SELECT ISNULL(SUM(CASE WHEN IType = " + pos + " THEN ISNULL(TaxTotal,0) ELSE -ISNULL(TaxTotal,0) END), 0) FROM dbo." + table +
                        " WHERE IType IN (" + pos + "," + neg + ") AND ISNULL(IsDelete,0) = 0" +
                        (pend ? " AND ISNULL(IsPending,0) = 0" : "") +
                        " AND IDate >= @f AND IDate < @t", cn))
                    {
                        cmd.CommandTimeout = 300;
                        cmd.Parameters.AddWithValue("@f", from.Date);
                        cmd.Parameters.AddWithValue("@t", toExclusive.Date);
                        // ISNULL in the query makes the scalar 0 when no rows match.
                        decimal h = Convert.ToDecimal(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
                        // Rounded to two places the same way as the purchase check, so both sides
                        // compare hundredths.
                        h = Math.Round(h, 2, MidpointRounding.AwayFromZero);
                        list.Add(sales
                            ? Make("brS", L(ar, "ضريبة المبيعات: الفروع = إجمالي مستقل", "Sales VAT: branches = independent total"), h, r.Total.SalesVat, Tol)
                            : Make("brB", L(ar, "ضريبة المشتريات: الفروع = إجمالي مستقل", "Purchases VAT: branches = independent total"), h, r.Total.BuyVat, Tol));
                    }
                }
            }
            // The shares check is skipped when output VAT is zero. Otherwise the shares must add
            // to 100 within 0.01 times (rows + 1).
            if (r.Total.OutVat != 0)
                list.Add(Make("brP", L(ar, "حصص المخرجات = 100%", "Output shares = 100%"),
                    100, r.Rows.Sum(x => x.OutShare), 0.01m * (r.Rows.Count + 1)));
            return list;
        }
    }
}
