/*
 * Reads a UBL e-invoice XML string, plain or base64-encoded, into a flat UblInfo record. The
 * record holds identifiers, dates, type code, seller and buyer tax numbers, ICV, billing reference
 * and header totals. VatUbl.Parse walks the tree by local element name through Child and Val,
 * which turn a missing element into null or "" so that chained lookups don't throw. Tax numbers
 * pass through VatTrn.Normalize, which VatTrn.IsValid also uses for its 15-digit check. Parse
 * reports problems through Ok and Error on the returned record.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Visual.Analytics.VatAudit
{
    /// <summary>Saudi VAT-number normalisation/validation. A valid VAT number
    /// is 15 digits starting AND ending with 3; Normalize keeps the digits only
    /// and IsValid checks the 3...3 envelope.</summary>
    public static class VatTrn
    {
        public static string Normalize(string s)
        {
            // Null, empty or blank input gives "", so callers still get a string and IsValid then
            // fails on length.
            if (string.IsNullOrWhiteSpace(s)) return "";
            // canonical digits only: Latin, Arabic-Indic and Eastern Arabic-Indic
            var b = new StringBuilder(s.Length);
            // Any character outside the three digit ranges is dropped, e.g. "٣٠٠ 123-45" becomes
            // "30012345".
            foreach (var c in s)
            {
                if (c >= '0' && c <= '9') b.Append(c);
                else if (c >= '\u0660' && c <= '\u0669') b.Append((char)('0' + (c - '\u0660')));
                else if (c >= '\u06F0' && c <= '\u06F9') b.Append((char)('0' + (c - '\u06F0')));
            }
            return b.ToString();
        }

        /// <summary>
        /// Validity is judged on the normalized form, so "3001-2345-6789-003" becomes
        /// 300123456789003, which has 15 digits with 3 at both ends and passes.
        /// </summary>
        public static bool IsValid(string trn)
        {
            var d = Normalize(trn);
            // The length test runs first, so d[14] is only read when the string has 15 characters.
            return d.Length == 15 && d[0] == '3' && d[14] == '3';
        }
    }

    public sealed class UblInfo
    {
        public string Id, Uuid, IssueDate, IssueTime, TypeCode, TypeName;
        public string SellerTrn, BuyerTrn; // normalized; "" = element absent
        public string Currency, BillingRef;
        /// <summary>
        /// Stays null unless an AdditionalDocumentReference with ID "ICV" carries a UUID that
        /// parses as an integer.
        /// </summary>
        public long? Icv;
        /// <summary>
        /// A missing or unparseable amount is stored as 0, so a zero here does not tell an absent
        /// amount from a real zero.
        /// </summary>
        public decimal Net, Vat, Total;
        public bool Ok; public string Error;
    }

    /// <summary>UBL 2.1 e-invoice XML reader. Element matching is by
    /// LOCAL name (cbc:/cac: prefixes are cosmetic); amounts are parsed
    /// invariantly. A failure yields Ok=false with the error - never an
    /// exception out.</summary>
    public static class VatUbl
    {
        public static UblInfo Parse(string raw, bool base64)
        {
            var u = new UblInfo();
            if (string.IsNullOrWhiteSpace(raw)) { u.Error = "empty"; return u; }
            // Any exception, including an XML parse error, is caught below, and its message is cut
            // to 200 characters into Error.
            try
            {
                var txt = raw;
                if (base64)
                {
                    // If decoding fails, the raw text is parsed unchanged, so plain XML passed
                    // with base64=true still goes through.
                    try { txt = Encoding.UTF8.GetString(Convert.FromBase64String(raw.Trim())); }
                    catch { txt = raw; }
                }
                // tolerate a BOM / leading junk before the XML
                var i = txt.IndexOf('<');
                // With i = 0 the text is unchanged; with i = -1 (no '<') XDocument.Parse rejects
                // it and the catch records the error.
                if (i > 0) txt = txt.Substring(i);
                var doc = XDocument.Parse(txt).Root;
                if (doc == null) { u.Error = "no root"; return u; }

                u.Id = Val(doc, "ID");
                // Trimmed and lowercased, so two UUIDs that differ only in case or surrounding
                // spaces give the same value.
                u.Uuid = (Val(doc, "UUID") ?? "").Trim().ToLowerInvariant();
                u.IssueDate = Val(doc, "IssueDate");
                u.IssueTime = Val(doc, "IssueTime");
                u.Currency = Val(doc, "DocumentCurrencyCode");
                var tc = Child(doc, "InvoiceTypeCode");
                if (tc != null)
                {
                    u.TypeCode = (tc.Value ?? "").Trim();
                    // The attribute is matched by local name, like the elements; when it is
                    // missing, TypeName is "" rather than null.
                    var nm = tc.Attributes().FirstOrDefault(a => a.Name.LocalName == "name");
                    u.TypeName = nm == null ? "" : (nm.Value ?? "").Trim();
                }
                // ICV rides in an AdditionalDocumentReference with ID "ICV".
                foreach (var adr in doc.Elements().Where(x => x.Name.LocalName == "AdditionalDocumentReference"))
                {
                    long ic;
                    // When several ICV references parse, the last one wins.
                    if (string.Equals(Val(adr, "ID"), "ICV", StringComparison.OrdinalIgnoreCase)
                        && long.TryParse(Val(adr, "UUID"),
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out ic))
                        u.Icv = ic;
                }
                // Child returns null for a null parent, so this chain yields null if either level
                // is missing, and Val then gives "".
                var br = Child(Child(doc, "BillingReference"), "InvoiceDocumentReference");
                u.BillingRef = Val(br, "ID");

                // A missing party path gives "", which Normalize keeps as "", matching the field's
                // "" = absent rule.
                u.SellerTrn = VatTrn.Normalize(Val(Child(Child(Child(doc, "AccountingSupplierParty"), "Party"), "PartyTaxScheme"), "CompanyID"));
                u.BuyerTrn = VatTrn.Normalize(Val(Child(Child(Child(doc, "AccountingCustomerParty"), "Party"), "PartyTaxScheme"), "CompanyID"));

                var lmt = Child(doc, "LegalMonetaryTotal");
                u.Net = Num(Val(lmt, "TaxExclusiveAmount"));
                u.Total = Num(Val(lmt, "TaxInclusiveAmount"));
                // header TaxTotal (direct child <cac:TaxTotal>) TaxAmount;
                // lines carry their own.
                var htt = doc.Elements().FirstOrDefault(x => x.Name.LocalName == "TaxTotal");
                // Without a direct-child TaxTotal, htt is null and Vat becomes 0.
                u.Vat = Num(Val(htt, "TaxAmount"));
                // Success needs only the totals element and a non-empty UUID. When both are
                // missing, Error names the totals.
                u.Ok = lmt != null && !string.IsNullOrEmpty(u.Uuid);
                if (!u.Ok) u.Error = lmt == null ? "no totals" : "no uuid";
            }
            catch (Exception ex) { u.Ok = false; u.Error = Cut(ex.Message, 200); }
            return u;
        }

        private static XElement Child(XElement e, string n)
        {
            // Takes the first match by local name only, so namespaces are ignored and later
            // elements with the same name are skipped.
            return e == null ? null : e.Elements().FirstOrDefault(x => x.Name.LocalName == n);
        }
        private static string Val(XElement e, string n)
        {
            var c = Child(e, n);
            return c == null ? "" : (c.Value ?? "").Trim();
        }
        private static decimal Num(string s)
        {
            decimal d;
            // NumberStyles.Any with the invariant culture reads "1,150.00" as 1150.00; text that
            // cannot be parsed gives 0.
            return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }
        internal static string Cut(string s, int n)
        {
            // Null or empty input passes through unchanged; longer strings keep their first n
            // characters.
            return string.IsNullOrEmpty(s) ? s : (s.Length <= n ? s : s.Substring(0, n));
        }
    }
}
