/*
 * Data shapes for the item tax review and the branch tax summary: an invoice row, a per-item row
 * and their result, then a per-branch row and its result. Only ItemInvRow carries logic, its
 * review key and amount; the result constructors create empty lists.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;

namespace Visual.Analytics.VatAudit
{
    public sealed class ItemInvRow : VatReviewRow
    {
        public int IID { get; set; }
        public int IType { get; set; }
        public string INum { get; set; }
        public string IDate { get; set; }
        public int PropId { get; set; }
        public int BranchId { get; set; }
        public string Branch { get; set; }
        public string Party { get; set; }
        public int LinesAll { get; set; }
        public int LinesNoClass { get; set; }
        public decimal Amount { get; set; }
        public decimal Vat { get; set; }
        public string Items { get; set; }
        /// <summary>
        /// Mids is not created by the class and stays null until set.
        /// </summary>
        public List<int> Mids { get; set; }
        /// <summary>
        /// Key is IType and IID joined by a colon, formatted invariant; IType 22 and IID 1045 give
        /// "22:1045", so equal IIDs of different types stay apart.
        /// </summary>
        public override string RvKey
        {
            get { return IType.ToString(CultureInfo.InvariantCulture) + ":" + IID.ToString(CultureInfo.InvariantCulture); }
        }
        /// <summary>
        /// The review amount is Amount as stored; Vat is not added.
        /// </summary>
        public override decimal RvAmount { get { return Amount; } }
    }

    public sealed class ItemTaxRow
    {
        public int MID { get; set; }
        public string MNo { get; set; }
        public string Name { get; set; }
        public int SaleTaxId { get; set; }
        public string SaleTax { get; set; }
        public int BuyTaxId { get; set; }
        public string BuyTax { get; set; }
        public int SaleLines { get; set; }
        public int BuyLines { get; set; }
        public decimal Amount { get; set; }
        public decimal Vat { get; set; }
        public int Invoices { get; set; }
        public int LastIID { get; set; }
        public int LastIType { get; set; }
        public int LastPropId { get; set; }
        public string LastINum { get; set; }
    }

    public sealed class ItemTaxResult
    {
        public List<ItemInvRow> Invoices { get; set; }
        public List<ItemTaxRow> Items { get; set; }
        public int Lines { get; set; }
        public decimal SaleVat { get; set; }
        public decimal BuyVat { get; set; }
        public decimal SaleAmount { get; set; }
        public decimal BuyAmount { get; set; }
        public int ItemsNoSaleCard { get; set; }
        public int ItemsNoBuyCard { get; set; }
        public int ItemsTotal { get; set; }
        /// <summary>
        /// Both lists start empty; the counts and sums start at zero.
        /// </summary>
        public ItemTaxResult()
        {
            Invoices = new List<ItemInvRow>();
            Items = new List<ItemTaxRow>();
        }
    }

    public sealed class BranchTaxRow
    {
        public int BranchId { get; set; }
        public string Branch { get; set; }
        public int SalesCount { get; set; }
        public decimal SalesNet { get; set; }
        public decimal SalesVat { get; set; }
        public decimal EntryOutVat { get; set; }
        public decimal OutVat { get; set; }
        public decimal OutShare { get; set; }
        public decimal SalesRate { get; set; }
        public int BuyCount { get; set; }
        public decimal BuyNet { get; set; }
        public decimal BuyVat { get; set; }
        public decimal EntryInVat { get; set; }
        public decimal InVat { get; set; }
        public decimal InShare { get; set; }
        public decimal BuyRate { get; set; }
        public decimal NetVat { get; set; }
        public decimal NetShare { get; set; }
    }

    public sealed class BranchTaxResult
    {
        public List<BranchTaxRow> Rows { get; set; }
        public BranchTaxRow Total { get; set; }
        /// <summary>
        /// Rows starts empty, but Total is not created and stays null until set.
        /// </summary>
        public BranchTaxResult()
        {
            Rows = new List<BranchTaxRow>();
        }
    }
}
