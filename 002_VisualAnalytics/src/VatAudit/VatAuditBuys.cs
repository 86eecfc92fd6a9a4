/*
 * Audits the purchases (type 20) and purchase returns (type 21) of a date range in a SQL Server
 * database and fills a BuyCheckResult with counts, VAT totals and finding rows. Run first checks
 * which tables and columns exist and builds its queries around them. It then reads one head per
 * document, adds the VAT expected from each document's lines, and collects other purchases that
 * share a supplier and book number. Analyze turns these into findings of kinds 1 to 4 and their
 * totals. Steps share the Head objects through a dictionary keyed on type and id.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// Buy-side audit: checks every purchase (and purchase-return) of the period
    /// and reports the attached input VAT that is at risk.
    /// </summary>
    public static class VatAuditBuys
    {
        /// <summary>Human names of the buy finding types.</summary>
        public static string KindName(int k, bool ar)
        {
            // Any kind outside 1 to 4 yields an empty string; ar chooses the Arabic text over the
            // English one.
            switch (k)
            {
                case 1: return ar ? "فاتورة شراء بضريبة ولا رقم ضريبي صالحاً للمورد" : "Purchase with VAT and no valid supplier VAT number";
                case 2: return ar ? "رقم الدفتر (فاتورة المورد) مكرر للمورد نفسه" : "Book number (supplier invoice) repeated for the same supplier";
                case 3: return ar ? "المورد والتاريخ والمبلغ نفسها (تكرار محتمل)" : "Same supplier, date and amount (possible duplicate)";
                case 4: return ar ? "ضريبة الفاتورة لا تساوي نسبة أسطرها" : "Invoice VAT does not match its line rates";
                default: return "";
            }
        }

        /// <summary>Rates are per line; every summed line carries its own rounding share.</summary>
        public static decimal RateTol(int lines)
        {
            // Tolerance grows by half a cent for each line after the first: 1 line gives 0.05, 5
            // lines give 0.05 + 4 × 0.005 = 0.07, and 0 lines is clamped to 0.05.
            return 0.05m + 0.005m * Math.Max(0, lines - 1);
        }

        /// <summary>Any country code other than those of Saudi Arabia.</summary>
        public static bool IsForeign(string countryCode)
        {
            // Null becomes empty, and the code is trimmed and uppercased, so " sa " counts as
            // domestic; an empty code is not foreign, so a supplier with no country still goes
            // through the tax number check.
            string c = (countryCode ?? "").Trim().ToUpperInvariant();
            return c.Length > 0 && c != "SA" && c != "SAU" && c != "KSA";
        }

        /// <summary>
        /// One document row; Lines and Expected are set later by the line query, and twin entries
        /// built for kind 2 fill only IID, INum, Date and InvName.
        /// </summary>
        private sealed class Head
        {
            public int IID, IType, PropId, BranchId;
            public int Party, Lines;
            public DateTime Date;
            public string INum, Name, CardTrn, InvTrn, InvName, Country, BookNo;
            public bool HasCard, NoMat;
            public decimal Vat, Total, Expected;
        }

        private static string S(SqlDataReader r, int i)
        {
            return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
        }
        private static int I(SqlDataReader r, int i)
        {
            return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture);
        }
        private static decimal M(SqlDataReader r, int i)
        {
            return r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture);
        }
        private static decimal R2(decimal v)
        {
            // Rounds half away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
            return Math.Round(v, 2, MidpointRounding.AwayFromZero);
        }
        private static string Ymd(DateTime d)
        {
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>The book number as text, whatever its storage shape; zero means none.</summary>
        private static string BookNoText(SqlDataReader r, int i)
        {
            // A null column gives no book number.
            if (r.IsDBNull(i))
            {
                return "";
            }
            decimal v;
            try
            {
                // Text that is not numeric makes Convert throw, and the catch falls back to the
                // trimmed raw text.
                v = Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return S(r, i).Trim();
            }
            // Numbers are printed without trailing zeros, so 1234.50 becomes "1234.5" and 1000
            // stays "1000"; zero is treated as no book number.
            return v == 0 ? "" : v.ToString("0.######", CultureInfo.InvariantCulture);
        }

        private static bool TableExists(SqlConnection cn, string table)
        {
            // OBJECT_ID with type U is non-null only for a user table in the dbo schema.
            using (var c = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo." + table + "', N'U') IS NULL THEN 0 ELSE 1 END", cn))
            {
                return Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
            }
        }

        /// <summary>Where clause over tblBayInvoice alias h: live purchases and returns of the period.</summary>
        internal static string Where(bool hasPending, int branch)
        {
            // Keeps live documents of both types; the pending filter is added only when that
            // column exists, and the date range is half-open, from @f up to but not including @t.
            return " WHERE h.IType IN (20,21) AND ISNULL(h.IsDelete,0) = 0"
                + (hasPending ? " AND ISNULL(h.IsPending,0) = 0" : "")
                + " AND h.IDate >= @f AND h.IDate < @t"
                + (branch > 0 ? " AND ISNULL(h.BranchID,0) = @b" : "");
        }

        internal static void Params(SqlCommand cmd, DateTime from, DateTime toExclusive, int branch)
        {
            // Both bounds are cut to the day, and @b is added under the same branch > 0 test as
            // Where, so the parameters match the SQL text built for the same branch.
            cmd.Parameters.AddWithValue("@f", from.Date);
            cmd.Parameters.AddWithValue("@t", toExclusive.Date);
            if (branch > 0)
            {
                cmd.Parameters.AddWithValue("@b", branch);
            }
        }

        /// <summary>
        /// Returns an empty result when the purchase table is missing; otherwise it runs up to
        /// three queries on one open connection and then calls Analyze.
        /// </summary>
        public static BuyCheckResult Run(string cs, DateTime from, DateTime toExclusive, int branch, bool ar, VatIncl incl = default(VatIncl))
        {
            var res = new BuyCheckResult();
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!TableExists(cn, "tblBayInvoice"))
                {
                    return res;
                }
                // Each missing column or table is replaced in the SQL below by a constant or a
                // dropped join, so the queries still run on older schemas.
                bool hasPending = VatAuditStats.HasColumn(cn, "tblBayInvoice", "IsPending");
                bool hasPwt = VatAuditStats.HasColumn(cn, "tblBayInvoice", "PrzWithTax");
                bool myNum = VatAuditStats.HasColumn(cn, "tblBayInvoice", "MyNum");
                bool hasCS = TableExists(cn, "tblCustSupp");
                bool hasTax = hasCS && VatAuditStats.HasColumn(cn, "tblCustSupp", "TaxNum");
                bool hasCC = hasCS && VatAuditStats.HasColumn(cn, "tblCustSupp", "CountryCode");
                bool hasII = TableExists(cn, "tblInfoInvoice") && VatAuditStats.HasColumn(cn, "tblInfoInvoice", "CSTaxNum");
                bool hasIIName = hasII && VatAuditStats.HasColumn(cn, "tblInfoInvoice", "CSName");
                bool hasMat = TableExists(cn, "tblMatMoves");
                bool hasMatDel = hasMat && VatAuditStats.HasColumn(cn, "tblMatMoves", "IsDelete");
                // These flags tell the caller that book-number checks or card tax numbers were not
                // available for this database.
                res.NoBookNo = !myNum;
                res.NoCardTrn = !hasTax;
                var branchNames = VatAuditBooks.Branches(cn, ar).ToDictionary(b => b.Id, b => b.Name);

                string where = Where(hasPending, branch);

                // the supplier side: who is the party, with its tax number and country
                string sqlH = "SELECT h.IID, h.IType, ISNULL(h.INum,''), h.IDate, ISNULL(h.PropID,0), ISNULL(h.BranchID,0), "
                    + "ISNULL(CASE WHEN h.IType = 20 THEN h.AIDcredit ELSE h.AIDdebt END,0), "
                    + "ISNULL(a.ANa,''), ISNULL(a.ENa,''), ISNULL(h.TaxTotal,0), ISNULL(h.Total,0), "
                    + (myNum ? "h.MyNum" : "0") + ", "
                    + (hasCS ? "c.Has, " + (hasTax ? "ISNULL(c.TaxNum,'')" : "''") + ", " + (hasCC ? "ISNULL(c.CountryCode,'')" : "''") : "0, '', ''") + ", "
                    + (hasII ? "ISNULL(f.CSTaxNum,''), " + (hasIIName ? "ISNULL(f.CSName,'')" : "''") : "'', ''")
                    + " FROM dbo.tblBayInvoice h"
                    + " LEFT JOIN dbo.tblAccounts a ON a.AID = CASE WHEN h.IType = 20 THEN h.AIDcredit ELSE h.AIDdebt END "
                    + (hasCS ? "OUTER APPLY (SELECT TOP 1 1 AS Has" + (hasTax ? ", cs.TaxNum" : "") + (hasCC ? ", cs.CountryCode" : "")
                        + " FROM dbo.tblCustSupp cs WHERE cs.AID = CASE WHEN h.IType = 20 THEN h.AIDcredit ELSE h.AIDdebt END) c " : "")
                    + (hasII ? "OUTER APPLY (SELECT TOP 1 fi.CSTaxNum" + (hasIIName ? ", fi.CSName" : "") + " FROM dbo.tblInfoInvoice fi"
                        + " WHERE fi.IID = h.IID AND fi.IType = h.IType) f " : "")
                    + where + " ORDER BY h.IDate, h.IID";
                // Column order in sqlH (0 to 16) must match the reader indexes used below; the
                // party is the credit account for a purchase and the debit account for a return,
                // and each OUTER APPLY TOP 1 keeps exactly one row per head.
                var heads = new List<Head>();
                // The key puts IType in the high 32 bits and the IID in the low 32, e.g. type 20
                // and IID 5 give 20 × 2^32 + 5, so equal IIDs of different types do not collide;
                // the uint cast keeps a negative IID from spreading its sign bits into the type.
                var byDoc = new Dictionary<long, Head>();
                var cmd = new SqlCommand(sqlH, cn) { CommandTimeout = 300 };
                using (cmd)
                {
                    Params(cmd, from, toExclusive, branch);
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // A null date becomes DateTime.MinValue, which later prints as empty;
                            // NoMat is set when there is no line table, which turns off kind 4.
                            var h = new Head
                            {
                                IID = I(rd, 0),
                                IType = I(rd, 1),
                                INum = S(rd, 2).Trim(),
                                Date = rd.IsDBNull(3) ? DateTime.MinValue : Convert.ToDateTime(rd.GetValue(3), CultureInfo.InvariantCulture),
                                PropId = I(rd, 4),
                                BranchId = I(rd, 5),
                                Party = I(rd, 6),
                                Name = (ar ? S(rd, 7) : S(rd, 8)).Trim(),
                                Vat = M(rd, 9),
                                Total = M(rd, 10),
                                BookNo = BookNoText(rd, 11),
                                HasCard = I(rd, 12) == 1,
                                CardTrn = S(rd, 13).Trim(),
                                Country = S(rd, 14).Trim(),
                                InvTrn = S(rd, 15).Trim(),
                                InvName = S(rd, 16).Trim(),
                                NoMat = !hasMat
                            };
                            // When the name in the chosen language is blank, the other language's
                            // name is used.
                            if (h.Name.Length == 0)
                            {
                                h.Name = (ar ? S(rd, 8) : S(rd, 7)).Trim();
                            }
                            heads.Add(h);
                            byDoc[(long)h.IType << 32 | (uint)h.IID] = h;
                        }
                    }
                }

                // Builds the net line value as Quant × LPrice × (1 − (Dis + Dis2)/100). With
                // VAT-inclusive prices, a line of 2 × 115 at 15% gives 230 / 1.15 = 200 net and 30
                // VAT. incl.Buy treats every line with a positive rate as inclusive. Otherwise
                // this applies only when the head's PrzWithTax is nonzero, and only if that column
                // exists.
                if (hasMat && heads.Count > 0)
                {
                    // Expected VAT from the lines: the net value of each line times its own rate.
                    // Prices that include VAT are brought back to net before the rate is applied.
                    string value = incl.Buy
                        ? "CASE WHEN ISNULL(m.TaxRateLn,0) > 0 THEN ISNULL(m.Quant,0) * ISNULL(m.LPrice,0) * (1 - (ISNULL(m.Dis,0) + ISNULL(m.Dis2,0)) / 100.0) / (1 + ISNULL(m.TaxRateLn,0) / 100.0) ELSE ISNULL(m.Quant,0) * ISNULL(m.LPrice,0) * (1 - (ISNULL(m.Dis,0) + ISNULL(m.Dis2,0)) / 100.0) END"
                        : (hasPwt
                            ? "CASE WHEN ISNULL(h.PrzWithTax,0) <> 0 AND ISNULL(m.TaxRateLn,0) > 0 THEN ISNULL(m.Quant,0) * ISNULL(m.LPrice,0) * (1 - (ISNULL(m.Dis,0) + ISNULL(m.Dis2,0)) / 100.0) / (1 + ISNULL(m.TaxRateLn,0) / 100.0) ELSE ISNULL(m.Quant,0) * ISNULL(m.LPrice,0) * (1 - (ISNULL(m.Dis,0) + ISNULL(m.Dis2,0)) / 100.0) END"
                            : "ISNULL(m.Quant,0) * ISNULL(m.LPrice,0) * (1 - (ISNULL(m.Dis,0) + ISNULL(m.Dis2,0)) / 100.0)");
                    string sqlM = "SELECT h.IID, h.IType, COUNT(*), SUM(" + value + " * ISNULL(m.TaxRateLn,0) / 100.0) "
                        + "FROM dbo.tblBayInvoice h INNER JOIN dbo.tblMatMoves m ON m.IID = h.IID AND m.IType = h.IType"
                        + where + (hasMatDel ? " AND ISNULL(m.IsDelete,0) = 0" : "") + " GROUP BY h.IID, h.IType";
                    var mcmd = new SqlCommand(sqlM, cn) { CommandTimeout = 300 };
                    using (mcmd)
                    {
                        Params(mcmd, from, toExclusive, branch);
                        using (var rd = mcmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                Head h;
                                // Line totals for documents not read into byDoc are ignored.
                                if (byDoc.TryGetValue((long)I(rd, 1) << 32 | (uint)I(rd, 0), out h))
                                {
                                    h.Lines = I(rd, 2);
                                    h.Expected = M(rd, 3);
                                }
                            }
                        }
                    }
                }

                // other purchases of the same supplier under the same book number
                var twins = new Dictionary<int, List<Head>>();
                // Only in-period purchases with a nonzero MyNum are searched, but the matched
                // purchases o are not limited by date or branch, so twins may lie outside the
                // period.
                if (myNum)
                {
                    string sqlD = "SELECT h.IID, o.IID, ISNULL(o.INum,''), o.IDate, "
                        + (hasIIName ? "ISNULL(fo.CSName,'')" : "''")
                        + " FROM dbo.tblBayInvoice h INNER JOIN dbo.tblBayInvoice o"
                        + " ON o.IType = 20 AND o.IID <> h.IID AND o.AIDcredit = h.AIDcredit AND o.MyNum = h.MyNum"
                        + " AND ISNULL(o.IsDelete,0) = 0" + (hasPending ? " AND ISNULL(o.IsPending,0) = 0" : "")
                        + (hasIIName ? " OUTER APPLY (SELECT TOP 1 fi.CSName FROM dbo.tblInfoInvoice fi WHERE fi.IID = o.IID AND fi.IType = o.IType) fo" : "")
                        + where + " AND h.IType = 20 AND ISNULL(h.MyNum,0) <> 0"
                        + " ORDER BY o.IDate, o.IID";
                    var dcmd = new SqlCommand(sqlD, cn) { CommandTimeout = 300 };
                    using (dcmd)
                    {
                        Params(dcmd, from, toExclusive, branch);
                        using (var rd = dcmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                // Twins are keyed by the in-period purchase's IID alone, which is
                                // safe because this query returns type 20 only.
                                int d = I(rd, 0);
                                List<Head> l;
                                if (!twins.TryGetValue(d, out l))
                                {
                                    twins[d] = l = new List<Head>();
                                }
                                l.Add(new Head
                                {
                                    IID = I(rd, 1),
                                    INum = S(rd, 2).Trim(),
                                    Date = rd.IsDBNull(3) ? DateTime.MinValue : Convert.ToDateTime(rd.GetValue(3), CultureInfo.InvariantCulture),
                                    InvName = S(rd, 4).Trim()
                                });
                            }
                        }
                    }
                }

                // Analyze fills res in place, including its Rows, counts and VAT totals.
                Analyze(heads, twins, branchNames, ar, res);
            }
            return res;
        }

        private static string NameOf(Head h)
        {
            // When the invoice-info name differs from the account name, both are shown, e.g. "A /
            // B"; if the account name is blank, only the invoice-info name is used.
            return h.InvName.Length > 0 && !string.Equals(h.InvName, h.Name, StringComparison.OrdinalIgnoreCase)
                ? (h.Name.Length > 0 ? h.Name + " / " + h.InvName : h.InvName)
                : h.Name;
        }

        private static BuyCheckRow Row(int kind, Head h, Dictionary<int, string> brMap, bool ar)
        {
            // The tax number on the invoice info wins over the one on the supplier card; amounts
            // are rounded to two places.
            return new BuyCheckRow
            {
                Kind = kind,
                IID = h.IID,
                IType = h.IType,
                INum = h.INum,
                IDate = h.Date == DateTime.MinValue ? "" : Ymd(h.Date),
                PropId = h.PropId,
                BranchId = h.BranchId,
                Branch = VatAuditBooks.BranchName(brMap, h.BranchId, ar),
                PartyAid = h.Party,
                Supplier = NameOf(h),
                Trn = h.InvTrn.Length > 0 ? h.InvTrn : h.CardTrn,
                HasCard = h.HasCard,
                BookNo = h.BookNo,
                Total = R2(h.Total),
                Vat = R2(h.Vat),
                Lines = h.Lines
            };
        }

        private static string TwinText(IEnumerable<Head> l)
        {
            // Lists up to five documents as "number (date)", joined with an Arabic comma; with
            // seven twins the text ends in " (+2)".
            var a = l.ToList();
            string s = string.Join("، ", a.Take(5).Select(o => o.INum + " (" + (o.Date == DateTime.MinValue ? "" : Ymd(o.Date)) + ")"));
            return a.Count > 5 ? s + " (+" + (a.Count - 5).ToString(CultureInfo.InvariantCulture) + ")" : s;
        }

        private static void Analyze(List<Head> heads, Dictionary<int, List<Head>> twins, Dictionary<int, string> brMap, bool ar, BuyCheckResult res)
        {
            // Three passes fill rows: kinds 1 and 4 per document, then kind 2 from twins, then
            // kind 3 from same-day groups; a final pass totals them.
            var rows = res.Rows;
            var supp = new HashSet<string>(StringComparer.Ordinal);

            foreach (var h in heads)
            {
                if (h.IType == 20)
                {
                    // Input VAT is purchases minus returns.
                    res.Invoices++;
                    res.InputVat += h.Vat;
                }
                else
                {
                    res.Returns++;
                    res.InputVat -= h.Vat;
                }
                // Kind 1 covers only purchases whose VAT is at least 0.01 in absolute value; a
                // valid number on either the invoice info or the card is enough to pass.
                if (h.IType == 20 && Math.Abs(h.Vat) >= 0.01m)
                {
                    res.WithVat++;
                    if (IsForeign(h.Country))
                    {
                        // a foreign supplier's tax number is the country's, not 15 digits: never a finding
                        res.Foreign++;
                        res.ForeignVat += h.Vat;
                    }
                    else if (VatTrn.IsValid(h.InvTrn) || VatTrn.IsValid(h.CardTrn))
                    {
                        res.TrnOk++;
                    }
                    else
                    {
                        var r = Row(1, h, brMap, ar);
                        rows.Add(r);
                        // supp counts distinct kind-1 suppliers by the same key that SuppliersOf
                        // groups on.
                        supp.Add(SupplierKey(r));
                    }
                }

                decimal diff = R2(h.Vat - h.Expected);
                // Applies to purchases and returns alike: VAT 30.10 against an expected 30.00 on
                // one line differs by 0.10 > 0.05, giving a kind-4 row with Diff 0.10.
                if (!h.NoMat && Math.Abs(h.Vat - h.Expected) > RateTol(h.Lines))
                {
                    var r = Row(4, h, brMap, ar);
                    r.Expected = R2(h.Expected);
                    r.Diff = diff;
                    rows.Add(r);
                }
            }

            // duplicate candidates: same supplier, same book number, another attached purchase
            var bkIds = new Dictionary<string, int>(StringComparer.Ordinal);
            // Records purchases that already have a kind-2 row so the same document is not
            // reported again as kind 3.
            var inKind2 = new HashSet<int>();
            foreach (var h in heads)
            {
                List<Head> l;
                if (h.IType != 20 || h.BookNo.Length == 0 || !twins.TryGetValue(h.IID, out l))
                {
                    continue;
                }
                // Without a supplier card, twins are narrowed to those with the same invoice-info
                // name, ignoring case; if none remain, there is no finding.
                if (!h.HasCard)
                {
                    l = l.Where(o => string.Equals(o.InvName, h.InvName, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                if (l.Count == 0)
                {
                    continue;
                }
                var all = l.Concat(new[] { h });
                // Group ids start at 1 and are given per party, book number and, without a card,
                // the name, so the rows of one duplicate set share a Group.
                string key = h.Party.ToString(CultureInfo.InvariantCulture) + "|" + h.BookNo + "|" + (h.HasCard ? "" : h.InvName.ToUpperInvariant());
                int g;
                if (!bkIds.TryGetValue(key, out g))
                {
                    bkIds[key] = g = bkIds.Count + 1;
                }
                var first = all.OrderBy(o => o.Date).ThenBy(o => o.IID).First();
                var r = Row(2, h, brMap, ar);
                r.Group = g;
                // The earliest document, by date and then IID, among this purchase and its twins
                // counts as the original; every other row is marked Extra. A set whose earlier
                // twin lies outside the period shows only Extra rows.
                r.Extra = first.IID != h.IID;
                r.Twins = TwinText(l);
                rows.Add(r);
                inKind2.Add(h.IID);
            }

            // same supplier, same date, same amount (VAT included)
            var groups = heads
                .Where(h => h.IType == 20 && Math.Abs(h.Vat) >= 0.01m && !inKind2.Contains(h.IID))
                .GroupBy(h => h.Party.ToString(CultureInfo.InvariantCulture) + "|" + (h.HasCard ? "" : h.InvName.ToUpperInvariant())
                    + "|" + Ymd(h.Date.Date) + "|" + R2(h.Total).ToString(CultureInfo.InvariantCulture) + "|" + R2(h.Vat).ToString(CultureInfo.InvariantCulture),
                    StringComparer.Ordinal)
                .Where(gr => gr.Count() > 1);
            // Kind-3 group numbers continue after the kind-2 ones, so the two kinds never share a
            // Group value.
            int gnext = bkIds.Count;
            foreach (var gr in groups)
            {
                var all = gr.OrderBy(h => h.IID).ToList();
                var bn = all.Select(h => h.BookNo).ToList();
                // Skipped only when every purchase has a book number and all of them differ; a
                // blank or repeated number keeps the group.
                if (bn.All(x => x.Length > 0) && bn.Distinct(StringComparer.Ordinal).Count() == bn.Count)
                {
                    continue; // different supplier invoice numbers: genuinely different invoices
                }
                gnext++;
                for (int i = 0; i < all.Count; i++)
                {
                    var h = all[i];
                    var r = Row(3, h, brMap, ar);
                    r.Group = gnext;
                    // The lowest IID in the group is treated as the original, and only the others
                    // are marked Extra.
                    r.Extra = h.IID != all[0].IID;
                    r.Twins = TwinText(all.Where(o => o.IID != h.IID));
                    rows.Add(r);
                }
            }

            // Counts and Vats are indexed by kind 1 to 4. Kind 1 adds the full VAT, and kinds 2
            // and 3 add only Extra rows, so the original of each set is not counted. Kind 4 adds
            // the difference, negated for returns: a return with Diff 0.20 adds −0.20.
            foreach (var r in rows)
            {
                res.Counts[r.Kind]++;
                if (r.Kind == 1)
                {
                    res.Vats[1] += r.Vat;
                }
                else if (r.Kind == 2 || r.Kind == 3)
                {
                    if (r.Extra)
                    {
                        res.Vats[r.Kind] += r.Vat;
                    }
                }
                else if (r.Kind == 4)
                {
                    res.Vats[4] += r.IType == 21 ? -r.Diff : r.Diff;
                }
            }
            for (int k = 1; k <= 4; k++)
            {
                res.Vats[k] = R2(res.Vats[k]);
            }
            res.InputVat = R2(res.InputVat);
            res.ForeignVat = R2(res.ForeignVat);
            res.Suppliers = supp.Count;
            // Sorted by kind, then group for kinds 2 and 3, then date text (yyyy-MM-dd sorts by
            // date, and a blank date comes first), then IID.
            res.Rows = rows.OrderBy(x => x.Kind).ThenBy(x => x.Kind == 2 || x.Kind == 3 ? x.Group : 0)
                .ThenBy(x => x.IDate, StringComparer.Ordinal).ThenBy(x => x.IID).ToList();
        }

        /// <summary>Same party under the same number is, for the client, the same supplier.</summary>
        internal static string SupplierKey(BuyCheckRow x)
        {
            // Uses the party id alone when there is a card; otherwise the uppercased display name
            // is added, which may be the combined "A / B" form from NameOf.
            return x.PartyAid.ToString(CultureInfo.InvariantCulture) + "|" + (x.HasCard ? "" : (x.Supplier ?? "").ToUpperInvariant());
        }

        /// <summary>Suppliers whose attached VAT is at risk, biggest first — for a supplier letter.</summary>
        public static List<BuySupplierRow> SuppliersOf(IEnumerable<BuyCheckRow> rows)
        {
            // A null input gives an empty list; only kind-1 rows count, the first non-empty tax
            // number in a group is kept, and suppliers are ordered by VAT and then by invoice
            // count, both descending.
            return (rows ?? Enumerable.Empty<BuyCheckRow>()).Where(x => x.Kind == 1)
                .GroupBy(SupplierKey, StringComparer.Ordinal)
                .Select(g => new BuySupplierRow
                {
                    PartyAid = g.First().PartyAid,
                    Supplier = g.First().Supplier,
                    HasCard = g.First().HasCard,
                    Trn = g.Select(x => x.Trn).FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? "",
                    Invoices = g.Count(),
                    Vat = R2(g.Sum(x => x.Vat))
                })
                .OrderByDescending(s => s.Vat).ThenByDescending(s => s.Invoices).ToList();
        }
    }
}
