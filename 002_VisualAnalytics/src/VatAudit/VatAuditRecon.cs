/*
 * Reconciles a spreadsheet of e-invoice rows against an invoice archive reached through
 * VatAuditStats. Detect chooses a sheet, the header row and a column index for each field.
 * ParseRows uses that FileMapping to turn data rows into ZRow values. Reconcile looks each row up
 * by UUID, or by number when there is no UUID, and gives every line a numeric category and an
 * effect amount. It then adds lines for accepted archive invoices in the file's date range that
 * the file lacks. The only shared state is the static keyword tables, and Reconcile normalizes the
 * ZRow objects it is given in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Visual.Analytics.VatAudit
{
 public static class VatAuditRecon
 {
  /// <summary>
  /// Amount differences whose absolute value is at most half a hundredth are treated as equal.
  /// </summary>
  public static readonly decimal Tol = 0.005m;
  /// <summary>
  /// Matches 8-4-4-4-12 hex groups with an optional brace at either end. It scores sheets, finds a
  /// UUID column by content and validates parsed UUIDs.
  /// </summary>
  static readonly Regex GuidRx = new Regex(@"^\{?[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\}?$", RegexOptions.Compiled);
  /// <summary>
  /// A header containing any of these phrases is skipped before any other test, so a
  /// submission-date column is never taken as the invoice date column.
  /// </summary>
  static readonly string[] SkipP = { "submission", "send date", "sent", "reporting date", "clearance date", "تاريخ الارسال", "تاريخ الرفع", "تاريخ الاعتماد", "تاريخ التقديم" };
  static readonly string[] UuidP = { "uuid", "guid", "unique identifier", "المعرف الفريد", "معرف فريد", "رقم التعريف الفريد", "الرقم التعريفي", "المعرف" };
  static readonly string[] BuyerP = { "buyer", "customer", "المشتري", "العميل" };
  static readonly string[] SellerP = { "seller vat", "seller trn", "supplier vat", "vat registration", "vat number", "tax number", "trn", "tin", "الرقم الضريبي", "رقم التسجيل الضريبي", "رقم ضريبي" };
  static readonly string[] StatusP = { "status", "الحاله", "validation" };
  static readonly string[] TypeP = { "invoice type", "document type", "type", "subtype", "نوع الفاتوره", "نوع المستند", "النوع", "نوع" };
  static readonly string[] NumberP = { "invoice number", "invoice no", "inv no", "document number", "document no", "reference", "irn", "رقم الفاتوره", "رقم المستند", "رقم" };
  static readonly string[] DateP = { "issue date", "invoice date", "document date", "date", "تاريخ الاصدار", "تاريخ الفاتوره", "تاريخ المستند", "تاريخ" };
  static readonly string[] TotalP = { "total amount", "amount including", "including vat", "incl vat", "inclusive", "gross", "payable", "الاجمالي", "اجمالي", "المبلغ شامل", "شامل الضريبه", "المبلغ الكلي" };
  static readonly string[] NetP = { "taxable", "amount excluding", "excluding vat", "excl vat", "exclusive", "net amount", "net", "الخاضع", "قبل الضريبه", "الصافي", "غير شامل", "صافي" };
  /// <summary>
  /// Keywords are matched as substrings of the normalized header, so short entries such as "vat",
  /// "tax" or "net" also hit longer headers. Precedence between lists is set only by the order of
  /// checks in Detect.
  /// </summary>
  static readonly string[] VatP = { "vat amount", "tax amount", "vat", "tax", "مبلغ الضريبه", "قيمه الضريبه", "الضريبه", "ضريبه" };

  static string NormHead(string s)
  {
   // Null or whitespace gives "", which every caller treats as no header.
   if (string.IsNullOrWhiteSpace(s)) return "";
   var b = new StringBuilder();
   // Alef variants fold to bare alef, ta marbuta to ha and alef maqsura to ya, while tatweel and
   // the harakat range are dropped. This is why the Arabic keywords are written in that folded
   // form.
   foreach (var ch0 in s.Trim().ToLowerInvariant())
   {
    char ch = ch0;
    switch (ch)
    {
     case 'أ':
     case 'إ':
     case 'آ': ch = 'ا'; break;
     case 'ة': ch = 'ه'; break;
     case 'ى': ch = 'ي'; break;
     default:
      if (ch == 'ـ' || (ch >= '\u064B' && ch <= '\u0652')) continue;
      break;
    }
    // Punctuation becomes a space and runs of spaces are collapsed below, so a header like
    // "VAT-Amount" normalizes to "vat amount".
    b.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
   }
   return Regex.Replace(b.ToString(), @"\s+", " ").Trim();
  }
  /// <summary>
  /// Uses ordinal substring containment, so callers must pass text already normalized by NormHead.
  /// </summary>
  static bool Has(string h, string[] p) { return p.Any(x => h.Contains(x)); }

  // ---------------- File side ----------------

  public static FilePreview Detect(List<VatSheetReader.Sheet> sheets, int? forceSheet = null)
  {
   // Sheet names are always filled; with no sheets the preview carries an empty default mapping.
   var pv = new FilePreview(); pv.Sheets = sheets.Select(s => s.Name).ToList();
   if (sheets.Count == 0) { pv.Mapping = new FileMapping(); return pv; }
   // A forced index is honoured only when it is in range; otherwise the sheet is chosen by score.
   int si = (forceSheet.HasValue && forceSheet.Value >= 0 && forceSheet.Value < sheets.Count) ? forceSheet.Value : -1;
   if (si < 0)
   {
    int best = -1;
    for (int s = 0; s < sheets.Count; s++)
    {
     // Score is GUID-looking cells times ten plus row count. A sheet with 5 GUID cells and 12 rows
     // scores 62 and beats one with 50 rows and no GUIDs. Only a strictly higher score wins, so
     // ties keep the earlier sheet.
     int gScore = sheets[s].Rows.Sum(r => r.Count(c => GuidRx.IsMatch((c ?? "").Trim()))) * 10 + sheets[s].Rows.Count;
     if (gScore > best) { best = gScore; si = s; }
    }
   }
   var rows = sheets[si].Rows; var m = new FileMapping { Sheet = si };
   // Starting at 1 means a row needs at least two recognized header cells. If none qualifies,
   // HeaderRow stays -1 and data is read from row 0.
   int bestRow = -1, bestScore = 1;
   for (int i = 0; i < Math.Min(25, rows.Count); i++)
   {
    int sc = rows[i].Count(c =>
    {
     // Normalized cells of 60 or more characters are ignored as unlikely headers.
     var h = NormHead(c); if (h.Length == 0 || h.Length >= 60) return false;
     return Has(h, UuidP) || Has(h, NumberP) || Has(h, DateP) || Has(h, VatP) || Has(h, TotalP) || Has(h, TypeP);
    });
    if (sc > bestScore) { bestScore = sc; bestRow = i; }
   }
   m.HeaderRow = bestRow;
   if (bestRow >= 0)
   {
    var header = rows[bestRow];
    for (int c = 0; c < header.Length; c++)
    {
     var h = NormHead(header[c]);
     if (h.Length == 0 || Has(h, SkipP)) continue;
     // The order of this ladder settles overlaps. "vat number" reaches SellerP before VatP,
     // "amount excluding vat" is taken as Net before Total or Vat, and a header that names both
     // seller and buyer maps to nothing. Each field keeps its first matching column.
     if (Has(h, UuidP)) { if (m.Uuid < 0) m.Uuid = c; }
     else if (Has(h, SellerP)) { if (!Has(h, BuyerP) && m.Seller < 0) m.Seller = c; }
     else if (Has(h, BuyerP)) { }
     else if (Has(h, StatusP)) { if (m.Status < 0) m.Status = c; }
     else if (Has(h, TypeP)) { if (m.Type < 0) m.Type = c; }
     else if (Has(h, NetP)) { if (m.Net < 0) m.Net = c; }
     else if (Has(h, TotalP)) { if (m.Total < 0) m.Total = c; }
     else if (Has(h, VatP)) { if (m.Vat < 0) m.Vat = c; }
     else if (Has(h, DateP)) { if (m.Date < 0) m.Date = c; }
     else if (Has(h, NumberP)) { if (m.Number < 0) m.Number = c; }
    }
   }
   // Fallback: count GUID-looking cells per column below the header and take the busiest column if
   // it covers about half the rows. With 20 data rows the bound is max(1, 20 - 2) = 18, so 9 hits
   // are enough.
   if (m.Uuid < 0)
   {
    int from = bestRow + 1; var gcol = new Dictionary<int, int>();
    for (int r = from; r < rows.Count; r++)
     for (int c = 0; c < rows[r].Length; c++)
      if (GuidRx.IsMatch((rows[r][c] ?? "").Trim())) gcol[c] = gcol.ContainsKey(c) ? gcol[c] + 1 : 1;
    if (gcol.Count > 0)
    {
     var top = gcol.OrderByDescending(k => k.Value).First();
     if (top.Value * 2 >= Math.Max(1, rows.Count - from - 2)) m.Uuid = top.Key;
    }
   }
   pv.Mapping = m; pv.Sheet = si;
   int width = rows.Count == 0 ? 0 : rows.Max(r => r.Length);
   // Display headers use the trimmed header text, or the column letter when the cell is blank or
   // past the header row's end.
   pv.Headers = Enumerable.Range(0, width).Select(c => bestRow >= 0 && c < rows[bestRow].Length && !string.IsNullOrWhiteSpace(rows[bestRow][c]) ? rows[bestRow][c].Trim() : ColName(c)).ToList();
   // The sample holds at most 8 non-blank rows after the header, while DataRows counts all of
   // them.
   pv.Sample = rows.Skip(bestRow + 1).Where(r => r.Any(c => !string.IsNullOrWhiteSpace(c))).Take(8).ToList();
   pv.DataRows = rows.Skip(bestRow + 1).Count(r => r.Any(c => !string.IsNullOrWhiteSpace(c)));
   return pv;
  }
  /// <summary>
  /// Converts a zero-based index to bijective base 26. For 27, i becomes 28, which gives 'B', then
  /// i becomes 1, which gives 'A', so the result is "AB".
  /// </summary>
  public static string ColName(int i) { var s = ""; i++; while (i > 0) { int m = (i - 1) % 26; s = ((char)('A' + m)) + s; i = (i - 1) / 26; } return s; }

  public static List<ZRow> ParseRows(List<VatSheetReader.Sheet> sheets, FileMapping m)
  {
   var list = new List<ZRow>();
   if (sheets.Count == 0) return list;
   // An out-of-range sheet index is clamped to the nearest valid sheet.
   var rows = sheets[Math.Max(0, Math.Min(m.Sheet, sheets.Count - 1))].Rows;
   for (int i = m.HeaderRow + 1; i < rows.Count; i++)
   {
    var row = rows[i]; if (row == null || !row.Any(c => !string.IsNullOrWhiteSpace(c))) continue;
    // An unmapped column (-1) or a short row yields "".
    Func<int, string> g = c => (c < 0 || c >= row.Length) ? "" : (row[c] ?? "").Trim();
    // Line is the 1-based spreadsheet row number. The UUID loses its braces and is lowercased to
    // match archive keys.
    var z = new ZRow
    {
     Line = i + 1,
     Uuid = g(m.Uuid).Trim('{', '}').ToLowerInvariant(),
     Number = g(m.Number),
     DateText = g(m.Date), TypeText = g(m.Type), Status = g(m.Status),
     SellerTrn = VatTrn.Normalize(g(m.Seller)),
     Net = Amount(g(m.Net)), Vat = Amount(g(m.Vat)), Total = Amount(g(m.Total)),
    };
    // A UUID that fails the pattern is cleared, but the row survives if it has a number or a date.
    if (z.Uuid.Length > 0 && !GuidRx.IsMatch(z.Uuid)) z.Uuid = "";
    if (z.Uuid.Length == 0 && z.Number.Length == 0 && z.DateText.Length == 0) continue;
    z.Date = ParseDate(z.DateText);
    // Kind codes: 2 credit, 3 debit, 1 invoice, 0 unknown.
    z.FileKind = KindOf(z.TypeText);
    list.Add(z);
   }
   return list;
  }
  public static int KindOf(string type)
  {
   var t = NormHead(type); if (t.Length == 0) return 0;
   // Credit words are tested before invoice words, so a type text holding both counts as a credit.
   if (t.Contains("381") || t.Contains("credit") || t.Contains("دائن") || t.Contains("مرتجع") || t.Contains("اشعار دائن")) return 2;
   if (t.Contains("383") || t.Contains("debit") || t.Contains("مدين")) return 3;
   if (t.Contains("388") || t.Contains("invoice") || t.Contains("فاتوره") || t.Contains("simplified") || t.Contains("standard") || t.Contains("مبسط") || t.Contains("ضريبيه")) return 1;
   return 0;
  }

  public static decimal? Amount(string s)
  {
   if (string.IsNullOrWhiteSpace(s)) return null;
   // Arabic-Indic digits and separators are converted first, so the later cleanup does not strip
   // them.
   var t = VatTrnDigits(s.Trim());
   bool neg = false;
   // Both parenthesised and trailing-minus forms force a negative result. "(1,234.50)" becomes
   // "1,234.50", then 1234.50, and is returned as -1234.50.
   if (t.StartsWith("(") && t.EndsWith(")")) { neg = true; t = t.Trim('(', ')'); }
   if (t.EndsWith("-")) { neg = true; t = t.TrimEnd('-'); }
   t = Regex.Replace(t, @"[^\d\.\-,]", "");
   // With both separators the comma is read as thousands. With only a comma, "12,5" has a 1-digit
   // tail and becomes 12.5, while "1,234" has a 3-digit tail and becomes 1234.
   if (t.Contains(",") && t.Contains(".")) t = t.Replace(",", "");
   else if (t.Contains(",") && !t.Contains("."))
   {
    var parts = t.Split(',');
    t = (parts.Length == 2 && parts[1].Length != 3) ? t.Replace(',', '.') : t.Replace(",", "");
   }
   decimal d;
   // Unparseable text returns null, so the amount counts as absent rather than zero.
   if (!decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out d)) return null;
   return neg ? -Math.Abs(d) : d;
  }

  static string VatTrnDigits(string s)
  {
   var b = new StringBuilder(s.Length);
   foreach (var ch in s)
   {
    // Maps Arabic-Indic (U+0660–0669) and extended Arabic-Indic (U+06F0–06F9) digits to ASCII.
    // U+066B becomes '.' and U+066C becomes ','.
    if (ch >= 0x0660 && ch <= 0x0669) b.Append((char)('0' + (ch - 0x0660)));
    else if (ch >= 0x06F0 && ch <= 0x06F9) b.Append((char)('0' + (ch - 0x06F0)));
    else if (ch == 0x066B) b.Append('.');
    else if (ch == 0x066C) b.Append(',');
    else b.Append(ch);
   }
   return b.ToString();
  }

  public static DateTime? ParseDate(string s)
  {
   if (string.IsNullOrWhiteSpace(s)) return null;
   s = VatTrnDigits(s.Trim());
   double d;
   // Numbers strictly between 20000 and 80000 are read as spreadsheet OLE date serials with the
   // time dropped. An eight-digit yyyyMMdd value is larger, so it falls through to the formats
   // below.
   if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d > 20000 && d < 80000) return DateTime.FromOADate(d).Date;
   var fmts = new[] { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd", "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "dd/MM/yyyy HH:mm:ss", "d/M/yyyy H:mm", "dd.MM.yyyy", "yyyyMMdd" };
   DateTime dt;
   // Longer timestamps are also tried cut to 19 characters, which drops fractional seconds or an
   // offset beyond "yyyy-MM-ddTHH:mm:ss".
   var cut = s.Length > 19 ? s.Substring(0, 19) : s;
   if (DateTime.TryParseExact(s, fmts, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt)) return dt.Date;
   if (DateTime.TryParseExact(cut, fmts, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt)) return dt.Date;
   if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt)) return dt.Date;
   return null;
  }

  // ---------------- Engine ----------------

  public static ReconResult Reconcile(string cs, List<ZRow> rows, ICollection<string> allowedTrns, string sheetName)
  {
   var res = new ReconResult(); var sum = res.Summary;
   rows = rows ?? new List<ZRow>();
   // Rows are normalized in place, so the caller's objects change even if ParseRows already did
   // this.
   foreach (var r in rows) { r.Uuid = (r.Uuid ?? "").Trim().Trim('{', '}').ToLowerInvariant(); r.Number = (r.Number ?? "").Trim(); r.SellerTrn = VatTrn.Normalize(r.SellerTrn); r.DateText = r.DateText ?? ""; }
   sum.SheetName = sheetName; sum.FileRows = rows.Count;
   // One basis is used for both sides: VAT if any row has VAT, else total, else net. A missing
   // file value counts as 0.
   sum.Basis = rows.Any(r => r.Vat.HasValue) ? "vat" : rows.Any(r => r.Total.HasValue) ? "total" : "net";
   Func<ZRow, decimal> ask = z => sum.Basis == "vat" ? (z.Vat ?? 0) : sum.Basis == "total" ? (z.Total ?? 0) : (z.Net ?? 0);
   Func<ArcRow, decimal> asr = a => sum.Basis == "vat" ? a.Vat : sum.Basis == "total" ? a.Total : a.Net;

   var byUuid = VatAuditStats.LoadArchiveByUuids(cs, rows.Select(r => r.Uuid));
   var byXml = new Dictionary<string, List<ArcRow>>(StringComparer.OrdinalIgnoreCase);
   // Only rows without a UUID are looked up by number, against the archive XmlId.
   var numbers = rows.Where(r => r.Uuid.Length == 0 && r.Number.Length > 0).Select(r => r.Number).Distinct().ToList();
   if (numbers.Count > 0) foreach (var a in VatAuditStats.LoadArchiveByXmlIds(cs, numbers)) { List<ArcRow> l; if (!byXml.TryGetValue(a.XmlId, out l)) byXml[a.XmlId] = l = new List<ArcRow>(); l.Add(a); }
   // Hits per UUID are sorted by VatInfoId, so acc[0] is the lowest-id accepted record.
   var uIndex = byUuid.GroupBy(a => a.Uuid, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.OrderBy(x => x.VatInfoId).ToList(), StringComparer.OrdinalIgnoreCase);

   var fileByUuid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   var dates = new List<DateTime>();
   int matched = 0; decimal noUuidCreditNet = 0;

   foreach (var z in rows)
   {
    var fe = ask(z); sum.FileAsGiven += fe; if (z.FileKind == 2) sum.CreditInFile++;
    if (z.Date.HasValue) dates.Add(z.Date.Value);
    var line = new ReconLine { Line = z.Line, Uuid = z.Uuid, Number = z.Number, Date = z.Date.HasValue ? z.Date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : z.DateText, FileKind = z.FileKind, FileNet = z.Net, FileVat = z.Vat, FileTotal = z.Total };
    res.Lines.Add(line);

    // A "#" prefix keeps number keys apart from UUID keys in the duplicate set.
    string key = z.Uuid.Length > 0 ? z.Uuid : (z.Number.Length > 0 ? "#" + z.Number : "");
    List<ArcRow> hits = null;
    if (z.Uuid.Length > 0) uIndex.TryGetValue(z.Uuid, out hits);
    else if (z.Number.Length > 0) byXml.TryGetValue(z.Number, out hits);
    var acc = hits == null ? new List<ArcRow>() : hits.Where(a => a.Accepted).ToList();
    // An accepted archive row is preferred for display. Otherwise the first hit of any status is
    // shown.
    var ours = acc.FirstOrDefault() ?? (hits == null ? null : hits.FirstOrDefault());
    if (ours != null) { line.OurKind = ours.Kind; line.OurNet = ours.Net; line.OurVat = ours.Vat; line.OurTotal = ours.Total; line.OurXmlId = ours.XmlId; line.OurInvNum = ours.InvNum; line.OurInvId = ours.InvId; line.OurStatus = ours.SendStatus; line.OurAccepted = acc.Count; line.OurIssueDate = ours.IssueDate.HasValue ? ours.IssueDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : ""; }

    if (key.Length == 0) { line.Category = 9; line.Effect = fe; continue; }
    // The first occurrence of a key gets a category; later ones become category 4 and are not
    // compared.
    bool dup = !fileByUuid.Add(key);
    if (dup) { line.Category = 4; line.Effect = fe; if (acc.Skip(1).Any(a => !a.Earlier)) sum.DupWeSentTwice++; continue; }

    // A seller TRN on either side that is non-empty and outside allowedTrns moves the line to
    // category 7. Null allowedTrns turns this check off.
    bool buyerOff = (z.SellerTrn.Length > 0 && allowedTrns != null && !allowedTrns.Contains(z.SellerTrn)) || (ours != null && allowedTrns != null && ours.SellerTrn.Length > 0 && !allowedTrns.Contains(ours.SellerTrn));
    if (buyerOff) { line.Category = 7; line.Effect = fe; continue; }
    if (ours == null) { line.Category = z.Uuid.Length > 0 ? 5 : 9; line.Effect = fe; continue; }
    // A found invoice with no accepted record still counts as matched, so it prevents the refusal
    // below.
    if (acc.Count == 0) { line.Category = 6; line.Effect = fe; matched++; continue; }
    matched++;
    var o = acc[0]; decimal osign = (o.Kind == 2) ? -1 : 1;
    decimal ourFE = osign * asr(o); sum.OurForFile += ourFE;
    // amtD is the sign disagreement and typD the size difference. For an archived credit (osign
    // -1) with VAT 15 and a file value of +15, amtD = 30 and typD = 0, giving category 3. For an
    // invoice with file 115 and ours 100, amtD = 0 and typD = 15, giving category 2.
    decimal amtD = fe - osign * Math.Abs(fe);
    decimal typD = osign * Math.Abs(fe) - ourFE;
    if (Math.Abs(amtD) > Tol)
    {
     line.Category = 3; line.Effect = amtD + typD;
     // A within-tolerance typD from a sign-mismatch line is added to the category 1 total rather
     // than dropped.
     if (Math.Abs(typD) > Tol) { sum.Effects[2] += typD; sum.Counts[2]++; } else noUuidCreditNet += typD;
     sum.Effects[3] += amtD; sum.Counts[3]++;
    }
    else if (Math.Abs(typD) > Tol) { line.Category = 2; line.Effect = fe - ourFE; }
    else { line.Category = 1; line.Effect = fe - ourFE; }
   }
   // Category 3 was counted inside the loop and category 1 effects are summed next, so both are
   // excluded here.
   foreach (var l in res.Lines) if (l.Category != 3 && l.Category != 0) { sum.Counts[l.Category]++; if (l.Category != 1) sum.Effects[l.Category] += l.Effect; }
   decimal clean = res.Lines.Where(l => l.Category == 1).Sum(l => l.Effect);
   sum.Effects[1] = clean + noUuidCreditNet;
   sum.UniqueUuids = fileByUuid.Count;

   // If no row matched, the result is marked refused and archive amounts and identifiers are
   // cleared from every line. The date-range scan is skipped.
   if (rows.Count > 0 && matched == 0)
   {
    sum.Refused = true;
    sum.RefusedAr = "لا يطابق أي سطر في الملف فواتيرَ مرفوعة من هذه القاعدة للرقم الضريبي المشترك. الملف لا يخص هذه الشركة أو أن الفهرس لم يكتمل بعد.";
    sum.RefusedEn = "No line in the file matches invoices uploaded from this database for the subscribed VAT number. The file belongs to another company or the index is incomplete.";
    foreach (var l in res.Lines) { l.OurNet = l.OurVat = l.OurTotal = null; l.OurXmlId = l.OurInvNum = null; }
    return res;
   }

   if (dates.Count > 0)
   {
    // The range runs from the earliest to the latest file date, with the upper bound passed as the
    // day after the latest.
    var from = dates.Min(); var toD = dates.Max(); var to = toD.AddDays(1);
    sum.DateFrom = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    sum.DateTo = toD.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    int ssc, sin;
    var arc = VatAuditStats.LoadArchive(cs, from, to, allowedTrns, out ssc, out sin).Where(a => a.Accepted).OrderBy(a => a.VatInfoId).ToList();
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var ourUuidsInFile = new HashSet<string>(rows.Select(r => r.Uuid).Where(u => u.Length > 0), StringComparer.OrdinalIgnoreCase);
    var ourNumsInFile = new HashSet<string>(rows.Where(r => r.Uuid.Length == 0).Select(r => r.Number).Where(n => n.Length > 0), StringComparer.OrdinalIgnoreCase);
    foreach (var a in arc)
    {
     // Archive rows are deduplicated by UUID; rows without a UUID are never deduplicated.
     if (!string.IsNullOrEmpty(a.Uuid) && !seen.Add(a.Uuid)) continue;
     decimal v = (a.Kind == 2 ? -1m : 1m) * asr(a);
     sum.OurInRange += v;
     // An archive invoice counts as present if its UUID is in the file, or its XmlId equals a
     // number from a file row without a UUID.
     bool present = ourUuidsInFile.Contains(a.Uuid) || ourNumsInFile.Contains(a.XmlId);
     // A missing invoice's effect is the negated signed archive amount, so credits missing from
     // the file add a positive effect.
     if (!present) { sum.MissingFromFile += v; sum.Counts[8]++; res.Lines.Add(new ReconLine { Category = 8, Uuid = a.Uuid, Number = a.XmlId, Date = a.IssueDate.HasValue ? a.IssueDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "", OurKind = a.Kind, OurNet = a.Net, OurVat = a.Vat, OurTotal = a.Total, OurXmlId = a.XmlId, OurInvNum = a.InvNum, OurInvId = a.InvId, OurStatus = a.SendStatus, OurAccepted = 1, OurIssueDate = a.IssueDate.HasValue ? a.IssueDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "", Effect = -v }); }
    }
    sum.Effects[8] = -sum.MissingFromFile;
    // Book totals are loaded only on the VAT basis, with IType 23 entries negated.
    if (sum.Basis == "vat")
    {
     var books = VatAuditStats.LoadBooks(cs, from, to);
     sum.BooksInRange = books.Sum(b => b.IType == 23 ? -b.Vat : b.Vat);
    }
   }
   return res;
  }
 }
}
