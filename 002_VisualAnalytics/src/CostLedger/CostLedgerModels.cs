using System;
using System.Collections.Generic;

namespace Visual.Analytics.CostLedger
{
    public enum CostLedgerMode { Detailed = 1, Summary = 2 }

    public sealed class CostLedgerRequest
    {
        /// <summary>
        /// With these defaults Costs is empty, so ReadAsync returns no rows until centres are
        /// given.
        /// </summary>
        public CostLedgerMode Mode = CostLedgerMode.Detailed;
        public List<int> Costs = new List<int>();
        public List<int> Aids = new List<int>();
        public string FromDate = "", ToDate = "";
        public int Branch;
        /// <summary>توسيع فلتر الفرع ليشمل الحسابات المشتركة بين الفروع.</summary>
        public bool WidenShared;
        /// <summary>عملة القيد: -2 رئيسية، -1 أو صفر محلية، موجب عملة محددة.</summary>
        public int Cid = -1;
        internal const int CurLocalValue = -1;
        public bool WithDiscount, MonthlyTotals, Budget;
        /// <summary>حساب الخصم المستبعد من الكشف؛ صفر يُحدَّد تلقائيًا.</summary>
        public int DiscountAid;
        public bool GroupAccounts;
        /// <summary>
        /// Rows whose Lic is below this are flagged Masked; 0 disables it.
        /// </summary>
        public int Lic;
        /// <summary>معامل يُضرب فيه كل مبلغ.</summary>
        public double Factor = 1;
        public string NoteWith = "", NoteWithout = "";
        /// <summary>
        /// Zero or less disables the amount filter regardless of ValueOp.
        /// </summary>
        public double Value;
        public string ValueOp = "";
        public bool Arabic = true;
        /// <summary>
        /// ReadAsync overwrites this on every call.
        /// </summary>
        internal string SharedOr = "";
        public Func<int, string> MonthName;
        /// <summary>
        /// When set, this replaces the Arabic flag for every label built through T.
        /// </summary>
        public Func<string, string, string> Text;
        internal string T(string ar, string en) { return Text != null ? Text(ar, en) : (Arabic ? ar : en); }
    }

    /// <summary>صف من كشف حساب مركز الكلفة.</summary>
    public sealed class CostLedgerRow
    {
        /// <summary>نوع الصف: رقم الحساب عند بند، والسالب ثابت تجميع.</summary>
        public int Kind;
        public int Aid, Iid, Tp, PropId, BranchId;
        public int CostId;
        public DateTime? Date;
        /// <summary>
        /// Entry rows fill only one of Debit or Credit; ungrouped summary rows have no Balance.
        /// </summary>
        public double? Debit, Credit, Balance;
        public bool Masked;
        public string Note = "", Number = "", Statement = "", MyNum = "";
        public string Account = "", CostCenter = "";
    }

    public sealed class CostLedgerResult
    {
        public List<CostLedgerRow> Rows = new List<CostLedgerRow>();
        public double Debits, Credits;
        public int Count;
    }
}
