/*
 * Data shapes for reconciling the tax authority's invoice file against the company's own records.
 * FileMapping says which column holds each field, FilePreview carries what the mapping screen
 * shows, and ZRow is one file row. ReconLine, ReconSummary and ReconResult hold the classified
 * outcome, with categories taken from Cat. Only FileMapping.Detect has behavior, and it hands off
 * to VatAuditRecon.
 */
using System;
using System.Collections.Generic;

namespace Visual.Analytics.VatAudit
{
    /// <summary>Columns of the tax authority's file, by index; -1 is a column not mapped.</summary>
    public sealed class FileMapping
    {
        /// <summary>
        /// Sheet starts at 0, the first sheet, while every column index starts at -1, so a fresh
        /// mapping maps no column.
        /// </summary>
        public int Sheet { get; set; }
        public int HeaderRow { get; set; } = -1;
        public int Uuid { get; set; } = -1;
        public int Number { get; set; } = -1;
        public int Date { get; set; } = -1;
        public int Type { get; set; } = -1;
        public int Net { get; set; } = -1;
        public int Vat { get; set; } = -1;
        public int Total { get; set; } = -1;
        public int Status { get; set; } = -1;
        public int Seller { get; set; } = -1;

        /// <summary>
        /// Runs the detection over a one-sheet list and keeps only its Mapping, dropping the rest
        /// of what Detect returns.
        /// </summary>
        public static FileMapping Detect(VatSheetReader.Sheet sheet)
        {
            return VatAuditRecon.Detect(new List<VatSheetReader.Sheet> { sheet }).Mapping;
        }
    }

    /// <summary>What Detect found in an uploaded file, for the mapping screen.</summary>
    public sealed class FilePreview
    {
        public List<string> Sheets { get; set; }
        public int Sheet { get; set; }
        public FileMapping Mapping { get; set; }
        public List<string> Headers { get; set; }
        public List<string[]> Sample { get; set; }
        public int DataRows { get; set; }
    }

    /// <summary>One data row of the tax authority's file.</summary>
    public sealed class ZRow
    {
        public int Line { get; set; }
        public string Uuid { get; set; }
        public string Number { get; set; }
        public string DateText { get; set; }
        /// <summary>
        /// Date and the three amounts are nullable, so a missing value stays apart from zero;
        /// DateText and TypeText hold the cell text.
        /// </summary>
        public DateTime? Date { get; set; }
        public string TypeText { get; set; }
        public int FileKind { get; set; }
        public string Status { get; set; }
        public string SellerTrn { get; set; }
        public decimal? Net { get; set; }
        public decimal? Vat { get; set; }
        public decimal? Total { get; set; }
    }

    /// <summary>One classified line of a reconciliation; Category is one of Cat.</summary>
    public sealed class ReconLine
    {
        /// <summary>
        /// File* fields come from the file row and Our* fields from the company's matching record,
        /// side by side for comparison.
        /// </summary>
        public int Line { get; set; }
        public string Uuid { get; set; }
        public string Number { get; set; }
        public string Date { get; set; }
        public int FileKind { get; set; }
        public decimal? FileNet { get; set; }
        public decimal? FileVat { get; set; }
        public decimal? FileTotal { get; set; }
        public int OurKind { get; set; }
        public decimal? OurNet { get; set; }
        public decimal? OurVat { get; set; }
        public decimal? OurTotal { get; set; }
        public string OurXmlId { get; set; }
        public string OurInvNum { get; set; }
        public int OurInvId { get; set; }
        public string OurStatus { get; set; }
        public int OurAccepted { get; set; }
        public string OurIssueDate { get; set; }
        /// <summary>
        /// Holds one of the Cat constants, which also index ReconSummary.Counts and Effects.
        /// </summary>
        public int Category { get; set; }
        public decimal Effect { get; set; }
    }

    /// <summary>Totals of a reconciliation; Counts and Effects are indexed by category 1 to 9.</summary>
    public sealed class ReconSummary
    {
        public string SheetName { get; set; }
        public int FileRows { get; set; }
        public string Basis { get; set; }
        public decimal FileAsGiven { get; set; }
        public int CreditInFile { get; set; }
        public int DupWeSentTwice { get; set; }
        public decimal OurForFile { get; set; }
        /// <summary>
        /// Ten slots let a category number index the arrays directly, so slot 0 is unused and slots
        /// 1 to 9 match Cat.
        /// </summary>
        public int[] Counts { get; set; } = new int[10];
        public decimal[] Effects { get; set; } = new decimal[10];
        public int UniqueUuids { get; set; }
        public bool Refused { get; set; }
        public string RefusedAr { get; set; }
        public string RefusedEn { get; set; }
        public string DateFrom { get; set; }
        public string DateTo { get; set; }
        public decimal OurInRange { get; set; }
        public decimal MissingFromFile { get; set; }
        public decimal BooksInRange { get; set; }
    }

    public sealed class ReconResult
    {
        public ReconSummary Summary { get; set; } = new ReconSummary();
        public List<ReconLine> Lines { get; set; } = new List<ReconLine>();
    }

    /// <summary>The reconciliation categories that VatAuditReply.CategoryName names.</summary>
    public static class Cat
    {
        /// <summary>
        /// The values run from 1 to 9 without gaps, matching the array indexes of ReconSummary.
        /// </summary>
        public const int Matched = 1;
        public const int AmountDiff = 2;
        public const int CreditPositive = 3;
        public const int DupInFile = 4;
        public const int NotInArchive = 5;
        public const int Rejected = 6;
        public const int OtherTrn = 7;
        public const int MissingFromFile = 8;
        public const int NoKey = 9;
    }
}
