/*
 * Unit tests for the assistant's request building, message validation, reply parsing, tool-call
 * loop and cost. They also cover the skill helpers (median, defined keys, limit suggestion,
 * account-tree study) and the business summary's early refusals. No network or database is used:
 * the send function is a lambda returning canned JSON, and the summary test passes a connection
 * string that is never reached.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Visual.Analytics;
using Xunit;

public class AiAskTests
{
    /// <summary>
    /// A one-message conversation with a single user turn, the smallest list ValidateMessages
    /// accepts.
    /// </summary>
    static JArray User(string text) { return new JArray { new JObject { ["role"] = "user", ["content"] = text } }; }

    [Fact]
    public void BuildRequestGivesToolsToAskAndHelpAndASchemaToTheDraft()
    {
        // Only the stock permission is granted, so stock tools appear and customer tools are
        // withheld.
        var perms = new AiAskPerms { Stock = true };
        var ask = AiAsk.BuildRequest("ask", null, false, perms, User("q"), false);
        Assert.Equal(AiAsk.DefaultModel, (string)ask["model"]);
        Assert.Equal("auto", (string)ask["tool_choice"]["type"]);
        var names = ask["tools"].Select(t => (string)t["name"]).ToList();
        Assert.Contains("stock_items", names);
        Assert.DoesNotContain("customer_list", names);
        // The final argument set to true switches tool choice to "none" while the tools are still
        // listed.
        Assert.Equal("none", (string)AiAsk.BuildRequest("ask", null, false, perms, User("q"), true)["tool_choice"]["type"]);
        Assert.NotNull(AiAsk.BuildRequest("help", null, false, perms, User("q"), false)["tools"]);

        // A draft gets a JSON schema and no tools. The unknown effort "huge" falls back to
        // "medium", the given token limit of 900 is kept, and no fallbacks are set.
        var draft = AiAsk.BuildRequest("draft", new AiCallSettings { Model = "claude-haiku-5-5", MaxTokens = 900, Effort = "huge" }, false, perms, User("q"), false);
        Assert.Null(draft["tools"]);
        Assert.Equal("json_schema", (string)draft["output_config"]["format"]["type"]);
        Assert.Equal("medium", (string)draft["output_config"]["effort"]);
        Assert.Equal(900, (int)draft["max_tokens"]);
        Assert.Null(draft["fallbacks"]);
    }

    [Fact]
    public void ValidateMessagesChecksRolesTheLastTurnAndTheLength()
    {
        // A single user message is valid and gives null rather than an error text.
        Assert.Null(AiAsk.ValidateMessages(User("q"), "ask"));
        var two = new JArray { new JObject { ["role"] = "user", ["content"] = "a" }, new JObject { ["role"] = "user", ["content"] = "b" } };
        Assert.Equal("roles must alternate", AiAsk.ValidateMessages(two, "ask"));
        two[1]["role"] = "assistant";
        Assert.Equal("last message must be the user's", AiAsk.ValidateMessages(two, "ask"));
        // 61 messages that alternate and end with the user's still fail, only on their count.
        var many = new JArray(Enumerable.Range(0, 61).Select(i => new JObject { ["role"] = i % 2 == 0 ? "user" : "assistant", ["content"] = "x" }));
        Assert.Equal("too many messages", AiAsk.ValidateMessages(many, "ask"));
    }

    [Fact]
    public void ReplyReadsTextToolCallsUsageAndErrors()
    {
        // The two text blocks are joined in order into "Hi there", and the four usage fields map
        // to In, Out, CacheRead and CacheWrite.
        var text = AiReply.From(JObject.Parse("{\"model\":\"m1\",\"stop_reason\":\"end_turn\",\"content\":[{\"type\":\"text\",\"text\":\"Hi \"},{\"type\":\"text\",\"text\":\"there\"}],"
            + "\"usage\":{\"input_tokens\":10,\"output_tokens\":3,\"cache_read_input_tokens\":7,\"cache_creation_input_tokens\":2}}"));
        Assert.Null(text.Error);
        Assert.Equal("Hi there", text.Text);
        Assert.Equal(new[] { 10, 3, 7, 2 }, new[] { text.In, text.Out, text.CacheRead, text.CacheWrite });
        Assert.Empty(text.ToolUses);

        var tool = AiReply.From(JObject.Parse("{\"stop_reason\":\"tool_use\",\"content\":[{\"type\":\"tool_use\",\"id\":\"t1\",\"name\":\"report_overview\",\"input\":{}}]}"));
        Assert.Equal("report_overview", (string)Assert.Single(tool.ToolUses)["name"]);
        // A reply made only of a tool call has empty text, not null.
        Assert.Equal("", tool.Text);

        // An error reply surfaces the error's message as Error.
        Assert.Equal("Overloaded", AiReply.From(JObject.Parse("{\"type\":\"error\",\"error\":{\"type\":\"overloaded_error\",\"message\":\"Overloaded\"}}")).Error);
    }

    [Fact]
    public async Task RunAnswersAToolCallFromTheContextThenGivesTheFinalAnswer()
    {
        // The context's report returns a total of 4, which the tool result must carry as
        // totals.findings.
        var ctx = new AiAskContext { From = "2026-01-01", To = "2026-01-31", ReportAsync = () => Task.FromResult(new AiSkResult { From = "2026-01-01", To = "2026-01-31", Total = 4, Message = "four" }) };
        int calls = 0;
        // The first call asks for report_overview. The second checks that the last message's first
        // block answers tool id t1 with the report, then gives the final text.
        Func<JArray, bool, Task<JObject>> send = (msgs, final) =>
        {
            calls++;
            if (calls == 1) return Task.FromResult(JObject.Parse("{\"stop_reason\":\"tool_use\",\"usage\":{\"input_tokens\":5,\"output_tokens\":1},\"content\":[{\"type\":\"tool_use\",\"id\":\"t1\",\"name\":\"report_overview\",\"input\":{}}]}"));
            var result = (JObject)msgs.Last["content"][0];
            Assert.Equal("t1", (string)result["tool_use_id"]);
            Assert.Equal(4, (int)JObject.Parse((string)result["content"])["totals"]["findings"]);
            return Task.FromResult(JObject.Parse("{\"stop_reason\":\"end_turn\",\"usage\":{\"input_tokens\":6,\"output_tokens\":2},\"content\":[{\"type\":\"text\",\"text\":\"Four findings.\"}]}"));
        };
        var msgsIn = User("How many findings?");
        var res = await AiAsk.RunAsync(ctx, msgsIn, send, null, 4);
        Assert.True(res.Ok, res.Error);
        Assert.Equal("Four findings.", res.Answer);
        Assert.Equal(2, res.Steps);
        // In adds up the input tokens of both calls, 5 + 6 = 11.
        Assert.Equal(11, res.In);
        // RunAsync appends to the list it is given: the user turn, the tool call, the tool result
        // and the final answer make four messages.
        Assert.Equal(4, msgsIn.Count);

        var failed = await AiAsk.RunAsync(ctx, User("q"), (m, f) => Task.FromResult(JObject.Parse("{\"type\":\"error\",\"error\":{\"message\":\"Bad key\"}}")), null, 4);
        Assert.False(failed.Ok);
        Assert.Equal("Bad key", failed.Error);
        // An API error fails the run and sets Reset.
        Assert.True(failed.Reset);
    }

    [Fact]
    public void CostIsPerMillionTokensAtTheModelsPrices()
    {
        // The default model prices 10,000 input and 2,000 output tokens at 0.08 dollars.
        Assert.Equal(0.08, AiAsk.CostUsd(AiAsk.DefaultModel, 10000, 2000, 0, 0), 10);
        // 1,000 cache-read tokens cost 0.0001 dollars, that is 0.10 per million.
        Assert.Equal(0.0001, AiAsk.CostUsd("claude-sonnet-5-5", 0, 0, 1000, 0), 10);
    }
}

public class AiSkillRulesTests
{
    [Fact]
    public void MedianOfOddEvenAndEmptyLists()
    {
        // Odd count: the sorted list is 10, 30, 40, so the middle value 30. Even count: the mean
        // of 20 and 30, 25. An empty list gives 0.
        Assert.Equal(30, AiSkillBase.Median(new System.Collections.Generic.List<double> { 40, 10, 30 }));
        Assert.Equal(25, AiSkillBase.Median(new System.Collections.Generic.List<double> { 40, 10, 30, 20 }));
        Assert.Equal(0, AiSkillBase.Median(new System.Collections.Generic.List<double>()));
    }

    [Fact]
    public void DefinedSkillKeysCarryTheirPrefix()
    {
        // Only keys starting "DEF." count as defined; null is refused without throwing.
        Assert.True(AiSkillStore.IsDefinedKey("DEF.margin"));
        Assert.False(AiSkillStore.IsDefinedKey("stk.dead"));
        Assert.False(AiSkillStore.IsDefinedKey(null));
    }

    [Fact]
    public void SuggestionRaisesTheLimitFromTheImpactsOfRatedItems()
    {
        var rated = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, AiSkillStore.Verdict>>();
        // Four items rated 2 with impacts 20, 30, 40 and 50, and one rated 1 with impact 80.
        foreach (var x in new[] { Tuple.Create("A123", 2, 20.0), Tuple.Create("A124", 2, 30.0), Tuple.Create("M45", 2, 40.0), Tuple.Create("M46", 2, 50.0), Tuple.Create("A9", 1, 80.0) })
            rated.Add(new System.Collections.Generic.KeyValuePair<string, AiSkillStore.Verdict>(x.Item1, new AiSkillStore.Verdict { V = x.Item2, Impact = x.Item3 }));
        var run = new AiSkRun();
        run.Params.Add(new AiSkParam { Key = "min", Name = "Minimum", Value = 10, Max = 1000 });
        var s = AiSkillData.SuggestFor(new AiSkillData.Ctx(), new AiSkillData.SkillDef { Key = "stk.dead" }, run, rated, new System.Collections.Generic.List<AiSkFinding>());
        // The ceiling is 1.25 times the largest "not important" impact, 62.5, below the useful 80.
        Assert.Equal("raise", s.Kind);
        // 60 lies under the 62.5 ceiling and over every impact rated 2, so all four are covered.
        Assert.Equal(60, s.Value);
        Assert.Equal(4, s.CoversNotImportant);
    }

    [Fact]
    public void TreeStudyFindsDuplicateLeafAccountsAndEmptyMainAccountsOnly()
    {
        // Each node's number is "11" followed by its id, so account 1 is "111" and account 5 is
        // "115". Balances are ten times the movements.
        Func<int, int, string, int, AiSkillData.TNode> node = (aid, atype, name, mov) => new AiSkillData.TNode
            { Aid = aid, Atype = atype, No = "11" + aid, En = name, Name = name, Visited = true, Mov = mov, SMov = mov, Bal = 10 * mov, SBal = 10 * mov };
        var top = node(1, 2, "Customers", 0);
        // Type 2 accounts are main accounts and type 1 leaves. Two leaves share the name "Ali"
        // with movements 3 and 1, "Idle" has none, and "Empty" is a main account with no children.
        var live = new System.Collections.Generic.List<AiSkillData.TNode> { top, node(2, 1, "Ali", 3), node(3, 1, "Ali", 1), node(4, 1, "Idle", 0), node(5, 2, "Empty", 0) };
        // Only the three leaves hang under the top account; "Empty" stays without children.
        foreach (var leaf in live.Skip(1).Take(3)) { leaf.Parent = top; leaf.Paid = 1; top.Kids.Add(leaf); }
        var o = new AiSkillData.TreeOut();
        // With a minimum of 0, the two "Ali" leaves are reported as duplicates and "Empty" as an
        // empty main account. "Idle" appears in neither group.
        AiSkillData.TreeLinks(new AiSkillData.Ctx(), o, new AiSkillData.TreeSrc(), live, 0, false, true, "2026-03-31", k => null, "", "");
        var dup = Assert.Single(o.Raws, r => r.Group == "K:dup");
        Assert.StartsWith("2 accounts with the same name under «111 Customers», each with movements", dup.Text);
        var empty = Assert.Single(o.Raws, r => r.Group == "K:emptymain");
        Assert.Equal(1, o.Units[empty.Key]);
        Assert.Equal("115 Empty", Assert.Single(empty.Facts).L);
        // A card alone on its account shares it with nobody, and duplicates in credit pass a minimum.
        foreach (var t in live) { t.Bal = -t.Bal; t.SBal = -t.SBal; }
        var src = new AiSkillData.TreeSrc();
        src.Nodes[2] = live[1];
        src.Cards.Add(new AiSkillData.TCard { Mid = 7, Type = 1, Aid = 2, Name = "Ali" });
        o = new AiSkillData.TreeOut();
        // The balances are now negative, in credit, and the minimum is 5.
        AiSkillData.TreeLinks(new AiSkillData.Ctx(), o, src, live, 5, false, true, "2026-03-31", k => null, "", "");
        // The impact 40 is the two duplicates' balances in absolute value, 30 + 10.
        Assert.Equal(40, Assert.Single(o.Raws, r => r.Group == "K:dup").Impact);
        // The only card sits alone on account 2, so no shared-card finding is raised.
        Assert.DoesNotContain(o.Raws, r => r.Group == "K:cardshare");
    }
}

public class BusinessSummaryTests
{
    [Fact]
    public async Task ASummaryWithoutAnyPermissionOrWithReversedDatesIsRefusedBeforeTheDatabase()
    {
        // No Allow flag is set, so the request is refused before the placeholder connection string
        // is used.
        var none = await BusinessSummaryData.AnalyseAsync(new BizSumRequest { From = "2026-01-01", To = "2026-03-31" }, false, "Server=unused");
        Assert.False(none.Ok);
        Assert.Equal("You have no permission for any of the summary's analyses.", none.Message);
        // The period counts both ends: 31 + 28 + 31 = 90 days.
        Assert.Equal(90, none.Days);
        // The previous period has the same 90 days and ends the day before From.
        Assert.Equal("2025-10-03", none.PrevFrom);
        // A start after the end throws AiDateException even with a permission granted.
        await Assert.ThrowsAsync<AiDateException>(() => BusinessSummaryData.AnalyseAsync(new BizSumRequest { From = "2026-02-01", To = "2026-01-01", AllowSales = true }, false, "Server=unused"));
    }
}
