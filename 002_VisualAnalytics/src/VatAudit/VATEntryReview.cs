/*
 * Data shapes for the entry tax review: lookups for tax classes, branches and tax periods, a
 * per-account row, a per-line row, and a result that holds both lists with period counts and sums.
 * They are plain property bags; the only logic is the review key and amount on EntryLineRow and
 * the list setup in EntryTaxResult's constructor.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;

namespace Visual.Analytics.VatAudit
{
    public sealed class TaxClassInfo
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal Rate { get; set; }
        public int Side { get; set; }
    }

    public sealed class BranchInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class TaxPeriodInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string From { get; set; }
        public string To { get; set; }
    }

    /// <summary>
    /// Per-account row; each tax Id is paired with a display string, CardTaxId with CardTax,
    /// MainTaxId with MainTax and SuggestTaxId with SuggestTax.
    /// </summary>
    public sealed class EntryAccRow
    {
        public int AID { get; set; }
        public string ANo { get; set; }
        public string AName { get; set; }
        public int CardTaxId { get; set; }
        public string CardTax { get; set; }
        public int MainTaxId { get; set; }
        public string MainTax { get; set; }
        public int TaxedAll { get; set; }
        public int UntaxedAll { get; set; }
        public decimal SharePct { get; set; }
        public int NaturalSide { get; set; }
        public int Basis { get; set; }
        public int SuggestTaxId { get; set; }
        public string SuggestTax { get; set; }
        public decimal SuggestRate { get; set; }
        public int PeriodTaxed { get; set; }
        public int MissingLines { get; set; }
        public decimal MissingAmount { get; set; }
        public decimal MissingVat { get; set; }
        public int OppLines { get; set; }
        public decimal OppAmount { get; set; }
    }

    /// <summary>
    /// Per-line row that overrides RvKey and RvAmount from VatReviewRow.
    /// </summary>
    public sealed class EntryLineRow : VatReviewRow
    {
        public int EID { get; set; }
        public string ENum { get; set; }
        public int Etype { get; set; }
        public string DocNo { get; set; }
        public string EDate { get; set; }
        public int PropId { get; set; }
        public int BranchId { get; set; }
        public string Branch { get; set; }
        public int AID { get; set; }
        public string ANo { get; set; }
        public string AName { get; set; }
        public int Side { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public string Note { get; set; }
        public int Basis { get; set; }
        public int SuggestTaxId { get; set; }
        public string SuggestTax { get; set; }
        public decimal SuggestRate { get; set; }
        public decimal PotentialVat { get; set; }
        public bool Natural { get; set; }
        public int LineId { get; set; }
        public int VSrc { get; set; }
        /// <summary>
        /// Key is VSrc and LineId joined by a colon, both formatted invariant; VSrc 2 and LineId 15
        /// give "2:15", so two lines with the same LineId but different VSrc get different keys.
        /// </summary>
        public override string RvKey
        {
            get { return VSrc.ToString(CultureInfo.InvariantCulture) + ":" + LineId.ToString(CultureInfo.InvariantCulture); }
        }
        /// <summary>
        /// Debit plus Credit, not the net: debit 0 with credit 250 gives 250, and debit 100 with
        /// credit 100 gives 200.
        /// </summary>
        public override decimal RvAmount { get { return Debit + Credit; } }
    }

    public sealed class EntryTaxResult
    {
        public List<EntryAccRow> Accounts { get; set; }
        public List<EntryLineRow> Lines { get; set; }
        public int Threshold { get; set; }
        public int BelowThreshold { get; set; }
        public int BelowLines { get; set; }
        public int PeriodLines { get; set; }
        public int PeriodTaxedLines { get; set; }
        public int MissingLines { get; set; }
        public int MissingEntries { get; set; }
        public decimal MissingAmount { get; set; }
        public decimal MissingVat { get; set; }
        public int OppLines { get; set; }
        public decimal OppAmount { get; set; }
        public bool NoAccountTax { get; set; }
        /// <summary>
        /// Both lists start empty, so a new result can be filled or enumerated without null checks;
        /// the counters and sums start at zero.
        /// </summary>
        public EntryTaxResult()
        {
            Accounts = new List<EntryAccRow>();
            Lines = new List<EntryLineRow>();
        }
    }
}
