/*
 * Tests VAT audit review marks and the filing wizard as pure functions over in-memory rows and
 * readiness data. Annotate matches saved marks to change rows by a composite key and compares
 * amounts to decide whether a mark is still current. VatAuditWizard.Apply takes a readiness
 * report, the saved wizard state and an action, returns the view state, and records skips, the
 * current step and approval in the WizSaved object, which later calls then read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Visual.Analytics.VatAudit;
using Xunit;

public class VatAuditReviewTests
{
    /// <summary>
    /// Every row shares snapshot 4, source "s" and document type 1, so its mark key is "4:s:1:"
    /// followed by the document id.
    /// </summary>
    static SnapChangeRow Row(int id, decimal delta) { return new SnapChangeRow { SnapId = 4, Src = "s", DocType = 1, DocId = id, Delta = delta }; }

    [Fact]
    public void AnnotateMarksRowsAndOpensThoseWhoseAmountChanged()
    {
        var at = new DateTime(2026, 2, 3, 10, 30, 0);
        var marks = new Dictionary<string, VatReviewMark>
        {
            { "4:s:1:1", new VatReviewMark { Key = "4:s:1:1", Status = 2, Amount = 10m, Note = "ok", User = "sam", Date = at } },
            { "4:s:1:2", new VatReviewMark { Key = "4:s:1:2", Status = 1, Amount = 10m, Date = at } },
        };
        // The first delta differs from its mark only in the third decimal, the second differs by
        // 2, and the third has no mark; its Rv is preset to 1 to check that Annotate clears it.
        var rows = new List<SnapChangeRow> { Row(1, 10.004m), Row(2, 12m), Row(3, 5m) };
        rows[2].Rv = 1;
        VatAuditReview.Annotate(rows, marks, false);
        // A justified mark whose amount still matches closes its row. A stale mark and a missing
        // mark both leave the row open.
        Assert.Equal(new[] { false, true, true }, rows.Select(r => r.RvOpen));
        Assert.Equal(2, rows[0].Rv);
        Assert.Equal("Justified", rows[0].RvText);
        Assert.Equal("sam", rows[0].RvBy);
        // The mark's date is shown to the minute.
        Assert.Equal("2026-02-03 10:30", rows[0].RvDate);
        Assert.True(rows[1].RvStale);
        Assert.Equal("Reviewed (amount changed since)", rows[1].RvText);
        Assert.Equal(0, rows[2].Rv);
    }

    [Fact]
    public void AMarkStaysFreshOnAnAmountWithAThirdDecimal()
    {
        // Save stores 12.345 as 12.35.
        var marks = new Dictionary<string, VatReviewMark> { { "4:s:1:1", new VatReviewMark { Key = "4:s:1:1", Status = 1, Amount = 12.35m } } };
        // The delta is rounded half away from zero before the comparison: 12.345 becomes 12.35 and
        // equals the mark, whereas banker's rounding would give 12.34 and a stale mark.
        var rows = new List<SnapChangeRow> { Row(1, 12.345m) };
        VatAuditReview.Annotate(rows, marks, false);
        Assert.False(rows[0].RvStale);
        Assert.Equal("Reviewed", rows[0].RvText);
    }

    [Fact]
    public void CapSourcesAndStatusNames()
    {
        bool capped = true;
        // Cap clears the flag when the input fits within the limit and sets it when items are
        // dropped, always keeping the first n.
        Assert.Equal(3, VatAuditReview.Cap(Enumerable.Range(0, 3), 3, ref capped).Count);
        Assert.False(capped);
        Assert.Equal(new[] { 0, 1 }, VatAuditReview.Cap(Enumerable.Range(0, 3), 2, ref capped));
        Assert.True(capped);
        Assert.True(VatAuditReview.IsSource("snp"));
        // Source names are matched case-sensitively, and null is not a source.
        Assert.False(VatAuditReview.IsSource("SNP"));
        Assert.False(VatAuditReview.IsSource(null));
        // With these flags the Arabic name is returned, and status 0 has no name.
        Assert.Equal("رُوجع", VatAuditReview.StatusName(1, false, true));
        Assert.Equal("", VatAuditReview.StatusName(0, true, false));
    }
}

public class VatAuditWizardTests
{
    static VatReadiness Ready(decimal netVat)
    {
        var r = new VatReadiness { From = "2026-01-01", To = "2026-03-31" };
        r.Items.Add(new VatReadyItem { Code = "notacc", Severity = 1, Count = 2, Amount = 30m });
        r.Items.Add(new VatReadyItem { Code = "late", Severity = 2, Count = 1 });
        r.Items.Add(new VatReadyItem { Code = "entcls", Severity = 0 });
        // OutVat is set 100 above the net so that OutVat minus InVat equals NetVat.
        r.Totals.OutVat = netVat + 100m; r.Totals.InVat = 100m; r.Totals.NetVat = netVat;
        return r;
    }

    static WizState Act(VatReadiness r, WizSaved saved, string kind, string code = null, string reason = null, bool canApprove = false)
    {
        bool changed;
        // The changed flag is not checked by these tests.
        return VatAuditWizard.Apply(r, saved, new WizAction { Kind = kind, Code = code, Reason = reason, User = "sam", CanApprove = canApprove }, false, out changed);
    }

    [Fact]
    public void LoadGroupsItemsIntoStepsAndNextStopsAtErrors()
    {
        var saved = new WizSaved();
        var st = Act(Ready(500m), saved, "load");
        Assert.Equal(6, st.Steps.Count);
        // Loading yields six steps. The step holding the severity-1 item gets status 2, the one
        // with the severity-2 item gets 1, and the severity-0 item adds nothing.
        Assert.Equal(new[] { 2, 1, 0, 0, 0, 0 }, st.Steps.Select(s => s.Status));
        Assert.Equal("notacc", Assert.Single(st.Steps[0].Items).Code);
        Assert.True(st.Steps[1].Locked);
        // Moving on is refused with code 4 while the first step still has an error, and
        // saved.CurStep stays at 1.
        Assert.Equal(4, Act(Ready(500m), saved, "next").Code);
        Assert.Equal(1, saved.CurStep);
    }

    [Fact]
    public void AnErrorIsSkippedOnlyWithAReasonAndOpensAgainWhenItsFiguresChange()
    {
        var saved = new WizSaved();
        // A blank reason is refused with code 3, and nothing is saved.
        var refused = Act(Ready(500m), saved, "skip", "notacc", " ");
        Assert.Equal(3, refused.Code);
        Assert.Equal("Write the reason for skipping this item.", refused.Message);
        Assert.Empty(saved.Skips);

        // The item code is matched without regard to case. Once skipped, the error no longer
        // counts, so next advances to step 2.
        var st = Act(Ready(500m), saved, "skip", "NOTACC", "sent next month");
        Assert.Equal(0, st.Code);
        Assert.Equal(0, st.Steps[0].Errors);
        Assert.Equal(1, st.Steps[0].Skipped);
        Assert.Equal(2, Act(Ready(500m), saved, "next").CurStep);

        var moved = Ready(500m);
        // Changing the item's count from 2 to 3 marks the saved skip stale and counts the error
        // again.
        moved.Items[0].Count = 3;
        var again = Act(moved, saved, "load");
        Assert.True(again.Steps[0].Items[0].Skip.Stale);
        Assert.Equal(1, again.Steps[0].Errors);
    }

    [Fact]
    public void ApprovalNeedsTheRightAndShowsStaleWhenTheFiguresChange()
    {
        var saved = new WizSaved();
        Act(Ready(500m), saved, "skip", "notacc", "known");
        // Without the approve right, approval is refused with code 2 and nothing is stored.
        var refused = Act(Ready(500m), saved, "approve");
        Assert.Equal(2, refused.Code);
        Assert.Null(saved.Approved);

        var st = Act(Ready(500m), saved, "approve", reason: "filed", canApprove: true);
        Assert.True(st.Approved);
        Assert.Equal(500m, st.ApprovedNetVat);
        Assert.False(st.ApprovedStale);

        var later = Act(Ready(520m), saved, "load");
        Assert.True(later.ApprovedStale);
        // The stale reason gives the approved and the current net VAT, each with two decimals.
        Assert.Contains("Net VAT: 500.00 → 520.00", later.StaleWhy);
    }
}
