/*
 * Converts uploaded report files into plain text rows and writes result tables back out as .xlsx,
 * both with only the .NET zip and LINQ to XML APIs. The reader picks CSV by file extension and
 * otherwise expects a zip archive, then walks the workbook's relationship map to each sheet,
 * resolving shared strings and date styles so every cell comes back as a string. Cells and rows
 * that the file leaves out are padded with empty entries, so a value's index equals its column and
 * row position. The writer builds the minimal package parts (content types, relationships,
 * workbook, one part per sheet) and writes all cells inline without a shared string table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// Reads the tax authority's report as uploaded: .csv or .xlsx, every sheet as rows of
    /// text, with empty cells kept in place so the columns line up. The old .xls and any other
    /// format throw NotSupportedException.
    /// </summary>
    public static class VatSheetReader
    {
        /// <summary>
        /// One sheet's name and its rows; row lengths vary, since each row stops at its last
        /// present cell.
        /// </summary>
        public sealed class Sheet
        {
            public string Name { get; set; }
            public List<string[]> Rows { get; set; } = new List<string[]>();
        }

        /// <summary>
        /// SpreadsheetML main, relationship-attribute and package-relationship namespaces from the
        /// Open XML standard.
        /// </summary>
        static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace PkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// Only the extension decides; a null name is treated as no extension.
        /// </summary>
        public static bool IsCsv(string fileName)
        {
            return string.Equals(Path.GetExtension(fileName ?? ""), ".csv", StringComparison.OrdinalIgnoreCase);
        }

        public static List<Sheet> Read(byte[] data, string fileName)
        {
            // A CSV file becomes a single sheet named after the file without its extension.
            if (IsCsv(fileName)) return new List<Sheet> { Csv(data, Path.GetFileNameWithoutExtension(fileName ?? "")) };
            // An .xlsx is a zip archive, whatever its name says.
            if (data != null && data.Length > 4 && data[0] == 'P' && data[1] == 'K') return Book(data, fileName);
            // Anything that is neither .csv by name nor starts with the zip signature ends here,
            // including the older binary Excel format.
            throw new NotSupportedException("Only .xlsx and .csv files can be read: " + fileName);
        }

        /// <summary>
        /// Sheets are returned in workbook order, each with its name from workbook.xml.
        /// </summary>
        public static List<Sheet> Book(byte[] data, string fileName)
        {
            using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
            {
                var strings = new List<string>();
                // The shared string table is optional; without it, cells of type "s" read as empty
                // because every index is out of range.
                var sst = Xml(zip, "xl/sharedStrings.xml");
                if (sst != null) strings.AddRange(sst.Root.Elements(Main + "si").Select(Text));
                var dateStyles = DateStyles(Xml(zip, "xl/styles.xml"));
                // Maps each relationship id to its target path, so each sheet entry can be
                // resolved to its worksheet part.
                var rels = Xml(zip, "xl/_rels/workbook.xml.rels").Root.Elements(PkgRel + "Relationship")
                    .ToDictionary(e => (string)e.Attribute("Id"), e => (string)e.Attribute("Target"));
                var list = new List<Sheet>();
                foreach (var s in Xml(zip, "xl/workbook.xml").Root.Element(Main + "sheets").Elements(Main + "sheet"))
                {
                    string target = rels[(string)s.Attribute(RelNs + "id")];
                    // Targets are relative to the xl folder unless they start with "/", which
                    // makes them package-absolute.
                    string path = target.StartsWith("/") ? target.Substring(1) : "xl/" + target;
                    list.Add(new Sheet { Name = (string)s.Attribute("name"), Rows = Rows(Xml(zip, path), strings, dateStyles) });
                }
                return list;
            }
        }

        /// <summary>
        /// Returns null when the part is absent, which callers use for the optional parts.
        /// </summary>
        static XDocument Xml(ZipArchive zip, string path)
        {
            var e = zip.GetEntry(path);
            if (e == null) return null;
            using (var st = e.Open()) return XDocument.Load(st);
        }

        /// <summary>The text of a shared or inline string: its t, or the t of each run.</summary>
        static string Text(XElement si)
        {
            // Text under rPh elements is left out, so only the displayed text is joined from the
            // runs.
            return string.Concat(si.Descendants(Main + "t").Where(t => t.Parent.Name.LocalName != "rPh").Select(t => t.Value));
        }

        /// <summary>The style indexes whose number format shows a date.</summary>
        static HashSet<int> DateStyles(XDocument styles)
        {
            var set = new HashSet<int>();
            if (styles == null) return set;
            var custom = new HashSet<int>();
            var fmts = styles.Root.Element(Main + "numFmts");
            if (fmts != null)
                foreach (var f in fmts.Elements(Main + "numFmt"))
                {
                    // Quoted text and [colour] parts are not date letters.
                    string code = System.Text.RegularExpressions.Regex.Replace((string)f.Attribute("formatCode") ?? "", "\"[^\"]*\"|\\[[^\\]]*\\]", "");
                    // After stripping, a format with d or y counts as a date; one with only h, m
                    // or s, such as "mm:ss", does not.
                    if (code.IndexOfAny(new[] { 'd', 'y', 'D', 'Y' }) >= 0) custom.Add((int)f.Attribute("numFmtId"));
                }
            var xfs = styles.Root.Element(Main + "cellXfs");
            if (xfs == null) return set;
            // The position of an xf in cellXfs is the style index that a cell's s attribute refers
            // to, hence the counter.
            int i = 0;
            foreach (var xf in xfs.Elements(Main + "xf"))
            {
                int id = (int?)xf.Attribute("numFmtId") ?? 0;
                // Built-in formats 14 to 22 and 45 to 47 are the standard's date and time formats;
                // custom ids come from the set above.
                if ((id >= 14 && id <= 22) || (id >= 45 && id <= 47) || custom.Contains(id)) set.Add(i);
                i++;
            }
            return set;
        }

        static List<string[]> Rows(XDocument ws, List<string> strings, HashSet<int> dateStyles)
        {
            var rows = new List<string[]>();
            foreach (var r in ws.Root.Element(Main + "sheetData").Elements(Main + "row"))
            {
                // A missing row number follows the previous row; skipped rows come back empty.
                int rn = (int?)r.Attribute("r") ?? rows.Count + 1;
                while (rows.Count < rn - 1) rows.Add(new string[0]);
                var cells = new List<string>();
                foreach (var c in r.Elements(Main + "c"))
                {
                    string at = (string)c.Attribute("r");
                    // Cells without a reference follow the previous one; gaps before a referenced
                    // column are filled with empty strings.
                    int col = at == null ? cells.Count : Col(at);
                    while (cells.Count < col) cells.Add("");
                    cells.Add(Cell(c, strings, dateStyles));
                }
                rows.Add(cells.ToArray());
            }
            return rows;
        }

        /// <summary>
        /// Reads the letters of a reference as base 26 and returns a zero-based column: "AB12"
        /// gives 1·26+2 = 28, so 27; "C5" gives 2.
        /// </summary>
        static int Col(string cellRef)
        {
            int n = 0;
            foreach (char ch in cellRef)
            {
                if (!char.IsLetter(ch)) break;
                n = n * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            }
            return n - 1;
        }

        static string Cell(XElement c, List<string> strings, HashSet<int> dateStyles)
        {
            string t = (string)c.Attribute("t");
            // Inline strings carry their text in the cell, not in the shared table.
            if (t == "inlineStr") { var isE = c.Element(Main + "is"); return isE == null ? "" : Text(isE); }
            string v = (string)c.Element(Main + "v") ?? "";
            // An index that is not a number or out of range reads as empty rather than throwing.
            if (t == "s") { int i; return int.TryParse(v, out i) && i >= 0 && i < strings.Count ? strings[i] : ""; }
            // Booleans come back as the words TRUE or FALSE.
            if (t == "b") return v == "1" ? "TRUE" : "FALSE";
            double d;
            // Only untyped or numeric cells in a date style with a value inside the accepted range
            // become dates; the rest keep their raw text.
            if ((t == null || t == "n") && dateStyles.Contains((int?)c.Attribute("s") ?? 0)
                && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d > 0 && d < 2958466)
            {
                var dt = DateTime.FromOADate(d);
                // A whole number gives a date only, while a fractional part adds the time of day.
                return dt.ToString(dt.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            // Other types, such as "str" and "e", return the stored value as is.
            return v;
        }

        /// <summary>
        /// Parses the text character by character with a quoted-field state, so separators and line
        /// breaks inside quotes stay in the cell.
        /// </summary>
        static Sheet Csv(byte[] data, string name)
        {
            // Decoded as UTF-8, and a leading byte order mark is dropped so it does not stick to
            // the first cell.
            string text = new UTF8Encoding(false).GetString(data ?? new byte[0]).TrimStart('\uFEFF');
            char sep = Delimiter(text);
            var sheet = new Sheet { Name = name };
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // Inside quotes a doubled quote is one literal quote and a single quote ends
                // quoting, so a,"b""c" gives a and b"c.
                if (quoted)
                {
                    if (ch != '"') cell.Append(ch);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else if (ch == '"') quoted = true;
                else if (ch == sep) { row.Add(cell.ToString()); cell.Clear(); }
                else if (ch == '\r' || ch == '\n')
                {
                    // CRLF counts as one line break, so Windows files do not gain empty rows; an
                    // empty line still gives a row with one empty cell.
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(cell.ToString()); cell.Clear();
                    sheet.Rows.Add(row.ToArray()); row.Clear();
                }
                else cell.Append(ch);
            }
            // The last line is kept even without a trailing break, while a trailing break adds no
            // extra row.
            if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); sheet.Rows.Add(row.ToArray()); }
            return sheet;
        }

        /// <summary>The first line's most frequent of comma, semicolon and tab, outside quotes.</summary>
        static char Delimiter(string text)
        {
            // Only the first line is scanned; quotes toggle a flag so separators inside quoted
            // headers are not counted. For a;b;c,d the semicolon wins 2 to 1.
            var counts = new Dictionary<char, int> { { ',', 0 }, { ';', 0 }, { '\t', 0 } };
            bool quoted = false;
            foreach (char ch in text)
            {
                if (ch == '"') quoted = !quoted;
                else if (!quoted && (ch == '\r' || ch == '\n')) break;
                else if (!quoted && counts.ContainsKey(ch)) counts[ch]++;
            }
            return counts.OrderByDescending(k => k.Value).First().Key;
        }
    }

    /// <summary>Writes sheets of cells to an .xlsx: numbers as numbers, the rest as text.</summary>
    public static class VatSheetWriter
    {
        /// <summary>
        /// Rows hold objects so numeric values can be written as numbers; null cells are left out.
        /// </summary>
        public sealed class Sheet
        {
            public string Name { get; set; }
            public bool Rtl { get; set; }
            public List<object[]> Rows { get; set; } = new List<object[]>();
        }

        static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace PkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";
        static readonly XNamespace Types = "http://schemas.openxmlformats.org/package/2006/content-types";
        const string Sml = "application/vnd.openxmlformats-officedocument.spreadsheetml.";

        /// <summary>
        /// Sheet n goes to part xl/worksheets/sheetN.xml with relationship rIdN and sheetId N,
        /// tying the content types, workbook and relationships together.
        /// </summary>
        public static byte[] Write(List<Sheet> sheets)
        {
            var ms = new MemoryStream();
            // The archive leaves the stream open, and ToArray runs only after it is disposed,
            // because the zip directory is written on dispose.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                var types = new XElement(Types + "Types",
                    new XElement(Types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                    new XElement(Types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                    new XElement(Types + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", Sml + "sheet.main+xml")));
                var book = new XElement(Main + "sheets");
                var rels = new XElement(PkgRel + "Relationships");
                // Case-insensitive, so "Sales" and "SALES" count as the same name.
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < sheets.Count; i++)
                {
                    string n = (i + 1).ToString(CultureInfo.InvariantCulture);
                    types.Add(new XElement(Types + "Override", new XAttribute("PartName", "/xl/worksheets/sheet" + n + ".xml"), new XAttribute("ContentType", Sml + "worksheet+xml")));
                    book.Add(new XElement(Main + "sheet", new XAttribute("name", SheetName(sheets[i].Name, n, used)), new XAttribute("sheetId", n), new XAttribute(RelNs + "id", "rId" + n)));
                    rels.Add(new XElement(PkgRel + "Relationship", new XAttribute("Id", "rId" + n), new XAttribute("Type", RelNs.NamespaceName + "/worksheet"), new XAttribute("Target", "worksheets/sheet" + n + ".xml")));
                    Put(zip, "xl/worksheets/sheet" + n + ".xml", Worksheet(sheets[i]));
                }
                Put(zip, "[Content_Types].xml", types);
                Put(zip, "_rels/.rels", new XElement(PkgRel + "Relationships",
                    new XElement(PkgRel + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", RelNs.NamespaceName + "/officeDocument"), new XAttribute("Target", "xl/workbook.xml"))));
                Put(zip, "xl/workbook.xml", new XElement(Main + "workbook", new XAttribute(XNamespace.Xmlns + "r", RelNs), book));
                Put(zip, "xl/_rels/workbook.xml.rels", rels);
            }
            return ms.ToArray();
        }

        /// <summary>A sheet name as Excel takes it: no []:*?/\, at most 31 characters, unique.</summary>
        static string SheetName(string name, string n, HashSet<string> used)
        {
            // Drops the characters Excel forbids, falls back to "Sheet" plus the sheet number when
            // nothing remains, and cuts at 31 characters.
            string s = new string((name ?? "").Where(c => "[]:*?/\\".IndexOf(c) < 0).ToArray()).Trim();
            if (s.Length == 0) s = "Sheet" + n;
            if (s.Length > 31) s = s.Substring(0, 31);
            string unique = s;
            // Duplicates get "~2", "~3" and so on, cutting the base so the result stays within 31:
            // a second "Sales" becomes "Sales~2".
            for (int k = 2; !used.Add(unique); k++)
            {
                string tail = "~" + k.ToString(CultureInfo.InvariantCulture);
                unique = s.Substring(0, Math.Min(s.Length, 31 - tail.Length)) + tail;
            }
            return unique;
        }

        static XElement Worksheet(Sheet sheet)
        {
            var data = new XElement(Main + "sheetData");
            int r = 0;
            foreach (var row in sheet.Rows)
            {
                r++;
                // Rows are numbered from 1 in list order; a null row is written as an empty row so
                // later row numbers stay aligned.
                var x = new XElement(Main + "row", new XAttribute("r", r));
                for (int c = 0; c < (row == null ? 0 : row.Length); c++)
                {
                    object v = row[c];
                    // Skipped cells still leave their column, since each written cell carries its
                    // own reference from VatAuditRecon.ColName and the row number.
                    if (v == null) continue;
                    string at = VatAuditRecon.ColName(c) + r.ToString(CultureInfo.InvariantCulture);
                    // Only these numeric types become number cells; everything else, booleans and
                    // dates included, is written as invariant text.
                    if (v is int || v is long || v is decimal || v is double || v is float || v is short)
                        x.Add(new XElement(Main + "c", new XAttribute("r", at), new XElement(Main + "v", Convert.ToString(v, CultureInfo.InvariantCulture))));
                    else
                        x.Add(new XElement(Main + "c", new XAttribute("r", at), new XAttribute("t", "inlineStr"),
                            new XElement(Main + "is", new XElement(Main + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), Convert.ToString(v, CultureInfo.InvariantCulture)))));
                }
                data.Add(x);
            }
            var ws = new XElement(Main + "worksheet");
            // sheetViews goes before sheetData, the order the worksheet schema requires.
            if (sheet.Rtl) ws.Add(new XElement(Main + "sheetViews", new XElement(Main + "sheetView", new XAttribute("rightToLeft", "1"), new XAttribute("workbookViewId", "0"))));
            ws.Add(data);
            return ws;
        }

        static void Put(ZipArchive zip, string path, XElement root)
        {
            // Each part is saved as a UTF-8 document with an XML declaration.
            using (var st = zip.CreateEntry(path).Open())
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(st);
        }
    }
}
