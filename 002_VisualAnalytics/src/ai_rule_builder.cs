/*
 * Data shapes for user-built rules: a field descriptor with internal value readers, a condition
 * and a rule spec mapped to JSON names, and a holder for a rule's test results. AiRuleSpec
 * round-trips through ToJson and FromJson; the other types hold values with a few small helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;

namespace Visual.Analytics
{
    // حقل يمكن استعماله في شروط قاعدة مبنية
    public sealed class AiRuleField
    {
        public string Key;
        public string Ar, En;
        public string DescAr, DescEn;
        public string Type;           // n رقم
        public bool   Profit;         // حقل ربحي
        /// <summary>
        /// Internal readers that turn a value into a number or text for this field; code outside
        /// the assembly cannot set them.
        /// </summary>
        internal Func<object, double> Num;
        internal Func<object, string> Txt;

        /// <summary>
        /// True only for Type "n"; any other string, including null, is not numeric.
        /// </summary>
        public bool   IsNum { get { return Type == "n"; } }
        /// <summary>
        /// Returns the Arabic name when ar is true, else the English one.
        /// </summary>
        public string Name(bool ar) { return ar ? Ar : En; }
    }

    // شرط في قاعدة مبنية
    public sealed class AiRuleCond
    {
        [JsonProperty("field")]  public string Field { get; set; }
        [JsonProperty("op")]     public string Op { get; set; }
        [JsonProperty("value")]  public double Value { get; set; }   // قيمة الثابت خلف ">=" وما شابهها
        [JsonProperty("field2")] public string Field2 { get; set; }  // للمقارنة بين حقلين
        [JsonProperty("factor")] public double Factor { get; set; }  // المضاعف خلف A >= f·B
        [JsonProperty("text")]   public string Text { get; set; }
    }

    // وصف قاعدة مبنية كما يُحفظ بصيغة JSON
    public sealed class AiRuleSpec
    {
        /// <summary>
        /// Defaults to true, so JSON without "ok" reads as understood.
        /// </summary>
        [JsonProperty("ok")]           public bool Ok { get; set; } = true;        // هل فهمها النظام
        [JsonProperty("reason")]       public string Reason { get; set; }         // سبب الرفض بلغة الطلب
        [JsonProperty("source")]       public string Source { get; set; }
        [JsonProperty("name_ar")]      public string NameAr { get; set; }
        [JsonProperty("name_en")]      public string NameEn { get; set; }
        [JsonProperty("desc_ar")]      public string DescAr { get; set; }
        [JsonProperty("desc_en")]      public string DescEn { get; set; }
        [JsonProperty("severity")]     public string Severity { get; set; }
        [JsonProperty("match")]        public string Match { get; set; }          // any أو all
        /// <summary>
        /// Starts as an empty list, so JSON that omits "conditions" leaves a list to iterate rather
        /// than null.
        /// </summary>
        [JsonProperty("conditions")]   public List<AiRuleCond> Conditions { get; set; } = new List<AiRuleCond>();
        [JsonProperty("impact_field")] public string ImpactField { get; set; }
        [JsonProperty("impact_name_ar")] public string ImpactAr { get; set; }
        [JsonProperty("impact_name_en")] public string ImpactEn { get; set; }
        [JsonProperty("min_impact")]   public double MinImpact { get; set; }

        /// <summary>
        /// Writes single-line JSON under the JsonProperty names.
        /// </summary>
        public string ToJson() { return JsonConvert.SerializeObject(this, Formatting.None); }
        public static AiRuleSpec FromJson(string json)
        {
            // Blank text and malformed JSON both give null, so callers must check for null instead
            // of catching.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JsonConvert.DeserializeObject<AiRuleSpec>(json); }
            catch (JsonException) { return null; }
        }
    }

    public class AiRuleTest
    {
        public bool    Ok { get; set; }
        public string  Error { get; set; }
        public string  From { get; set; }
        public string  To { get; set; }
        public int     Rows { get; set; }
        public int     Count { get; set; }
        public double  Impact { get; set; }
        public long    Millis { get; set; }
        /// <summary>
        /// Both lists start empty, so a result can be filled or sent without null checks.
        /// </summary>
        public List<string>       Rule   { get; set; } = new List<string>();
        public List<AiSkFinding>  Sample { get; set; } = new List<AiSkFinding>();
    }
}
