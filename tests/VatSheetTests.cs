/*
 * Tests the VAT spreadsheet pipeline: writing a workbook, reading xlsx and CSV files back into
 * rows of strings, detecting which columns hold the invoice fields, parsing those rows, and
 * weighing a reconciliation summary. Written() produces the workbook that the round-trip and
 * detection tests both read back. The Excel test builds a package by hand to check parts that the
 * writer never emits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Visual.Analytics.VatAudit;
using Xunit;

public class VatSheetTests
{
    const string Guid1 = "0F8FAD5B-D9CB-469F-A165-70867728950E";

    static byte[] Written()
    {
        // The sheet is written right-to-left. The rows mix a braced GUID, Arabic text, decimals,
        // an int and null cells.
        var s = new VatSheetWriter.Sheet { Name = "Zatca", Rtl = true };
        s.Rows.Add(new object[] { "UUID", "رقم الفاتورة", "Issue Date", "Seller VAT number", "VAT amount", "Total amount", "ملاحظة" });
        s.Rows.Add(new object[] { "{" + Guid1 + "}", "INV-1", "2026-03-05", "300000000000003", 15m, 115.5m, "نقدي" });
        // The trailing null lets the reader's handling of empty trailing cells be checked.
        s.Rows.Add(new object[] { "", "INV-2", "2026-03-06", "300000000000003", null, 20, null });
        return VatSheetWriter.Write(new List<VatSheetWriter.Sheet> { s });
    }

    [Fact]
    public void WrittenWorkbookReadsBackWithCellsInPlace()
    {
        byte[] data = Written();
        var sheets = VatSheetReader.Read(data, "report.xlsx");
        var sheet = Assert.Single(sheets);
        Assert.Equal("Zatca", sheet.Name);
        // Decimals come back as invariant text without trailing zeros.
        Assert.Equal(new[] { "{" + Guid1 + "}", "INV-1", "2026-03-05", "300000000000003", "15", "115.5", "نقدي" }, sheet.Rows[1]);
        // The null VAT cell reads back as an empty string, and the trailing null is dropped
        // entirely, so the row has six cells instead of seven.
        Assert.Equal(new[] { "", "INV-2", "2026-03-06", "300000000000003", "", "20" }, sheet.Rows[2]);
        using (var zip = new ZipArchive(new MemoryStream(data)))
        using (var r = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml").Open()))
            Assert.Contains("rightToLeft=\"1\"", r.ReadToEnd());
    }

    [Fact]
    public void DetectAndParseRowsFindTheColumnsOfTheFile()
    {
        var sheets = VatSheetReader.Read(Written(), "report.xlsx");
        var m = FileMapping.Detect(sheets[0]);
        // The header is found on the first row and each field is matched to its column; -1 means
        // no column was found for the net amount.
        Assert.Equal(new[] { 0, 0, 1, 2, 3, 4, 5, -1 }, new[] { m.HeaderRow, m.Uuid, m.Number, m.Date, m.Seller, m.Vat, m.Total, m.Net });
        var rows = VatAuditRecon.ParseRows(sheets, m);
        Assert.Equal(2, rows.Count);
        // The braces are stripped and the GUID is lowercased.
        Assert.Equal(Guid1.ToLowerInvariant(), rows[0].Uuid);
        Assert.Equal(new DateTime(2026, 3, 5), rows[0].Date);
        Assert.Equal(15m, rows[0].Vat);
        Assert.Equal(115.5m, rows[0].Total);
        Assert.Equal(3, rows[1].Line);
        Assert.Null(rows[1].Vat);
    }

    [Fact]
    public void WorkbookFromExcelReadsSharedStringsAndDates()
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            Action<string, string> put = (p, x) => { using (var w = new StreamWriter(zip.CreateEntry(p).Open())) w.Write(x); };
            const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
            put("xl/workbook.xml", "<workbook " + ns + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Data\" sheetId=\"1\" r:id=\"rId7\"/></sheets></workbook>");
            // The sheet is reached through the relationship id and its target, not a fixed file
            // name, so a reader that assumed sheet1.xml would not find it.
            put("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId7\" Type=\"x\" Target=\"worksheets/s.xml\"/></Relationships>");
            // The second shared string is split into runs, which the reader joins into one value.
            put("xl/sharedStrings.xml", "<sst " + ns + "><si><t>التاريخ</t></si><si><r><t>Tot</t></r><r><t>al</t></r></si></sst>");
            // Style index 1 has a built-in date number format, so its serial value is read as an
            // ISO date, while the unstyled numeric cell stays a number.
            put("xl/styles.xml", "<styleSheet " + ns + "><cellXfs><xf numFmtId=\"0\"/><xf numFmtId=\"14\"/></cellXfs></styleSheet>");
            put("xl/worksheets/s.xml", "<worksheet " + ns + "><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"C1\" t=\"s\"><v>1</v></c></row>"
                + "<row r=\"3\"><c r=\"A3\" s=\"1\"><v>" + new DateTime(2026, 3, 5).ToOADate() + "</v></c><c r=\"C3\"><v>46086</v></c></row></sheetData></worksheet>");
        }
        var sheet = Assert.Single(VatSheetReader.Read(ms.ToArray(), "export"));
        Assert.Equal("Data", sheet.Name);
        // The missing B1 cell becomes an empty string between A1 and C1.
        Assert.Equal(new[] { "التاريخ", "", "Total" }, sheet.Rows[0]);
        // The missing row 2 still appears, as an empty row.
        Assert.Empty(sheet.Rows[1]);
        Assert.Equal(new[] { "2026-03-05", "", "46086" }, sheet.Rows[2]);
    }

    [Fact]
    public void CsvReadsQuotesDelimiterAndBom()
    {
        // The data starts with the UTF-8 byte order mark and uses ';' between fields. Quoted
        // fields hold a delimiter, a doubled quote and a bare newline, and rows end in both CRLF
        // and LF.
        byte[] data = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes("الرقم;\"a;b\";x\r\n1;\"say \"\"hi\"\"\nthere\";\n")).ToArray();
        Assert.True(VatSheetReader.IsCsv("Z.CSV"));
        var sheet = Assert.Single(VatSheetReader.Read(data, "Z.CSV"));
        // The sheet is named after the file without its extension; the extension is matched
        // without regard to case.
        Assert.Equal("Z", sheet.Name);
        Assert.Equal(new[] { "الرقم", "a;b", "x" }, sheet.Rows[0]);
        // The doubled quote becomes one quote, the newline inside quotes stays in the value, and
        // the empty last field is kept.
        Assert.Equal(new[] { "1", "say \"hi\"\nthere", "" }, sheet.Rows[1]);
        Assert.Equal(2, sheet.Rows.Count);
    }

    [Fact]
    public void OldExcelFilesAreRefused()
    {
        byte[] ole = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        // These leading bytes under an .xls name make the reader throw NotSupportedException
        // rather than return rows.
        Assert.Throws<NotSupportedException>(() => VatSheetReader.Read(ole, "old.xls"));
    }

    [Fact]
    public void AdviseWeighsTheReconciliation()
    {
        var missing = new ReconSummary { FileAsGiven = 100m, OurForFile = 85m };
        // One row is missing from the archive, with an effect of 15, which equals the gap between
        // the file's 100 and our 85. Advise returns code 2, a diff of 15 and a single "miss" part.
        missing.Counts[Cat.NotInArchive] = 1; missing.Effects[Cat.NotInArchive] = 15m;
        var a = VatAuditReply.Advise(missing);
        Assert.Equal(2, a.Code);
        Assert.Equal(15m, a.Diff);
        Assert.Equal("miss", Assert.Single(a.Parts).Key);

        var changed = new ReconSummary();
        changed.Counts[Cat.AmountDiff] = 2;
        Assert.Equal(1, VatAuditReply.Advise(changed).Code);
        // A 0.02 gap with no categorized rows still gives code 0, while a refused summary gives
        // -1.
        Assert.Equal(0, VatAuditReply.Advise(new ReconSummary { FileAsGiven = 10.02m, OurForFile = 10m }).Code);
        Assert.Equal(-1, VatAuditReply.Advise(new ReconSummary { Refused = true }).Code);
    }
}
