using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Visual.Analytics
{
    /// <summary>What the asking user may see: finance, customers, stock, and profit figures.</summary>
    public sealed class AiAskPerms
    {
        public bool Fin { get; set; }
        public bool Cust { get; set; }
        public bool Stock { get; set; }
        public bool Profit { get; set; }
    }

    /// <summary>The model call's settings: model, token limit and effort (one of AiAsk.Efforts).</summary>
    public sealed class AiCallSettings
    {
        public string Model { get; set; }
        public int MaxTokens { get; set; }
        public string Effort { get; set; }
    }

    /// <summary>
    /// One conversation's context: the period, branch, user and permissions, and the data its
    /// tools read. The report and the portfolios are computed once per context, the first time a
    /// tool asks for them; a caller may hand in its own loaders instead.
    /// </summary>
    public sealed class AiAskContext
    {
        public string ConnStr { get; set; }
        public bool Ar { get; set; }
        public bool Help { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public int Branch { get; set; }
        public string BranchName { get; set; }
        public string UserName { get; set; }
        public AiAskPerms Perms { get; set; } = new AiAskPerms();
        /// <summary>A caller's own tools: (name, input) → (result, is error), or null to fall through to the built-in ones.</summary>
        public Func<string, JObject, Task<Tuple<string, bool>>> ExtraTool { get; set; }
        public Func<Task<AiSkResult>> ReportAsync { get; set; }
        public Func<Task<StkAnaPortfolio>> StockAsync { get; set; }
        public Func<Task<CustAnaPortfolio>> CustAsync { get; set; }

        public AiAskContext()
        {
            Task<AiSkResult> report = null;
            Task<StkAnaPortfolio> stock = null;
            Task<CustAnaPortfolio> cust = null;
            ReportAsync = () => report ?? (report = AiSkillData.AnalyseAsync(new AiSkRequest
            {
                From = From, To = To, Branch = Branch,
                AllowFinance = Perms.Fin, AllowCustomers = Perms.Cust, AllowStock = Perms.Stock, AllowProfit = Perms.Profit,
                // The assistant's tools only read: no run is tracked.
                NoTrack = true
            }, Ar, ConnStr));
            StockAsync = () => stock ?? (stock = StockAnalysisData.PortfolioAsync(new StkAnaRequest { From = From, To = To, Branch = Branch }, Ar, Perms.Profit, ConnStr));
            CustAsync = () => cust ?? (cust = CustomerAnalysisData.PortfolioAsync(new CustAnaRequest { From = From, To = To, Branch = Branch }, Ar, Perms.Profit, ConnStr));
        }

        public string L(string ar, string en) { return Ar ? ar : en; }
    }

    /// <summary>A messages-API reply, read: its text, tool calls, stop reason, usage, or its error.</summary>
    public sealed class AiReply
    {
        public string Error { get; set; }
        public string StopReason { get; set; }
        public string Model { get; set; }
        public string Text { get; set; }
        public JArray Content { get; set; }
        public List<JObject> ToolUses { get; set; }
        public int In { get; set; }
        public int Out { get; set; }
        public int CacheRead { get; set; }
        public int CacheWrite { get; set; }

        public static AiReply From(JObject resp)
        {
            var r = new AiReply { Content = resp?["content"] as JArray ?? new JArray(), ToolUses = new List<JObject>() };
            if (resp == null) { r.Error = "No reply."; return r; }
            var usage = resp["usage"] as JObject;
            if (usage != null)
            {
                r.In = (int?)usage["input_tokens"] ?? 0;
                r.Out = (int?)usage["output_tokens"] ?? 0;
                r.CacheRead = (int?)usage["cache_read_input_tokens"] ?? 0;
                r.CacheWrite = (int?)usage["cache_creation_input_tokens"] ?? 0;
            }
            var err = resp["error"];
            if ((string)resp["type"] == "error" || (err != null && err.Type != JTokenType.Null))
            {
                r.Error = (err is JObject ? (string)err["message"] : (string)err) ?? "The model service answered with an error.";
                return r;
            }
            r.Model = (string)resp["model"];
            r.StopReason = (string)resp["stop_reason"];
            var blocks = r.Content.OfType<JObject>().ToList();
            r.Text = string.Concat(blocks.Where(b => (string)b["type"] == "text").Select(b => (string)b["text"]));
            r.ToolUses = blocks.Where(b => (string)b["type"] == "tool_use").ToList();
            return r;
        }
    }

    public sealed class AiAskResult
    {
        public bool Ok { get; set; }
        public string Answer { get; set; }
        public string Error { get; set; }
        public string Note { get; set; }
        public bool Reset { get; set; }
        public int Steps { get; set; }
        public List<string> Tools { get; set; } = new List<string>();
        public string Model { get; set; }
        public int In { get; set; }
        public int Out { get; set; }
        public int CacheRead { get; set; }
        public int CacheWrite { get; set; }
    }

    public sealed class AiDraftResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public bool Declined { get; set; }
        public string Reason { get; set; }
        public AiRuleSpec Spec { get; set; }
        public string SpecJson { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public List<string> Rule { get; set; }
        public AiRuleTest Test { get; set; }
    }
}
