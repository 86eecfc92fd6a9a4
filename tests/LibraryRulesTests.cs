/*
 * Tests the library's pure rule helpers with no database: reading request dates and checking their
 * order, validating and evaluating alert rule specs, month-lock keys and their SQL filter, and VAT
 * number and inclusive-flag handling. Each test builds its inputs in memory and checks return
 * values, or the fields a call repairs in place.
 */
using System;
using System.Collections.Generic;
using Visual.Analytics;
using Visual.Analytics.VatAudit;
using Xunit;

public class AiDateTests
{
    [Fact]
    public void ReqDateReadsIsoTakesBlankAsNoneAndRefusesOtherText()
    {
        // Surrounding spaces are trimmed before the ISO date is read; blank text returns false
        // instead of throwing.
        Assert.True(AiDate.ReqDate(" 2026-03-31 ", false, true, out var d));
        Assert.Equal(new DateTime(2026, 3, 31), d);
        Assert.False(AiDate.ReqDate("  ", false, true, out _));
        // Non-ISO text throws. With the third argument false, the message names the "To" field.
        var ex = Assert.Throws<AiDateException>(() => AiDate.ReqDate("31/03/2026", false, false, out _));
        Assert.Contains("\"To\"", ex.Message);
        // A well-formed date is still refused when it is this early.
        Assert.Throws<AiDateException>(() => AiDate.ReqDate("1899-12-31", false, true, out _));
    }

    [Fact]
    public void CheckOrderAllowsTheSameDayAndRefusesFromAfterTo()
    {
        // From is later in the day than To but on the same date, so no exception is thrown: the
        // order check ignores the time of day.
        AiDate.CheckOrder(new DateTime(2026, 1, 5, 18, 0, 0), new DateTime(2026, 1, 5, 9, 0, 0), false);
        Assert.Throws<AiDateException>(() => AiDate.CheckOrder(new DateTime(2026, 1, 6), new DateTime(2026, 1, 5), true));
    }
}

public class AiRuleTests
{
    static AiRuleSpec Spec(params AiRuleCond[] conds)
    {
        // Source carries spaces and odd case on purpose, and NameAr is left unset, so Validate's
        // repairs can be seen.
        return new AiRuleSpec { Source = " Stock ", NameEn = "Low", Conditions = new List<AiRuleCond>(conds) };
    }

    [Fact]
    public void ValidateRepairsAGoodSpecInPlace()
    {
        var s = Spec(new AiRuleCond { Field = "balance", Op = " GT ", Value = 5, Text = "x" });
        // Null means the spec was accepted. Validate then rewrites the spec itself: source trimmed
        // and lowercased, NameAr copied from NameEn, field name put in canonical case, operator
        // lowercased, Text cleared on a numeric condition, and Severity and Match set to their
        // defaults.
        Assert.Null(AiRule.Validate(s, false));
        Assert.Equal("stock", s.Source);
        Assert.Equal("Low", s.NameAr);
        Assert.Equal("Balance", s.Conditions[0].Field);
        Assert.Equal("gt", s.Conditions[0].Op);
        Assert.Equal("", s.Conditions[0].Text);
        Assert.Equal("warn", s.Severity);
        Assert.Equal("all", s.Match);
    }

    [Fact]
    public void ValidateRefusesABrokenSpec()
    {
        Assert.Equal("Unknown field: Nope", AiRule.Validate(Spec(new AiRuleCond { Field = "Nope", Op = "gt" }), false));
        Assert.Equal("Invalid operator on a text field: gt", AiRule.Validate(Spec(new AiRuleCond { Field = "Name", Op = "gt" }), false));
        Assert.Equal("The rule has no conditions.", AiRule.Validate(Spec(), false));
        Assert.Equal("Unknown rule source.", AiRule.Validate(new AiRuleSpec { Source = "x", NameEn = "n" }, false));
        // A spec with Ok false is refused with its own reason trimmed, ahead of the source check.
        Assert.Equal("no", AiRule.Validate(new AiRuleSpec { Ok = false, Reason = " no " }, false));
    }

    [Fact]
    public void TestComparesANumberAgainstAnotherFieldAndTextWithoutCase()
    {
        var s = Spec();
        s.Source = "stock";
        var row = new StkAnaRow { Name = "Blue Pen", Balance = 30 };
        Assert.True(AiRule.Test(s, new AiRuleCond { Field = "Balance", Op = "gte", Value = 30 }, row));
        Assert.False(AiRule.Test(s, new AiRuleCond { Field = "Balance", Op = "lt", Value = 30 }, row));
        Assert.True(AiRule.Test(s, new AiRuleCond { Field = "Name", Op = "contains", Text = "PEN" }, row));
        // Empty text never matches, even though every string contains the empty string.
        Assert.False(AiRule.Test(s, new AiRuleCond { Field = "Name", Op = "contains", Text = "" }, row));
        // An unknown field makes the condition false rather than throwing.
        Assert.False(AiRule.Test(s, new AiRuleCond { Field = "Missing", Op = "eq" }, row));
    }
}

public class MonthLockTests
{
    [Fact]
    public void KeysLocksAndTheSqlFilterAgree()
    {
        // A key is year times 100 plus month, whether it is built from a year and month or from a
        // date.
        var locked = new HashSet<int> { MonthLock.Key(2026, 9), MonthLock.Key(new DateTime(2026, 1, 20)) };
        Assert.Contains(202601, locked);
        Assert.True(MonthLock.IsLocked(locked, new DateTime(2026, 9, 30)));
        Assert.False(MonthLock.IsLocked(locked, new DateTime(2026, 2, 1)));
        Assert.False(MonthLock.IsLocked(null, new DateTime(2026, 9, 1)));
        // The keys are listed in ascending order whatever order they were added in. ISNULL turns a
        // null date into 0, which is never a lock key, so rows without a date pass the filter.
        Assert.Equal(" AND ISNULL(YEAR(d) * 100 + MONTH(d), 0) NOT IN (202601,202609)", MonthLock.SqlNotLocked(locked, "d"));
        // An empty set gives an empty string, so the filter can be appended to a query
        // unconditionally.
        Assert.Equal("", MonthLock.SqlNotLocked(new HashSet<int>(), "d"));
    }
}

public class VatRulesTests
{
    [Fact]
    public void TrnNormalizesArabicDigitsAndChecksItsShape()
    {
        // Arabic-Indic digits become ASCII digits.
        Assert.Equal("301234567890003", VatTrn.Normalize("٣٠١٢٣٤٥٦٧٨٩٠٠٠٣"));
        // Dashes are ignored when checking validity.
        Assert.True(VatTrn.IsValid("3012-3456-7890-003"));
        // The same digits with a different last digit are refused.
        Assert.False(VatTrn.IsValid("301234567890004"));
        Assert.False(VatTrn.IsValid(null));
    }

    [Fact]
    public void InclusiveRuleRoundTripsThroughItsBits()
    {
        // FromBits and Bits round-trip: 13 sets Sale and Ent but not Buy, and 2 on its own sets
        // Ent.
        var saleAndEntry = VatIncl.FromBits(13);
        Assert.True(saleAndEntry.Sale);
        Assert.False(saleAndEntry.Buy);
        Assert.True(saleAndEntry.Ent);
        Assert.Equal(13, saleAndEntry.Bits);
        var buy = VatIncl.FromBits(2);
        Assert.True(buy.Ent);
        Assert.Equal(2, buy.Bits);
    }
}
