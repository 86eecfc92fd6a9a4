/*
 * Data types for a VAT audit wizard, with no logic beyond constructor defaults. WizState is the
 * full view: its Steps each hold WizItems, and an item whose Skip is set carries the reason it was
 * left open. WizAction describes one request together with the caller's name and rights. WizSaved
 * is the stored form, with WizStepSaved entries keyed by step number and WizSkip entries keyed by
 * a case-insensitive string.
 */
using System;
using System.Collections.Generic;

namespace Visual.Analytics.VatAudit
{
    // One reason the preparer knowingly left open: who, why, when.
    public sealed class WizSkip
    {
        public int? Count { get; set; }
        public decimal? Amount { get; set; }
        public string Reason { get; set; }
        public string User { get; set; }
        public string At { get; set; }
        public bool Stale { get; set; }
    }

    /// <summary>
    /// One finding inside a step. Count and Amount are nullable, so a finding may give a number, an
    /// amount, both or neither.
    /// </summary>
    public sealed class WizItem
    {
        public string Code { get; set; }
        public int Severity { get; set; }
        public string Title { get; set; }
        public int? Count { get; set; }
        public decimal? Amount { get; set; }
        public string Tab { get; set; }              // where to go to fix it
        public int Filter { get; set; }
        public bool AdminOnly { get; set; }
        public string Advice { get; set; }
        public bool CanSkip { get; set; }
        public bool NeedReason { get; set; }
        public bool AdminSkip { get; set; }          // only an admin may skip this
        public bool Open { get; set; }
        public WizSkip Skip { get; set; }            // non-null = already skipped
    }

    /// <summary>
    /// Errors, Warnings and Skipped are plain fields, not worked out from Items here, so whoever
    /// fills a step must keep them in line with its items.
    /// </summary>
    public sealed class WizStep
    {
        public int No { get; set; }
        public string Key { get; set; }
        public string Title { get; set; }
        public string Hint { get; set; }
        public List<WizItem> Items { get; set; }

        public int Errors { get; set; }
        public int Warnings { get; set; }
        public int Skipped { get; set; }
        public int Status { get; set; }
        public string StatusName { get; set; }
        public bool Locked { get; set; }
        public bool Moved { get; set; }
        public string Checked { get; set; }
        public string CheckedBy { get; set; }
        /// <summary>
        /// Items starts as an empty list, so items can be added straight away without a null check.
        /// </summary>
        public WizStep() { Items = new List<WizItem>(); }
    }

    /// <summary>
    /// Holds the whole wizard as shown at one moment: run details, approval figures, steps, totals
    /// and self-checks.
    /// </summary>
    public sealed class WizState
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public int RunId { get; set; }
        public string Started { get; set; }
        public string StartedBy { get; set; }
        public int CurStep { get; set; }
        public int MaxStep { get; set; }
        public bool Approved { get; set; }
        public string ApprovedAt { get; set; }
        public string ApprovedBy { get; set; }
        public string ApproveNote { get; set; }
        public decimal? ApprovedOutVat { get; set; }  // the figures as approved,
        public decimal? ApprovedInVat { get; set; }   // so a change since then is
        public decimal? ApprovedNetVat { get; set; }  // visible rather than silent
        public decimal? ApprovedPrevAdj { get; set; }
        public bool ApprovedStale { get; set; }
        public string StaleWhy { get; set; }
        public List<WizStep> Steps { get; set; }
        public VatReadyTotals Totals { get; set; }
        public List<VatSelfCheck> SelfChecks { get; set; }
        public int Complete { get; set; }
        public int CheckSteps { get; set; }
        public bool CanApprove { get; set; }
        public bool IsAdmin { get; set; }
        public decimal NetWithPrev { get; set; }
        public bool PrevCorrectable { get; set; }
        public long Ms { get; set; }
        /// <summary>
        /// Steps, SelfChecks and Totals are created up front, so a new state never starts with them
        /// null.
        /// </summary>
        public WizState()
        {
            Steps = new List<WizStep>();
            SelfChecks = new List<VatSelfCheck>();
            Totals = new VatReadyTotals();
        }
    }

    /// <summary>
    /// The caller's user, Admin and CanApprove values travel with the request as plain fields.
    /// </summary>
    public sealed class WizAction
    {
        public string Kind { get; set; }
        public int Step { get; set; }
        public string Code { get; set; }
        public string Reason { get; set; }
        public string User { get; set; }
        public bool Admin { get; set; }
        public bool CanApprove { get; set; }
        public WizAction() { }
    }

    /// <summary>
    /// Checked is a non-nullable DateTime, so an entry that was never checked holds
    /// DateTime.MinValue.
    /// </summary>
    public sealed class WizStepSaved
    {
        public int Status;
        public bool Moved;
        public DateTime Checked;
        public string By;
    }

    /// <summary>
    /// Public fields rather than properties; the approval time is kept as a string and the approved
    /// figures as nullable decimals.
    /// </summary>
    public sealed class WizSaved
    {
        public int RunId;
        public string Started, StartedBy;
        /// <summary>
        /// Both start at 1, so a fresh record points at the first step, not step 0.
        /// </summary>
        public int CurStep = 1, MaxStep = 1;
        public string Approved, ApprovedBy, ApproveNote;
        public decimal? AOut, AIn, ANet, APrev;
        public Dictionary<int, WizStepSaved> Steps
            = new Dictionary<int, WizStepSaved>();
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "abc" and "ABC" are one entry: Add with the
        /// second throws, while the indexer overwrites the first.
        /// </summary>
        public Dictionary<string, WizSkip> Skips
            = new Dictionary<string, WizSkip>(StringComparer.OrdinalIgnoreCase);
    }
}
