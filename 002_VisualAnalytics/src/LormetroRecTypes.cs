/*
 * Holds the data shapes for a reconciliation result comparing list totals with Tb and Ledger
 * figures, the reasons behind the differences, per-account rows, and a material-account view with
 * a request and result that work on lines by Vid. None of the types carries logic, and the
 * difference figures are stored rather than computed. Most lists start empty, but
 * LormetroRecReason.Items, LormetroMatAccFixReq.Vids and MatAcc are null until set.
 */
using System.Collections.Generic;

namespace Visual.Analytics
{
    public class LormetroRecResult
    {
        /// <summary>
        /// Period bounds are strings, as in LormetroAnaRequest.
        /// </summary>
        public string From { get; set; }
        public string To { get; set; }
        public int Branch { get; set; }
        public double ListTotal { get; set; }

        public int ListCount { get; set; }
        public int ListDeletedCount { get; set; }
        public double ListDis { get; set; }
        public double ListTax { get; set; }
        public double ListNet { get; set; }

        public double Tb { get; set; }
        public double Ledger { get; set; }
        /// <summary>
        /// The difference and unexplained figures are stored, not computed here, so the producer
        /// must keep them consistent with Tb, Ledger and the list figures.
        /// </summary>
        public double DiffListTb { get; set; }
        public double DiffTbLedger { get; set; }
        public double Unexplained { get; set; }
        public double LedgerUnexplained { get; set; }

        /// <summary>
        /// Reasons and LedgerReasons share one reason shape, each reason identified by its Key
        /// string.
        /// </summary>
        public List<LormetroRecReason> Reasons { get; set; } = new List<LormetroRecReason>();
        public List<LormetroRecReason> LedgerReasons { get; set; } = new List<LormetroRecReason>();

        public int UnbalancedCount { get; set; }
        public double UnbalancedLocal { get; set; }

        public List<LormetroRecAccount> Accounts { get; set; } = new List<LormetroRecAccount>();

        public List<string> BsAccounts { get; set; } = new List<string>();

        public List<string> ItemBsAccounts { get; set; } = new List<string>();

        public LormetroMatAccInfo MatAcc { get; set; }

        /// <summary>
        /// Reuses the analysis finding shape, so the same Sev, Text and Drill strings serve both
        /// results.
        /// </summary>
        public List<LormetroAnaFinding> Findings { get; set; } = new List<LormetroAnaFinding>();
    }

    public class LormetroRecReason
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Explain { get; set; }
        public string Fix { get; set; }
        public string Side { get; set; }

        public double Amount { get; set; }
        public int Count { get; set; }
        public bool Truncated { get; set; }
        /// <summary>
        /// Items has no initializer, unlike the lists on LormetroRecResult, so code reading it must
        /// allow for null.
        /// </summary>
        public List<LormetroRecItem> Items { get; set; }
    }

    public class LormetroRecItem
    {
        public int Type { get; set; }
        public string TypeName { get; set; }
        public int DocId { get; set; }
        public int PropId { get; set; }
        public string No { get; set; }
        public string Date { get; set; }
        public string EntryDate { get; set; }
        public string Account { get; set; }
        public double ListValue { get; set; }
        public double Posted { get; set; }
        /// <summary>
        /// Entry and Expected are nullable, so a missing value stays distinct from 0, while Diff is
        /// a plain double.
        /// </summary>
        public double? Entry { get; set; }
        public double? Expected { get; set; }
        public double Diff { get; set; }
        public string Note { get; set; }
    }

    public class LormetroRecAccount
    {
        public int Aid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public bool Final { get; set; }
        public double Tb { get; set; }
        public double Ledger { get; set; }
        public double FromSales { get; set; }
        public double Other { get; set; }
        public int Rows { get; set; }
    }

    /// <summary>
    /// LormetroRecResult.MatAcc has no initializer, so this whole block is null until assigned; its
    /// own Types, Items and Lines start empty.
    /// </summary>
    public class LormetroMatAccInfo
    {
        public bool Available { get; set; }
        public bool Purchases { get; set; }
        public bool CanFix { get; set; }
        public int Count { get; set; }
        public int ItemsCount { get; set; }
        public int Invoices { get; set; }
        public int Fixable { get; set; }
        public int CardOnCount { get; set; }
        public int CardOnItems { get; set; }
        public bool Truncated { get; set; }
        public List<LormetroMatAccType> Types { get; set; } = new List<LormetroMatAccType>();
        public List<LormetroMatAccItem> Items { get; set; } = new List<LormetroMatAccItem>();
        public List<LormetroMatAccLine> Lines { get; set; } = new List<LormetroMatAccLine>();
    }

    public class LormetroMatAccType
    {
        public int Type { get; set; }
        public string Name { get; set; }
        public int Lines { get; set; }
        public int Invoices { get; set; }
        public int Fixable { get; set; }
        public double Value { get; set; }
    }

    public class LormetroMatAccItem
    {
        public int Mid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public int Lines { get; set; }
        public int Invoices { get; set; }
        public int Fixable { get; set; }
    }

    public class LormetroMatAccLine
    {
        public int Vid { get; set; }
        public int Iid { get; set; }
        public int Type { get; set; }
        public string TypeName { get; set; }
        public int Mid { get; set; }
        public int PropId { get; set; }
        public string No { get; set; }
        public string Date { get; set; }
        public string ItemNo { get; set; }
        public string ItemName { get; set; }
        public double Quant { get; set; }
        public double Value { get; set; }
        public string Account { get; set; }
        public bool Posted { get; set; }
        public bool HasEntry { get; set; }
        public bool CanFix { get; set; }
        public bool ProjPlan { get; set; }
    }

    public class LormetroMatAccFixReq
    {
        public int Branch { get; set; }
        /// <summary>
        /// Vids is a list of int, matching LormetroMatAccLine.Vid, and has no initializer, so it is
        /// null unless the sender supplies it.
        /// </summary>
        public List<int> Vids { get; set; }
    }

    public class LormetroMatAccFixResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Fixed, Invoices and Skipped are separate counts, and nothing here ties them to the
        /// length of Vids.
        /// </summary>
        public int Fixed { get; set; }
        public int Invoices { get; set; }
        public int Skipped { get; set; }
    }
}
