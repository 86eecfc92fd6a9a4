/*
 * Checks sales invoices (type 22) and returns (type 23) before they are sent for VAT upload, and
 * explains why each one would not go up as expected. RunWhere uses one SQL connection for all of
 * its reads. It reads invoice headers, then fills each PreRaw in place with its accepted flag,
 * lines, customer card and original invoice. It also reads the seller settings and branch CR
 * numbers, then calls Evaluate on every raw invoice. Evaluate decides the form, the buyer source,
 * the VAT the upload would send, the return checks and the upload status, and records PreIssue
 * entries (severity 1 error, 2 warning). Run and Period check a date range, and RunKeys checks
 * chosen invoices.
 */
namespace Visual.Analytics.VatAudit {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Checks a period's sales invoices and returns before they are sent to the VAT portal, and says
    /// why one would not go up as it should.
    /// Status comes from ApiNumber and IsPending on tblSaleInvoice: "1" or "2" uploaded, a failed code
    /// failed unless tblVatInfo records the invoice as accepted, pending, or else waiting.
    /// Numbers are culture-invariant strings; ar picks Arabic messages instead of English ones.
    /// </summary>
    public static class VatPreCheck {
        /// <summary>
        /// Every number, date and time is formatted and parsed with the invariant culture, so
        /// results do not depend on the machine's regional settings.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Default for the tol argument. Evaluate reports a VAT difference, or returns exceeding
        /// their original, only when the gap is strictly greater than tol.
        /// </summary>
        public const decimal DefaultTolerance = 0.05m;

        public static int StatusOf(string apiNumber, int isPending) {
            // Without an accepted flag, failed codes keep their failed status.
            return StatusOf(apiNumber, isPending, false);
        }

        /// <summary>
        /// 1 uploaded, 2 failed, 3 pending, 0 waiting. A failed code counts as uploaded when the
        /// invoice is recorded as accepted.
        /// </summary>
        public static int StatusOf(string apiNumber, int isPending, bool accepted) {
            // Null becomes empty and spaces are trimmed, so " 1 " counts as uploaded.
            string api = (apiNumber ?? "").Trim();
            // The order of the tests sets priority. Example: code "11" with isPending 1 gives 3
            // (pending), but gives 1 when accepted is true. Uploaded codes win over the pending
            // flag.
            if (api == "1" || api == "2") return 1;
            if (accepted && FailedCode(api)) return 1;
            if (isPending == 1) return 3;
            // A failed code reports 2 only when the invoice is not flagged pending.
            if (FailedCode(api)) return 2;
            // Any other code, including empty or unknown ones, counts as waiting.
            return 0;
        }

        /// <summary>
        /// The ApiNumber codes that mark a failed upload: "3", "11", "12" and "13".
        /// </summary>
        public static bool FailedCode(string apiNumber) {
            // Trimmed the same way as in StatusOf, so both methods read the same code.
            string api = (apiNumber ?? "").Trim();
            return api == "3" || api == "11" || api == "12" || api == "13";
        }

        public static bool ValidTrn(string v) {
            // Passes when the value is exactly 15 characters long and its first and last
            // characters are '3'. The value is not trimmed here, and null fails.
            return v != null && v.Length == 15 && v.StartsWith("3") && v.EndsWith("3");
        }

        static bool Digits(string s, int len) {
            // True only for exactly len characters, all ASCII 0 to 9. Example: "12345" with len 5
            // passes; "1234 " and null fail.
            return s != null && s.Length == len && s.All(ch => ch >= '0' && ch <= '9');
        }

        static string Norm(string t) {
            // A three-character identity type is upper-cased; anything else, including null or
            // empty, becomes "CRN". Example: "nat" gives "NAT", "ID" gives "CRN".
            return !string.IsNullOrEmpty(t) && t.Length == 3 ? t.ToUpper() : "CRN";
        }

        /// <summary>
        /// Buyer data taken either from the invoice's own VAT fields or from the customer card.
        /// Fields start empty, so the checks below never meet a null field.
        /// </summary>
        class Buyer {
            public string Name = "", IdNo = "", AddNo = "", IdType = "", Vat = "";
            public string Street = "", Building = "", Zip = "", City = "", District = "";
        }

        static List<string> Missing(Buyer c) {
            // Keys of fields that are empty or too short, in a fixed order; an empty list means
            // complete enough. Only lengths are tested here (under 4, or 2 or fewer for city).
            // District and VAT are not tested.
            var m = new List<string>();
            if (string.IsNullOrEmpty(c.Name)) m.Add("name");
            if (string.IsNullOrEmpty(c.AddNo) || c.AddNo.Length < 4) m.Add("addNo");
            if (string.IsNullOrEmpty(c.Building) || c.Building.Length < 4) m.Add("building");
            if (string.IsNullOrEmpty(c.Zip) || c.Zip.Length < 4) m.Add("postal");
            if (string.IsNullOrEmpty(c.IdNo) || c.IdNo.Length < 4) m.Add("idNo");
            if (string.IsNullOrEmpty(c.Street) || c.Street.Length < 4) m.Add("street");
            if (string.IsNullOrEmpty(c.City) || c.City.Length <= 2) m.Add("city");
            return m;
        }

        static string FieldName(string f, bool ar) {
            // Display label for a field key, Arabic when ar is set; an unknown key is returned
            // unchanged.
            switch (f) {
                case "name": return ar ? "اسم المشتري" : "Buyer name";
                case "addNo": return ar ? "الرقم الإضافي" : "Additional number";
                case "building": return ar ? "رقم المبنى" : "Building number";
                case "postal": return ar ? "الرمز البريدي" : "Postal code";
                case "idNo": return ar ? "رقم السجل التجاري أو الهوية" : "CR or ID number";
                case "street": return ar ? "اسم الشارع" : "Street name";
                case "city": return ar ? "المدينة" : "City";
                case "district": return ar ? "الحي" : "District";
                case "vat": return ar ? "الرقم الضريبي" : "VAT number";
            }
            return f;
        }

        static string FieldRule(string f, bool ar) {
            // Rule text shown after the label; name, district and vat fall through to "required".
            switch (f) {
                case "addNo": return ar ? "4 أرقام" : "4 digits";
                case "building": return ar ? "4 أرقام" : "4 digits";
                case "postal": return ar ? "5 أرقام" : "5 digits";
                case "idNo": return ar ? "4 خانات على الأقل" : "at least 4 characters";
                case "street": return ar ? "4 أحرف على الأقل" : "at least 4 characters";
                case "city": return ar ? "3 أحرف على الأقل" : "at least 3 characters";
            }
            return ar ? "مطلوب" : "required";
        }

        static string FieldValue(Buyer c, string f) {
            // Current value shown as Have on an issue; an unknown key gives empty.
            switch (f) {
                case "name": return c.Name;
                case "addNo": return c.AddNo;
                case "building": return c.Building;
                case "postal": return c.Zip;
                case "idNo": return c.IdNo;
                case "street": return c.Street;
                case "city": return c.City;
                case "district": return c.District;
                case "vat": return c.Vat;
            }
            return "";
        }

        /// <summary>
        /// Rounds to two decimals by formatting with "0.00" and parsing back, so the number equals
        /// what the text shows. Example: 12.346 becomes 12.35.
        /// </summary>
        static double P2(double v) { return double.Parse(v.ToString("0.00", Inv), Inv); }

        /// <summary>
        /// Works only on r, seller, tol and now, with no database access. Runs in stages: form and
        /// buyer, buyer issues, line VAT, return checks, then status and age.
        /// </summary>
        public static PreInvoice Evaluate(PreRaw r, PreSeller seller, decimal tol, DateTime now, bool ar) {
            var issues = new List<PreIssue>();
            // Null field or have become empty. Line is 0 for an invoice-level issue, otherwise the
            // 1-based line number.
            Action<string, int, string, string, string, int> add = (code, sev, text, field, have, line) =>
                issues.Add(new PreIssue {
                    Code = code, Sev = sev, Text = text,
                    Field = field ?? "", Have = have ?? "", Line = line
                });

            // vat keeps the raw text for the length-over-12 test; tv is trimmed and is used for
            // the 15-character test and in messages.
            string vat = r.CsTaxNum ?? "";
            string tv = vat.Trim();
            // form 1 is a tax (standard) invoice and 2 is simplified. full tracks whether buyer
            // data is good enough for form 1.
            int form = 2;
            bool full = false;
            Buyer buyer = null, inv = null, card = null;
            string from = "";
            // A trimmed 15-character number makes the invoice a tax invoice for now; later steps
            // can downgrade it.
            if (tv.Length == 15) { form = 1; full = true; }
            if (!string.IsNullOrEmpty(vat)) {
                // More than 12 raw characters counts as a buyer number worth reading; a shorter
                // one makes the invoice simplified.
                if (vat.Length > 12) {
                    inv = new Buyer {
                        Name = (r.CsName ?? "").Trim(),
                        IdNo = r.VIdNo ?? "",
                        AddNo = r.VBuildAddNo ?? "",
                        IdType = Norm(string.IsNullOrEmpty(r.VCrn) ? "CRN" : r.VCrn),
                        Vat = vat,
                        Street = r.VStreet ?? "",
                        Building = r.VBuildNo ?? "",
                        Zip = r.VPoBox ?? "",
                        City = r.VCity ?? "",
                        District = r.VDistrict ?? ""
                    };
                    // full stays true only if tv had 15 characters and no field is missing.
                    full = full && Missing(inv).Count == 0;
                    // The invoice becomes the buyer source only if its number passes ValidTrn.
                    // Otherwise it drops to simplified while full stays true, which also skips the
                    // card step below.
                    if (full && !string.IsNullOrEmpty(inv.Vat)) {
                        if (ValidTrn(inv.Vat)) { buyer = inv; from = "invoice"; }
                        else form = 2;
                    }
                } else {
                    form = 2;
                    full = false;
                }
            } else {
                form = 2;
            }

            bool shortVat = false;
            // The card step runs only when the invoice data was not complete and LoadCards matched
            // a card.
            if (!full && r.Card != null) {
                string cv = (r.Card.TaxNum ?? "").Trim();
                // The form is reset from the invoice's own number, not the card's. Example: tv
                // empty and a complete card with a valid TRN gives buyer = card but form 2, which
                // the notOnInvoice warning reports later.
                if (tv.Length == 15) { form = 1; full = true; }
                else { form = 2; full = false; }
                if (!string.IsNullOrEmpty(cv)) {
                    if (cv.Length > 12) {
                        // shortVat is set whenever the card's number is longer than 12 characters;
                        // it lets the card compete as the source for the missing-field report.
                        shortVat = true;
                        card = new Buyer {
                            Name = (r.Card.ENa ?? "").Trim(),
                            IdNo = (r.Card.IdentityNumber ?? "").Trim(),
                            AddNo = (r.Card.AddStreetNumber ?? "").Trim(),
                            IdType = Norm((r.Card.IdentityType ?? "").Trim()),
                            Vat = cv,
                            Street = (r.Card.StreetName ?? "").Trim(),
                            Building = (r.Card.BuildingNumber ?? "").Trim(),
                            Zip = (r.Card.PostalCode ?? "").Trim(),
                            City = (r.Card.CityName ?? "").Trim(),
                            District = (r.Card.DistrictName ?? "").Trim()
                        };
                        // From here only card fields decide full, and buyer and from are cleared
                        // so that only the card can become the source.
                        full = Missing(card).Count == 0;
                        buyer = null;
                        from = "";
                        if (full && !string.IsNullOrEmpty(card.Vat)) {
                            if (ValidTrn(cv)) { buyer = card; from = "card"; }
                            else form = 2;
                        }
                    } else {
                        // A card number of 12 characters or fewer cannot make a tax invoice.
                        buyer = null;
                        form = 2;
                        full = false;
                    }
                } else {
                    // A card with no number leaves the invoice simplified.
                    buyer = null;
                    form = 2;
                    full = false;
                }
            } else if (buyer == null) {
                // Without a card step, a tax invoice needs a buyer chosen from the invoice;
                // otherwise it is simplified.
                form = 2;
            }

            // Suffix naming where the chosen buyer's data came from, used by the form-1 checks
            // below.
            string src = from == "card"
                ? (ar ? " (من بطاقة الزبون)" : " (from the customer card)")
                : (ar ? " (من بيانات الفاتورة)" : " (from the invoice)");
            // No usable buyer, but the invoice is form 1 or carries a valid number: this reports
            // what keeps it from being a complete tax invoice.
            if (buyer == null && (form == 1 || ValidTrn(tv))) {
                // The source with fewer missing fields is reported, and the card wins a tie.
                // Example: invoice missing 2 and card missing 2 picks the card. The card is a
                // candidate only when shortVat is set.
                Buyer best = inv;
                string bestFrom = ar ? " (من بيانات الفاتورة)" : " (from the invoice)";
                if (shortVat && card != null && (inv == null || Missing(card).Count <= Missing(inv).Count)) {
                    best = card;
                    bestFrom = ar ? " (من بطاقة الزبون)" : " (from the customer card)";
                }
                // Form 1 here means a tax invoice that goes up without a buyer. Otherwise a valid
                // number is downgraded to simplified, and the number is kept as Have.
                if (form == 1) add("Buyer.incomplete", 1,
                    ar
                        ? "فاتورة ضريبية وبيانات المشتري ناقصة: سيرفعها البرنامج بلا مشترٍ، فتعتمدها الهيئة بتحذيرات (BR-KSA-42، BR-KSA-81) وتبقى ناقصة لا يستفيد منها المشتري"
                        : "A tax invoice with incomplete buyer data: it goes up with no buyer, ZATCA clears it with warnings (BR-KSA-42, BR-KSA-81) and it stays incomplete for the buyer", "", "", 0);
                else add("Buyer.downgraded", 1,
                    ar
                        ? "على الفاتورة رقم ضريبي صحيح وبيانات المشتري ناقصة: ستُرفع مبسطة بدل ضريبية"
                        : "The invoice carries a valid VAT number but the buyer data is incomplete: it goes up as simplified, not as a tax invoice", "vat", tv, 0);
                // Each missing field from Missing is listed with its rule and source.
                if (best != null) {
                    foreach (string f in Missing(best))
                        add("Buyer." + f, 1,
                            FieldName(f, ar) + (ar ? " ناقص: " : " is missing or short: ") + FieldRule(f, ar) + bestFrom, f, FieldValue(best, f), 0);
                    // District is not part of Missing, so a blank district is checked here on its
                    // own.
                    if (string.IsNullOrWhiteSpace(best.District))
                        add("Buyer.district", 1,
                            FieldName("district", ar) + (ar ? " فارغ، والهيئة تشترطه في الفاتورة الضريبية" : " is empty; ZATCA requires it on a tax invoice") + bestFrom, "district", "", 0);
                    // Card Name comes from ENa, so this warns when the chosen card has only an
                    // Arabic name.
                    if (ReferenceEquals(best, card) && string.IsNullOrEmpty(card.Name) && !string.IsNullOrWhiteSpace(r.Card.ANa))
                        add("Buyer.cardEnName", 2,
                            ar ? "بطاقة الزبون بلا اسم إنجليزي، وبرنامج الرفع يأخذ الاسم الإنجليزي منها" : "The customer card has no English name, which the upload reads", "name", "", 0);
                }
            } else if (form == 1 && buyer != null) {
                // With a buyer chosen for a tax invoice, the stricter digit rules apply: building
                // and postal code are errors, the additional number is a warning.
                if (!Digits(buyer.Building, 4))
                    add("Buyer.building", 1, FieldName("building", ar) + (ar ? " يجب أن يكون 4 أرقام" : " must be 4 digits") + src, "building", buyer.Building, 0);
                if (!Digits(buyer.Zip, 5))
                    add("Buyer.postal", 1, FieldName("postal", ar) + (ar ? " يجب أن يكون 5 أرقام" : " must be 5 digits") + src, "postal", buyer.Zip, 0);
                if (string.IsNullOrWhiteSpace(buyer.District))
                    add("Buyer.district", 1, FieldName("district", ar) + (ar ? " فارغ، والهيئة تشترطه في الفاتورة الضريبية" : " is empty; ZATCA requires it on a tax invoice") + src, "district", "", 0);
                if (!Digits(buyer.AddNo, 4))
                    add("Buyer.addNo", 2, FieldName("addNo", ar) + (ar ? " يجب أن يكون 4 أرقام" : " should be 4 digits") + src, "addNo", buyer.AddNo, 0);
                // An exact string match, so an untrimmed IdNo from the invoice will not match a
                // trimmed seller CR. Skipped when there is no seller CR.
                if (seller != null && !string.IsNullOrEmpty(seller.IdentityNumber) && seller.IdentityNumber == buyer.IdNo)
                    add("Buyer.sameAsSeller", 1,
                        ar
                            ? "رقم سجل المشتري يساوي رقم سجل البائع: يرفضها برنامج الرفع"
                            : "The buyer's CR number equals the seller's: the upload refuses it", "idNo", buyer.IdNo, 0);
            }
            // A number is present but invalid and no buyer was chosen. More than 12 characters is
            // an error, with a simplified suffix when form is 2; shorter is a warning.
            if (tv.Length > 0 && !ValidTrn(tv) && buyer == null) {
                if (tv.Length > 12)
                    add("Buyer.vat", 1,
                        (ar ? "الرقم الضريبي للمشتري على الفاتورة غير صحيح (15 رقماً يبدأ وينتهي بـ 3)" : "The buyer's VAT number on the invoice is wrong (15 digits starting and ending with 3)") +
                        (form == 2 ? (ar ? ": ستُرفع مبسطة" : ": it goes up as simplified") : ""), "vat", tv, 0);
                else
                    add("Buyer.vatShort", 2, ar ? "على الفاتورة رقم ضريبي ناقص فتُرفع مبسطة" : "The invoice carries a short VAT number, so it goes up as simplified", "vat", tv, 0);
            }
            // The invoice has no number, its card has a valid TRN, and it goes up simplified: a
            // warning.
            if (tv.Length == 0 && r.Card != null && ValidTrn((r.Card.TaxNum ?? "").Trim()) && form == 2)
                add("Buyer.notOnInvoice", 2,
                    ar
                        ? "الزبون مسجّل ضريبياً في بطاقته، والفاتورة ستُرفع مبسطة لأن رقمه غير منقول إليها"
                        : "The customer is VAT-registered on the card, but the invoice goes up as simplified: the number is not on it", "vat", (r.Card.TaxNum ?? "").Trim(), 0);

            // up is the VAT the upload would send, and net is the total of the line net amounts,
            // both rebuilt from the lines.
            double up = 0, net = 0;
            if (r.Lines.Count == 0)
                add("Lines.none", 1, ar ? "فاتورة بلا أسطر: لا يستطيع البرنامج رفعها" : "An invoice with no lines: the upload cannot send it", "", "", 0);
            else {
                // Two readings of the prices. boot takes them as net and adds VAT; disc takes them
                // as VAT-inclusive and extracts it. The reading closer to the booked header tax
                // wins.
                double boot = 0, disc = 0;
                var bootNet = new double[r.Lines.Count];
                for (int k = 0; k < r.Lines.Count; k++) {
                    PreLine l = r.Lines[k];
                    // Both discount percentages are added and applied to the price; a sum of zero
                    // or less leaves the price as is. Example: price 200, Dis 10, Dis2 5 gives
                    // 170.
                    double p2 = l.Dis + l.Dis2;
                    bootNet[k] = l.Price - (p2 > 0 ? l.Price * p2 / 100.0 : 0);
                    boot += bootNet[k] * l.Quant * l.Rate / 100.0;
                    disc += bootNet[k] * l.Quant * l.Rate / (100.0 + l.Rate);
                }
                // ab means prices include VAT. Example: price 115, qty 1, rate 15, header 15 gives
                // boot 17.25 and disc 15, so ab is true and the unit net is 100. A tie goes to net
                // prices.
                bool ab = Math.Abs(disc - r.HeaderTax) < Math.Abs(boot - r.HeaderTax);
                // Net amounts summed per rate, only for 15 and 5, as the base of the uploaded VAT.
                var byRate = new Dictionary<double, double>();
                for (int k = 0; k < r.Lines.Count; k++) {
                    PreLine l = r.Lines[k];
                    // With VAT-inclusive prices the rate is taken out of the unit price. Example:
                    // 115 at 15% gives 100.
                    double unitNet = ab ? bootNet[k] / (1.0 + l.Rate / 100.0) : bootNet[k];
                    // The line amount is rounded to 3 decimals, then formatted to 2. Example:
                    // quant 3 and unit net 33.3333 give 99.9999, then 100.000, then 100.00.
                    double a = double.Parse(Math.Round(l.Quant * unitNet, 3).ToString("0.00", Inv), Inv);
                    net += a;
                    // Exact double comparisons on the rate read from TaxRateLn.
                    if (l.Rate == 15.0 || l.Rate == 5.0)
                        byRate[l.Rate] = (byRate.TryGetValue(l.Rate, out var rs) ? rs : 0) + a;
                    // Any rate other than 15 or 0, including 5, raises Tax.rate with the 1-based
                    // line number. A zero-rate line with a nonzero amount needs a class from
                    // KnownZeroClasses.
                    if (l.Rate != 15.0 && l.Rate != 0.0)
                        add("Tax.rate", 1, (ar ? "نسبة ضريبة " : "VAT rate ") + l.Rate.ToString("0.##", Inv) +
                            (ar ? "% في السطر: المعمول بها 15% أو 0%" : "% on the line: the rates in use are 15% or 0%"), "", l.Name, k + 1);
                    else if (l.Rate == 0.0 && a != 0 && !KnownZeroClasses.Contains((l.ClaNum ?? "").Trim()))
                        add("Tax.zeroClass", 1,
                            ar
                                ? "سطر بلا ضريبة ومادته بلا تصنيف إعفاء: سيُرفع «تصدير سلع» (VATEX-SA-32)"
                                : "A zero-VAT line whose item has no exemption class: it goes up as «export of goods» (VATEX-SA-32)",
                            "", l.Name, k + 1);
                }
                // VAT per rate, summed, then rounded to 2 decimals. Example: 100 at 15% and 40 at
                // 5% give 15 + 2 = 17.00.
                up = P2(byRate.Sum(g => g.Value * g.Key / 100.0));
                // Both sides are rounded, then subtracted in decimal so tol is compared exactly.
                // Example: up 17.00 and header 16.97 give 0.03, which the default 0.05 allows.
                decimal d = (decimal)up - (decimal)P2(r.HeaderTax);
                if (Math.Abs(d) > tol)
                    add("Tax.diff", 1,
                        (ar ? "الضريبة التي ستُرفع " : "The VAT that goes up ") + up.ToString("#,0.00", Inv) +
                        (ar ? " تخالف ضريبة الفاتورة في الدفاتر " : " differs from the invoice's booked VAT ") + r.HeaderTax.ToString("#,0.00", Inv) +
                        (ar ? " (الفرق " : " (difference ") + d.ToString("#,0.00", Inv) + ")", "", "", 0);
            }

            // Checks for returns only.
            if (r.Tp == 23) {
                // Ret_Guid is used when it is longer than 10 characters after trimming; otherwise
                // the original's GUID that LoadOriginals found through RetInv_ID.
                string rg = !string.IsNullOrEmpty((r.RetGuid ?? "").Trim()) && r.RetGuid.Trim().Length > 10
                    ? r.RetGuid.Trim() : (r.RetSourceGuid ?? "");
                // With no reference at all the credit note cannot point to its invoice. With a
                // reference but no original found, no further checks run.
                if (string.IsNullOrEmpty(rg))
                    add("Ret.noRef", 1, ar ? "مرتجع بلا فاتورة أصلية: إشعار الدائن يجب أن يشير إلى فاتورته" : "A return with no original invoice: a credit note must refer to its invoice", "", "", 0);
                else if (r.Orig != null) {
                    // ReturnsTax includes this return itself; the error fires when returns exceed
                    // the original's VAT by more than tol.
                    if (r.Orig.ReturnsTax - r.Orig.Tax > (double)tol)
                        add("Ret.over", 1,
                            (ar ? "ضريبة المرتجعات على الفاتورة " : "The VAT returned against invoice ") + r.Orig.Num + " (" +
                            r.Orig.ReturnsTax.ToString("#,0.00", Inv) + (ar ? ") تتجاوز ضريبتها " : ") exceeds its VAT ") + r.Orig.Tax.ToString("#,0.00", Inv), "", r.Orig.Num, 0);
                    // Checked only when the original's rates are known. Every non-zero rate on the
                    // return must appear on the original, and each missing rate is reported once.
                    if (r.Orig.Rates.Count > 0)
                        foreach (double rr in r.Lines.Select(l => l.Rate).Where(x => x != 0).Distinct())
                            if (!r.Orig.Rates.Contains(rr))
                                add("Ret.rate", 1,
                                    (ar ? "نسبة " : "Rate ") + rr.ToString("0.##", Inv) + (ar ? "% في المرتجع ليست في الفاتورة الأصلية " : "% on the return is not on the original invoice ") + r.Orig.Num, "", r.Orig.Num, 0);
                }
            }

            // Uses Accepted, which LoadAccepted set for failed-coded invoices.
            int st = StatusOf(r.ApiNumber, r.IsPending, r.Accepted);
            // The invoice moment is its date plus the parsed time of day, or midnight when the
            // time cannot be read.
            DateTime moment = r.Date.Date;
            TimeSpan tod;
            bool hasTime = TryTime(r.Time, out tod);
            if (hasTime)
                moment = moment.Add(tod);
            // Hours since the invoice, never negative for future stamps. Example: 30 hours gives
            // AgeHours 30.0.
            double age = Math.Max(0, (now - moment).TotalHours);
            // Buyer and BuyerVat come from the chosen buyer, else from the invoice text. Late
            // means simplified, not uploaded and more than 24 hours old. Errors and Warnings count
            // issues by severity.
            return new PreInvoice {
                Iid = r.Iid, Tp = r.Tp, Num = r.Num ?? "", Date = r.Date.ToString("yyyy-MM-dd", Inv),
                Time = hasTime ? tod.ToString(@"hh\:mm", Inv) : (r.Time ?? "").Trim(),
                Branch = r.Branch,
                Buyer = buyer != null ? buyer.Name : (r.CsName ?? "").Trim(),
                BuyerVat = buyer != null ? buyer.Vat : tv,
                Form = form, Status = st,
                ApiCode = (r.ApiCode ?? "").Trim(), BuyerFrom = from,
                BookTax = (decimal)P2(r.HeaderTax), UploadTax = (decimal)up, UploadNet = (decimal)P2(net),
                AgeHours = Math.Round(age, 1),
                Late = form == 2 && st != 1 && age > 24,
                Errors = issues.Count(i => i.Sev == 1),
                Warnings = issues.Count(i => i.Sev == 2),
                Issues = issues
            };
        }

        /// <summary>Reads a time of day stored as text, such as 09:51:04.1074258 or 08:50:37 PM, with the Arabic AM/PM marks accepted.</summary>
        public static bool TryTime(string s, out TimeSpan t) {
            // t stays zero on failure.
            t = TimeSpan.Zero;
            // The Arabic morning and evening marks become AM and PM before parsing.
            s = (s ?? "").Trim().Replace("ص", "AM").Replace("م", "PM");
            if (s.Length == 0) return false;
            // Tried first because it accepts both AM/PM text and fractional seconds. Only the time
            // of day is kept.
            if (DateTime.TryParse(s, Inv, DateTimeStyles.NoCurrentDateDefault, out DateTime dt)) { t = dt.TimeOfDay; return true; }
            // Fallback for plain durations, kept only within one day. Example: "1.02:00:00" is a
            // day and two hours and is rejected.
            if (TimeSpan.TryParse(s, Inv, out TimeSpan ts) && ts >= TimeSpan.Zero && ts < TimeSpan.FromDays(1)) { t = ts; return true; }
            return false;
        }

        /// <summary>
        /// Seller-wide settings checks; every issue is an error with no field, and Have carries the
        /// bad value where there is one. s must not be null.
        /// </summary>
        public static List<PreIssue> CheckSeller(PreSeller s, bool ar) {
            // Collects the seller issues for the caller.
            var r = new List<PreIssue>();
            Action<string, string, string> add = (code, text, have) =>
                r.Add(new PreIssue { Code = code, Sev = 1, Text = text, Field = "", Have = have ?? "", Line = 0 });
            // Only an error when both the Arabic and the English name are empty.
            if (string.IsNullOrEmpty(s.Name) && string.IsNullOrEmpty(s.NameEn))
                add("Seller.name", ar ? "اسم البائع فارغ في خصائص الضريبة" : "The seller name is empty in the VAT settings", "");
            // Same TRN rule as for buyers.
            if (!ValidTrn(s.Trn))
                add("Seller.trn", ar ? "الرقم الضريبي للبائع غير صحيح (15 رقماً يبدأ وينتهي بـ 3)" : "The seller VAT number is wrong (15 digits starting and ending with 3)", s.Trn);
            // The address number fields must be all digits of the exact length.
            if (!Digits(s.AddNo, 4))
                add("Seller.addNo", ar ? "الرقم الإضافي لعنوان البائع يجب أن يكون 4 أرقام" : "The seller's additional number must be 4 digits", s.AddNo);
            if (!Digits(s.Building, 4))
                add("Seller.building", ar ? "رقم مبنى البائع يجب أن يكون 4 أرقام" : "The seller's building number must be 4 digits", s.Building);
            if (!Digits(s.Postal, 5))
                add("Seller.postal", ar ? "الرمز البريدي للبائع يجب أن يكون 5 أرقام" : "The seller's postal code must be 5 digits", s.Postal);
            // Identity type and country are checked only for length (3 and 2), not for content.
            if (string.IsNullOrEmpty(s.IdentityType) || s.IdentityType.Length != 3)
                add("Seller.idType", ar ? "نوع سجل البائع (مثل CRN) يجب أن يكون 3 أحرف" : "The seller's identity type (e.g. CRN) must be 3 letters", s.IdentityType);
            if (string.IsNullOrEmpty(s.Country) || s.Country.Length != 2)
                add("Seller.country", ar ? "رمز دولة البائع يجب أن يكون حرفين (SA)" : "The seller's country code must be 2 letters (SA)", s.Country);
            // Street, city and district only need to be non-blank.
            if (string.IsNullOrWhiteSpace(s.Street))
                add("Seller.street", ar ? "اسم شارع البائع فارغ" : "The seller's street is empty", "");
            if (string.IsNullOrWhiteSpace(s.City))
                add("Seller.city", ar ? "مدينة البائع فارغة" : "The seller's city is empty", "");
            if (string.IsNullOrWhiteSpace(s.District))
                add("Seller.district", ar ? "حي البائع فارغ" : "The seller's district is empty", "");
            // An empty list means the seller settings passed.
            return r;
        }

        /// <summary>Flags a seller CR number that is empty or of eight characters or fewer, naming the branch when there is one.</summary>
        public static PreIssue CheckSellerId(string idNo, int branch, bool ar) {
            // Returns null when the CR has more than 8 characters. Example: "12345678" is flagged
            // and "123456789" passes.
            if (!string.IsNullOrEmpty(idNo) && idNo.Length > 8) {
                return null;
            }
            // Branch 0 or below adds no branch suffix.
            string where = branch > 0 ? (ar ? " (الفرع " : " (branch ") + branch + ")" : "";
            return new PreIssue { Code = "Seller.idNo", Sev = 1, Field = "", Have = idNo ?? "", Line = 0,
                Text = (ar ? "رقم السجل التجاري للبائع غير صحيح (أكثر من 8 خانات)" : "The seller's CR number is wrong (more than 8 characters)") + where };
        }

        /// <summary>
        /// Full period report: evaluates every invoice in [from, toExclusive), summarises them, and
        /// adds the VatPreOdd findings. Ms times the whole run.
        /// </summary>
        public static PreResult Run(string cs, DateTime from, DateTime toExclusive, decimal tol, DateTime now, bool ar) {
            var sw = Stopwatch.StartNew();
            var raws = new List<PreRaw>();
            // IDate must be on or after from and before toExclusive. raws receives the filled raw
            // rows for VatPreOdd.
            var items = RunWhere(cs, " AND i.IDate >= @f AND i.IDate < @t", from, toExclusive, tol, now, ar, out var seller, raws);
            // True only when there are invoices and none is uploaded; an empty period gives false.
            bool noUploads = items.Count > 0 && items.All(x => x.Status != 1);
            // To shows the last included day. Items lists only invoices with issues, or Late ones
            // unless nothing was uploaded. Not-uploaded invoices come first, those with errors
            // before the rest, then by date text (yyyy-MM-dd sorts by date) and id. ByCode counts
            // invoices per issue code, each invoice once per code.
            var res = new PreResult {
                From = from.ToString("yyyy-MM-dd", Inv), To = toExclusive.AddDays(-1).ToString("yyyy-MM-dd", Inv),
                Tolerance = tol, Standard = Count(items.Where(x => x.Form == 1)), Simplified = Count(items.Where(x => x.Form == 2)),
                Seller = seller,
                Items = items.Where(x => x.Issues.Count > 0 || (x.Late && !noUploads)).OrderBy(x => x.Status == 1 ? 1 : 0).ThenByDescending(x => x.Errors > 0).ThenBy(x => x.Date, StringComparer.Ordinal).ThenBy(x => x.Iid).ToList(),
                ByCode = items.SelectMany(x => x.Issues.Select(i => i.Code).Distinct()).GroupBy(c => c).ToDictionary(g => g.Key, g => g.Count()),
                NoUploads = noUploads
            };
            // Needs the evaluated items and the raw rows filled by RunWhere, so it must run after
            // RunWhere.
            res.Odd = VatPreOdd.Load(cs, raws, items, toExclusive, ar, out var oddUsual);
            // Number of distinct Mid values among the VatPreOdd results.
            res.OddItems = res.Odd.Select(o => o.Mid).Distinct().Count();
            res.OddUsual = oddUsual;
            // Taken after VatPreOdd.Load, so it includes that work.
            res.Ms = sw.ElapsedMilliseconds;
            return res;
        }

        /// <summary>
        /// The same period query as Run, without the summary, returning the seller issues and the
        /// filled raw rows.
        /// </summary>
        public static List<PreInvoice> Period(string cs, DateTime from, DateTime toExclusive, decimal tol, DateTime now, bool ar,
            out List<PreIssue> sellerIssues, out List<PreRaw> raws) {
            // A new list, which RunWhere fills after all loads.
            raws = new List<PreRaw>();
            return RunWhere(cs, " AND i.IDate >= @f AND i.IDate < @t", from, toExclusive, tol, now, ar, out sellerIssues, raws);
        }

        /// <summary>Checks the invoices of the listed (type, id) pairs.</summary>
        public static List<PreInvoice> RunKeys(string cs, IEnumerable<KeyValuePair<int, int>> keys, decimal tol, DateTime now, bool ar) {
            // Keeps only types 22 and 23 with positive ids, without duplicates; null keys give an
            // empty list.
            var ks = (keys ?? Enumerable.Empty<KeyValuePair<int, int>>()).Where(k => (k.Key == 22 || k.Key == 23) && k.Value > 0).Distinct().ToList();
            var all = new List<PreInvoice>();
            // The key filter does not use @f or @t, so one fixed date fills both.
            var reuse = new DateTime(1900, 1, 1);
            // At most 500 keys per query, grouped by type. Example: (22,5), (22,7), (23,5) give
            // "(i.IType = 22 AND i.IID IN (5,7)) OR (i.IType = 23 AND i.IID IN (5))".
            foreach (var chunk in Chunks(ks, 500)) {
                var g = chunk.GroupBy(k => k.Key).Select(x => "(i.IType = " + x.Key + " AND i.IID IN (" + string.Join(",", x.Select(k => k.Value.ToString(Inv))) + "))");
                // Seller issues are not returned here.
                all.AddRange(RunWhere(cs, " AND (" + string.Join(" OR ", g) + ")", reuse, reuse, tol, now, ar, out _));
            }
            // Results come back chunk by chunk, each ordered by date and id.
            return all;
        }

        /// <summary>
        /// Shared engine for all entry points. extra is added to the base filter, and the same
        /// where text also drives the line and card queries so they cover the same invoices.
        /// </summary>
        static List<PreInvoice> RunWhere(string cs, string extra, DateTime from, DateTime toExclusive, decimal tol, DateTime now, bool ar,
            out List<PreIssue> sellerIssues, List<PreRaw> rawsOut = null) {
            // face holds seller settings by number, and branchId holds each branch's CR number.
            var raws = new List<PreRaw>();
            var face = new Dictionary<int, string>();
            var branchId = new Dictionary<int, string>();
            using (var cn = new SqlConnection(cs)) {
                // Optional columns are probed first. jql gives i.col or NULL, and jqn gives a
                // tblMats column or a fallback, so the queries run on databases without them.
                Func<string, string, bool> has = (t, c) => VatAuditStats.HasColumn(cn, t, c);
                Func<string, string, string> jql = (t, c) => has(t, c) ? "i." + c : "NULL";
                Func<string, string> jqm = c => jql("tblSaleInvoice", c) + " AS " + c;
                Func<string, string, string> jqn = (c, none) => has("tblMats", c) ? c : none + " AS " + c;
                // The connection stays open through every load and closes before any Evaluate
                // call.
                cn.Open();
                // Deleted invoices are excluded, and only sales and returns are read.
                string where = " WHERE i.IType IN (22, 23) AND ISNULL(i.IsDelete, 0) = 0" + extra;
                // byKey finds a header by type and id when lines arrive.
                var byKey = new Dictionary<long, PreRaw>();
                using (var cmd = new SqlCommand(
                    "SELECT i.IID, i.IType, i.INum, i.IDate, " + jql("tblSaleInvoice", "Itime") + " AS Itime, " +
                    "ISNULL(i.BranchID, 0) AS BranchID, i.AIDdebt, i.AIDcredit, " +
                    jql("tblSaleInvoice", "RetInv_ID") + " AS RetInv_ID, " + jql("tblSaleInvoice", "Ret_Guid") + " AS Ret_Guid, " +
                    jql("tblSaleInvoice", "IsPending") + " AS IsPending, " + jql("tblSaleInvoice", "ApiNumber") + " AS ApiNumber, " +
                    jql("tblSaleInvoice", "ApiCode") + " AS ApiCode, i.TaxTotal, " +
                    "f.CSName, f.CSTaxNum, " + string.Join(", ", new[] { "VatBuildAddNo", "VatBuildNo", "VatCityName", "VatCRN", "VatDistrictName", "VatIdentityNumber", "VatPoBox", "VatStreetName" }.Select(jqm)) +
                    " FROM dbo.tblSaleInvoice i LEFT JOIN dbo.tblInfoInvoice f ON f.IID = i.IID AND f.IType = i.IType" + where + " ORDER BY i.IDate, i.IID", cn)) {
                    // Each query may run for up to 300 seconds.
                    cmd.CommandTimeout = 300;
                    // Only the date parts are sent.
                    cmd.Parameters.AddWithValue("@f", from.Date);
                    cmd.Parameters.AddWithValue("@t", toExclusive.Date);
                    using (var rd = cmd.ExecuteReader()) {
                        while (rd.Read()) {
                            // A null date becomes DateTime.MinValue; the I, S and D helpers turn
                            // nulls into 0 or empty.
                            var r = new PreRaw {
                                Iid = I(rd, "IID"), Tp = I(rd, "IType"), Num = S(rd, "INum"),
                                Date = rd.IsDBNull(rd.GetOrdinal("IDate")) ? DateTime.MinValue : Convert.ToDateTime(rd["IDate"]),
                                Time = S(rd, "Itime"), Branch = I(rd, "BranchID"), RetInvId = I(rd, "RetInv_ID"),
                                RetGuid = S(rd, "Ret_Guid"), IsPending = I(rd, "IsPending"), ApiNumber = S(rd, "ApiNumber"), ApiCode = S(rd, "ApiCode"), HeaderTax = D(rd, "TaxTotal"),
                                CsName = S(rd, "CSName"), CsTaxNum = S(rd, "CSTaxNum"),
                                VBuildAddNo = S(rd, "VatBuildAddNo"), VBuildNo = S(rd, "VatBuildNo"), VCity = S(rd, "VatCityName"),
                                VCrn = S(rd, "VatCRN"), VDistrict = S(rd, "VatDistrictName"), VIdNo = S(rd, "VatIdentityNumber"),
                                VPoBox = S(rd, "VatPoBox"), VStreet = S(rd, "VatStreetName")
                            };
                            // The customer account is the debit side for a sale and the credit
                            // side for a return, matching the CASE in LoadCards.
                            r.Aid = r.Tp == 22 ? I(rd, "AIDdebt") : I(rd, "AIDcredit");
                            // If the join yields several rows for one invoice, the first in date
                            // and id order is kept.
                            long key = Key(r.Tp, r.Iid);
                            if (!byKey.ContainsKey(key)) { byKey[key] = r; raws.Add(r); }
                        }
                    }
                }
                // Failed-coded invoices that tblVatInfo records as accepted count as uploaded.
                LoadAccepted(cn, raws.Where(x => FailedCode(x.ApiNumber)).ToList());
                // Line, card and original queries are skipped when no invoice matched.
                if (raws.Count > 0) {
                    // When the column exists, moves with cOpt2 equal to 24 are left out.
                    string uvf = has("tblMatMoves", "cOpt2") ? " AND ISNULL(m.cOpt2, 0) <> 24" : "";
                    // OUTER APPLY takes one item row and one class row per move, so a move without
                    // an item or class still loads with empty values.
                    using (var cmd = new SqlCommand(
                        "SELECT m.IID, m.IType, m.Dis, m.Dis2, m.Price, m.Quant, m.TaxRateLn, t.ANa, c.CLANum, m.MID, m.ClassTax, t.ENa, t.MNo, t.TaxKind FROM dbo.tblMatMoves m JOIN dbo.tblSaleInvoice i ON i.IID = m.IID AND i.IType = m.IType " +
                        "OUTER APPLY (SELECT TOP (1) ANa, " + jqn("ENa", "CAST(NULL AS nvarchar(1))") + ", " + jqn("MNo", "CAST(NULL AS nvarchar(1))") + ", " + jqn("TaxKind", "0") + " FROM dbo.tblMats WHERE MID = m.MID) t OUTER APPLY (SELECT TOP (1) CLANum FROM dbo.tblMatClass WHERE CLAID = m.ClassTax) c" +
                        where + uvf, cn)) {
                        // Same timeout and date parameters as the header query.
                        cmd.CommandTimeout = 300;
                        cmd.Parameters.AddWithValue("@f", from.Date);
                        cmd.Parameters.AddWithValue("@t", toExclusive.Date);
                        using (var rd = cmd.ExecuteReader()) {
                            while (rd.Read()) {
                                // Lines attach to their header by type and id; rows for unknown
                                // headers are dropped.
                                if (byKey.TryGetValue(Key(I(rd, "IType"), I(rd, "IID")), out var r))
                                    r.Lines.Add(new PreLine {
                                        Dis = D(rd, "Dis"), Dis2 = D(rd, "Dis2"), Price = D(rd, "Price"), Quant = D(rd, "Quant"),
                                        Rate = D(rd, "TaxRateLn"), ClaNum = S(rd, "CLANum"), Name = S(rd, "ANa").Trim(), Mid = I(rd, "MID"), ClassId = I(rd, "ClassTax"),
                                        CardClassId = I(rd, "TaxKind"), NameEn = S(rd, "ENa").Trim(), MNo = S(rd, "MNo").Trim()
                                    });
                            }
                        }
                    }
                    // Both need the headers: cards use Aid and CsTaxNum, and originals use the
                    // return references.
                    LoadCards(cn, raws, where, from, toExclusive);
                    LoadOriginals(cn, raws.Where(x => x.Tp == 23).ToList());
                }
                // Seller settings are read from rows with Face 208, keyed by No. The first row per
                // No wins, and No of zero or below is ignored.
                using (var cmd = new SqlCommand("SELECT [No], N_Txt1 FROM dbo.tblXXInfo WHERE Face = 208", cn))
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read()) {
                        // A null No becomes 0 and is skipped.
                        int no = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd.GetValue(0));
                        if (no > 0 && !face.ContainsKey(no)) face[no] = rd.IsDBNull(1) ? "" : Convert.ToString(rd.GetValue(1));
                    }
                // Each branch's own CR number, by branch id.
                if (has("tblBranch", "IdentityNum"))
                    using (var cmd = new SqlCommand("SELECT BID, IdentityNum FROM dbo.tblBranch", cn))
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read()) {
                            // The first row per positive branch id is kept; a null number becomes
                            // empty.
                            int bid = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd.GetValue(0));
                            if (bid > 0 && !branchId.ContainsKey(bid)) branchId[bid] = rd.IsDBNull(1) ? "" : Convert.ToString(rd.GetValue(1));
                        }
            }
            // The CR number comes from the branch's own number, else setting 15, else setting 3,
            // which is also the TRN. Example: branch 2 with neither gives the TRN as its CR.
            Func<int, PreSeller> sellerOf = b => {
                string cr = b > 0 && branchId.TryGetValue(b, out var v) ? (v ?? "") : "";
                if (string.IsNullOrEmpty(cr)) cr = Get(face, 15);
                if (string.IsNullOrEmpty(cr)) cr = Get(face, 3);
                // Other fields come from fixed setting numbers and are the same for every branch.
                return new PreSeller {
                    Name = Get(face, 1), NameEn = Get(face, 2), Trn = Get(face, 3), IdentityNumber = cr,
                    IdentityType = Get(face, 20), Street = Get(face, 7), AddNo = Get(face, 13),
                    Building = Get(face, 14), District = Get(face, 16), City = Get(face, 17),
                    Postal = Get(face, 18), Country = Get(face, 19)
                };
            };
            // The general settings check, using the seller without a branch.
            sellerIssues = CheckSeller(sellerOf(0), ar);
            // Each branch's CR is checked once; with no invoices only branch 0 is checked.
            var branches = raws.Select(x => x.Branch).Distinct().OrderBy(b => b).ToList();
            if (branches.Count == 0) branches.Add(0);
            foreach (int b in branches) {
                PreIssue si = CheckSellerId(sellerOf(b).IdentityNumber, b, ar);
                // An identical code and value reported for an earlier branch is not repeated, so
                // the lowest branch's text is kept.
                if (si != null && !sellerIssues.Any(s => s.Code == si.Code && s.Have == si.Have)) sellerIssues.Add(si);
            }
            // Filled after every load, so callers get rows with lines, cards, originals and
            // Accepted.
            if (rawsOut != null) rawsOut.AddRange(raws);
            // Each invoice is checked against its own branch's seller, which matters for the
            // sameAsSeller check.
            return raws.Select(x => Evaluate(x, sellerOf(x.Branch), tol, now, ar)).ToList();
        }

        /// <summary>Tallies the invoices by status and sums their VAT, returns counting negative.</summary>
        internal static PreCounts Count(IEnumerable<PreInvoice> items) {
            // Status 0 and any other value count as waiting. BlockedBefore counts not-uploaded
            // invoices with errors; UploadedWithErrors counts uploaded ones with errors.
            var c = new PreCounts();
            foreach (var it in items) {
                c.Total++;
                if (it.Status == 1) c.Uploaded++;
                else if (it.Status == 2) c.Failed++;
                else if (it.Status == 3) c.Pending++;
                else c.Waiting++;
                if (it.Errors > 0 && it.Status != 1) c.BlockedBefore++;
                if (it.Errors > 0 && it.Status == 1) c.UploadedWithErrors++;
                if (it.Warnings > 0) c.WithWarnings++;
                if (it.Late) c.Late++;
                // Returns subtract. Example: a sale with VAT 15 and a return with VAT 5 give a
                // BookTax of 10.
                int sign = it.Tp == 23 ? -1 : 1;
                c.BookTax += sign * it.BookTax;
                c.UploadTax += sign * it.UploadTax;
            }
            return c;
        }

        /// <summary>
        /// Marks failed-coded invoices as accepted when tblVatInfo holds a matching row that meets
        /// the AcceptedSql condition. Without InvId or InvSendStatus nothing is marked.
        /// </summary>
        static void LoadAccepted(SqlConnection cn, List<PreRaw> failed) {
            if (failed.Count == 0)
                return;
            if (!VatAuditStats.HasColumn(cn, "tblVatInfo", "InvId") || !VatAuditStats.HasColumn(cn, "tblVatInfo", "InvSendStatus"))
                return;
            // Type and number matching are used only where those columns exist.
            bool tp = VatAuditStats.HasColumn(cn, "tblVatInfo", "InvTp");
            bool num = VatAuditStats.HasColumn(cn, "tblVatInfo", "InvNum");
            string sql = VatAuditIndex.AcceptedSql(VatAuditStats.HasColumn(cn, "tblVatInfo", "ApiTest"));
            // Grouped by id, because a sale and a return can share an IID.
            var byId = failed.GroupBy(x => x.Iid).ToDictionary(g => g.Key, g => g.ToList());
            // At most 1000 numeric ids per IN list.
            foreach (var block in Chunks(byId.Keys.ToList(), 1000)) {
                using (var cmd = new SqlCommand(
                    "SELECT v.InvId, " + (tp ? "v.InvTp" : "NULL") + " AS InvTp, " + (num ? "v.InvNum" : "NULL") + " AS InvNum " +
                    "FROM dbo.tblVatInfo v WHERE v.InvId IN (" + string.Join(",", block.Select(k => k.ToString(Inv))) + ") AND " + sql, cn)) {
                    // Same 300-second timeout as the other queries.
                    cmd.CommandTimeout = 300;
                    using (var dr = cmd.ExecuteReader())
                        while (dr.Read()) {
                            // Rows for ids not in the list are ignored.
                            if (!byId.TryGetValue(I(dr, "InvId"), out var hits))
                                continue;
                            // A missing type reads as 0 and a missing number as empty, and either
                            // then matches anything.
                            int hitTp = I(dr, "InvTp");
                            string hitNum = S(dr, "InvNum").Trim();
                            // Example: a row with InvId 40, InvTp 0 and an empty InvNum marks both
                            // sale 40 and return 40.
                            foreach (PreRaw r in hits)
                                if ((hitTp == 0 || hitTp == r.Tp)
                                    && (hitNum.Length == 0 || r.Num.Trim().Length == 0 || hitNum == r.Num.Trim()))
                                    r.Accepted = true;
                        }
                }
            }
        }

        /// <summary>
        /// Attaches a customer card to each invoice, by account id first and then by the invoice's
        /// buyer number. Without the TaxNum column no card is loaded.
        /// </summary>
        static void LoadCards(SqlConnection cn, List<PreRaw> raws, string where, DateTime from, DateTime toExclusive) {
            if (!VatAuditStats.HasColumn(cn, "tblCustSupp", "TaxNum")) return;
            var cols = new[] { "ANa", "ENa", "TaxNum", "IdentityNumber", "IdentityType", "StreetName",
                "BuildingNumber", "PostalCode", "CityName", "DistrictName", "RegionName", "AddStreetNumber" };
            // Missing columns are selected as NULL and read back as empty.
            string sel = string.Join(", ", cols.Select(c => VatAuditStats.HasColumn(cn, "tblCustSupp", c) ? "c." + c : "NULL AS " + c));
            var byId = new Dictionary<int, PreCard>();
            // Number lookup ignores case, and the first card per number wins.
            var byTax = new Dictionary<string, PreCard>(StringComparer.OrdinalIgnoreCase);
            // Cards are fetched for every account used by the invoices and for every card whose
            // number equals an invoice's trimmed buyer number.
            using (var cmd = new SqlCommand(
                "SELECT c.Aid, " + sel + " FROM dbo.tblCustSupp c WHERE c.Aid IN (SELECT CASE WHEN i.IType = 22 THEN i.AIDdebt ELSE i.AIDcredit END FROM dbo.tblSaleInvoice i" + where +
                ") OR (ISNULL(c.TaxNum, '') <> '' AND c.TaxNum IN (SELECT LTRIM(RTRIM(f.CSTaxNum)) FROM dbo.tblSaleInvoice i JOIN dbo.tblInfoInvoice f ON f.IID = i.IID AND f.IType = i.IType" + where + "))", cn)) {
                cmd.CommandTimeout = 300;
                cmd.Parameters.AddWithValue("@f", from.Date);
                cmd.Parameters.AddWithValue("@t", toExclusive.Date);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read()) {
                        var card = new PreCard {
                            Aid = I(rd, "Aid"), ANa = S(rd, "ANa"), ENa = S(rd, "ENa"), TaxNum = S(rd, "TaxNum"),
                            IdentityNumber = S(rd, "IdentityNumber"), IdentityType = S(rd, "IdentityType"),
                            StreetName = S(rd, "StreetName"), BuildingNumber = S(rd, "BuildingNumber"),
                            PostalCode = S(rd, "PostalCode"), CityName = S(rd, "CityName"),
                            DistrictName = S(rd, "DistrictName"), RegionName = S(rd, "RegionName"),
                            AddStreetNumber = S(rd, "AddStreetNumber")
                        };
                        // The first card per account id is kept.
                        if (!byId.ContainsKey(card.Aid)) byId[card.Aid] = card;
                        string t = (card.TaxNum ?? "").Trim();
                        if (t.Length > 0 && !byTax.ContainsKey(t)) byTax[t] = card;
                    }
            }
            // An account match wins over a number match.
            foreach (var r in raws) {
                if (byId.TryGetValue(r.Aid, out var card)) r.Card = card;
                else {
                    var t = (r.CsTaxNum ?? "").Trim();
                    if (t.Length > 0 && byTax.TryGetValue(t, out card)) r.Card = card;
                }
            }
        }

        /// <summary>
        /// For returns: finds each original sale, stores its GUID on the return as RetSourceGuid,
        /// adds up the VAT of all returns against it, and collects its line rates.
        /// </summary>
        static void LoadOriginals(SqlConnection cn, List<PreRaw> rets) {
            if (rets.Count == 0) return;
            // ids holds positive RetInv_ID values and gs holds Ret_Guid values that parse.
            var ids = rets.Where(x => x.RetInvId > 0).Select(x => x.RetInvId).Distinct().ToList();
            var gs = rets.Select(x => ParseGuid(x.RetGuid)).Where(g => g.HasValue).Select(g => g.Value).Distinct().ToList();
            var byId = new Dictionary<int, PreOrig>();
            var byGuid = new Dictionary<Guid, PreOrig>();
            var guidOfId = new Dictionary<int, string>();
            var types = new Dictionary<int, int>();
            // take files one row under its id, its type, its GUID text and, when present, its
            // GUID.
            Action<SqlDataReader> take = rd => {
                int id = I(rd, "IID");
                int tp = I(rd, "IType");
                // A sale and a return can share an IID. The sale is kept, and every field comes
                // from one row.
                if (types.TryGetValue(id, out int had) && had == 22 && tp != 22) return;
                // had is 0 when the id is new. A new PreOrig is made when the id is new or its
                // type changed, so a sale row replaces an earlier return row completely.
                if (!byId.TryGetValue(id, out var o) || had != tp) byId[id] = o = new PreOrig { Iid = id, Num = S(rd, "INum"), Tax = D(rd, "TaxTotal") };
                types[id] = tp;
                // guidOfId holds empty text when the row has no GUID.
                Guid? g = rd.IsDBNull(rd.GetOrdinal("Guid")) ? (Guid?)null : (Guid)rd["Guid"];
                guidOfId[id] = g.HasValue ? g.Value.ToString() : "";
                if (g.HasValue) byGuid[g.Value] = o;
            };
            // At most 900 ids per query.
            foreach (var block in Chunks(ids, 900)) {
                // The id lookup reads only sales.
                using (var cmd = new SqlCommand("SELECT IID, IType, INum, Guid, TaxTotal FROM dbo.tblSaleInvoice WHERE IType = 22 AND IID IN (" + string.Join(",", block) + ")", cn)) {
                    cmd.CommandTimeout = 300;
                    using (var rd = cmd.ExecuteReader()) while (rd.Read()) take(rd);
                }
            }
            // The GUID lookup reads any type, with at most 500 GUIDs per query.
            foreach (var block in Chunks(gs, 500)) {
                // GUIDs are sent as typed parameters, not as text.
                using (var cmd = new SqlCommand("SELECT IID, IType, INum, Guid, TaxTotal FROM dbo.tblSaleInvoice WHERE Guid IN (" + string.Join(",", block.Select((_, k) => "@g" + k)) + ")", cn)) {
                    cmd.CommandTimeout = 300;
                    for (int k = 0; k < block.Count; k++) cmd.Parameters.Add("@g" + k, SqlDbType.UniqueIdentifier).Value = block[k];
                    using (var rd = cmd.ExecuteReader()) while (rd.Read()) take(rd);
                }
            }
            // A Ret_Guid longer than 10 characters that parses decides on its own: if no original
            // has it, the result is null with no fallback to the id. Shorter or unparsable text
            // falls back to RetInv_ID.
            Func<string, int, PreOrig> find = (rg, rid) => {
                var g = string.IsNullOrEmpty((rg ?? "").Trim()) || rg.Trim().Length <= 10 ? (Guid?)null : ParseGuid(rg);
                if (g.HasValue) { byGuid.TryGetValue(g.Value, out var o); return o; }
                if (rid > 0 && byId.TryGetValue(rid, out var x)) return x;
                return null;
            };
            foreach (var r in rets) {
                // The original's GUID through RetInv_ID; Evaluate uses it when Ret_Guid is short.
                r.RetSourceGuid = r.RetInvId > 0 && guidOfId.TryGetValue(r.RetInvId, out var g) ? g : "";
                r.Orig = find(r.RetGuid, r.RetInvId);
            }
            string uvf = VatAuditStats.HasColumn(cn, "tblMatMoves", "cOpt2") ? " AND ISNULL(cOpt2, 0) <> 24" : "";
            // Return totals and rates are gathered 900 originals at a time.
            foreach (var block in Chunks(byId.Keys.ToList(), 900)) {
                // bl holds the originals of this block only.
                var bl = new HashSet<int>(block);
                // Ret_Guid is matched as text, so both upper and lower case forms are sent.
                var gl = block.Select(id => guidOfId[id]).Where(s => s.Length > 0).SelectMany(s => new[] { s.ToUpperInvariant(), s.ToLowerInvariant() }).Distinct().ToList();
                // All non-deleted returns against these originals are counted, wherever their
                // dates fall.
                using (var cmd = new SqlCommand("SELECT RetInv_ID, Ret_Guid, TaxTotal FROM dbo.tblSaleInvoice WHERE IType = 23 AND ISNULL(IsDelete, 0) = 0 AND (RetInv_ID IN (" + string.Join(",", block) +
                    ")" + (gl.Count > 0 ? " OR Ret_Guid IN (" + string.Join(",", gl.Select((s, k) => "@s" + k)) + ")" : "") + ")", cn)) {
                    cmd.CommandTimeout = 300;
                    for (int k = 0; k < gl.Count; k++) cmd.Parameters.AddWithValue("@s" + k, gl[k]);
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read()) {
                            // Each return row is resolved with the same find rule. It counts only
                            // when its original is in this block, and blocks are disjoint, so each
                            // return is added at most once.
                            var o = find(S(rd, "Ret_Guid"), I(rd, "RetInv_ID"));
                            if (o != null && bl.Contains(o.Iid)) o.ReturnsTax += D(rd, "TaxTotal");
                        }
                }
                // Line rates of the originals, with the same cOpt2 filter as the invoice lines.
                using (var cmd = new SqlCommand("SELECT IID, IType, TaxRateLn FROM dbo.tblMatMoves WHERE IID IN (" + string.Join(",", block) + ")" + uvf, cn)) {
                    cmd.CommandTimeout = 300;
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read()) {
                            int id = I(rd, "IID");
                            // The row's type must equal the stored original's type, because ids
                            // repeat across types.
                            if (byId.TryGetValue(id, out var o) && types.TryGetValue(id, out int tt) && tt == I(rd, "IType")) o.Rates.Add(D(rd, "TaxRateLn"));
                        }
                }
            }
        }

        /// <summary>
        /// Text is trimmed before parsing; null or unparsable text gives null.
        /// </summary>
        static Guid? ParseGuid(string s) { return Guid.TryParse((s ?? "").Trim(), out Guid g) ? g : (Guid?)null; }

        /// <summary>
        /// Consecutive slices of at most size items; an empty list yields none. Example: 1001 items
        /// with size 500 give 500, 500 and 1.
        /// </summary>
        static IEnumerable<List<T>> Chunks<T>(List<T> src, int size) {
            for (int i = 0; i < src.Count; i += size)
                yield return src.GetRange(i, Math.Min(size, src.Count - i));
        }

        /// <summary>
        /// The type goes in the high 32 bits and the id, as unsigned, in the low 32 bits, so a
        /// negative id cannot change the type bits. Example: (22, 5) gives 22·2³² + 5.
        /// </summary>
        static long Key(int tp, int iid) { return ((long)tp << 32) | (uint)iid; }
        /// <summary>
        /// A missing or null setting gives empty.
        /// </summary>
        static string Get(Dictionary<int, string> d, int no) { return d.TryGetValue(no, out var v) ? (v ?? "") : ""; }

        /// <summary>Text read from a cell, empty when the cell is null.</summary>
        static string S(IDataRecord r, string col) {
            // The value is converted with the invariant culture.
            int i = r.GetOrdinal(col);
            return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), Inv);
        }
        /// <summary>
        /// A null cell gives 0.
        /// </summary>
        static double D(IDataRecord r, string col) {
            int i = r.GetOrdinal(col);
            return r.IsDBNull(i) ? 0 : Convert.ToDouble(r.GetValue(i), Inv);
        }
        /// <summary>
        /// A null cell gives 0. Text is trimmed and parsed, giving 0 when it is not an integer;
        /// other values go through Convert.ToInt32.
        /// </summary>
        static int I(IDataRecord r, string col) {
            int i = r.GetOrdinal(col);
            if (r.IsDBNull(i)) return 0;
            object v = r.GetValue(i);
            return v is string s ? (int.TryParse(s.Trim(), NumberStyles.Integer, Inv, out int n) ? n : 0) : Convert.ToInt32(v, Inv);
        }

        /// <summary>Tax classes under which a zero-VAT line is expected.</summary>
        static readonly HashSet<string> KnownZeroClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "OUT-SE", "OUT-EX", "OUT-ZR", "OUT-SF", "OUT-SA-EDU", "OUT-SA-HEA",
            "OUT-SA-36", "OUT-SA-35", "OUT-SA-34-1", "OUT-SA-34-2", "OUT-SA-MLTRY", "OUT-SA-DUTYFREE"
        };
    }
}
