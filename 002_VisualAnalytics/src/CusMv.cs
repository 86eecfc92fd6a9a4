/*
 * Plain data holders for a customer movement statement. CusMvRequest carries the customer key, the
 * From/To bounds and the branch filter in. CusMvResult carries back the filter, header details,
 * sale, return, receipt and account totals, plus detail lists of CusMvInv, CusMvRcpt, CusMvItem
 * and CusMvMonth rows. CusMvLinesResult, with its CusMvLine rows, is a separate, smaller result
 * for the lines of one invoice. None of the types has behaviour: every member is a public
 * auto-property, so any filling, summing or validation happens in the code that populates them.
 */
using System;
using System.Collections.Generic;

namespace Visual.Analytics
{
    // ===== كشف حركة عميل : طلب + نتيجة + فواتير + حركات + ملخص شهري =====

    public sealed class CusMvRequest
    {
        public int Aid { get; set; }       // كود العميل (حقل AID)
        /// <summary>
        /// From and To are plain strings, so this type checks neither their format nor whether From
        /// comes before To.
        /// </summary>
        public string From { get; set; }
        public string To { get; set; }
        public int Branch { get; set; }    // 0 = كل الفروع ، وإلا فرع واحد
    }

    public sealed class CusMvResult
    {
        /// <summary>
        /// Ok and Message carry success or failure. Every other member keeps its default (zero,
        /// null, false or an empty list) unless the producer sets it, so Ok is the only marker of a
        /// filled result.
        /// </summary>
        public bool Ok { get; set; }
        public string Message { get; set; }

        public int Aid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }

        public string From { get; set; }
        public string To { get; set; }
        /// <summary>
        /// Branch is an int here but a string on each CusMvInv and CusMvRcpt row, so comparing a
        /// row with this filter value needs a conversion.
        /// </summary>
        public int Branch { get; set; }
        /// <summary>
        /// ShowProfit is only a flag: nothing in this type clears or hides the profit fields when
        /// it is false.
        /// </summary>
        public bool ShowProfit { get; set; }

        public string Phone { get; set; }
        public string Delegate { get; set; }
        public double CreditLimit { get; set; }
        public int CreditDays { get; set; }

        // فواتير مبيعات (داخل الفترة)
        public int SaleInv { get; set; }
        public int NoteInv { get; set; }
        public double NoteNet { get; set; }
        public double SaleGross { get; set; }
        public double SaleDis { get; set; }
        public double SaleNet { get; set; }
        public double SaleTax { get; set; }
        public double SaleTotal { get; set; }
        public double SaleProfit { get; set; }   // بعد الخصم

        // فواتير مرتجع
        public int RetInv { get; set; }
        public double RetGross { get; set; }   // (موجبة) قيم البضاعة المرتجعة
        public double RetDis { get; set; }
        public double RetNet { get; set; }
        public double RetTax { get; set; }
        public double RetTotal { get; set; }
        public double RetProfit { get; set; }
        /// <summary>
        /// RetPct, NetSales, NetTotal, Profit, Margin and AvgInvoice are stored values, not
        /// computed ones. Nothing here derives them from the sale and return totals, so they agree
        /// with those totals only if the producer sets them together.
        /// </summary>
        public double RetPct { get; set; }

        // صافي الحركة
        public double NetSales { get; set; }
        public double NetTotal { get; set; }
        public double Profit { get; set; }
        public double Margin { get; set; }
        public double AvgInvoice { get; set; }
        public int PurchaseDays { get; set; }
        public string FirstDate { get; set; }
        public string LastDate { get; set; }

        // المحصلات (سندات)
        public int RcptCount { get; set; }
        public int RcptLines { get; set; }
        public double RcptTotal { get; set; }
        public double RcptDis { get; set; }   // خصومات المحصلات
        /// <summary>
        /// RcptUnposted is a separate count. Nothing links it to the Posted flags of the Receipts
        /// rows or to RcptCount.
        /// </summary>
        public int RcptUnposted { get; set; }   // عدد غير المرحّل
        public string LastReceipt { get; set; }

        // حساب العميل (داخل الفترة)
        public double OpenBal { get; set; }
        public double PeriodDebit { get; set; }  // مفرد (له)
        public double PeriodCredit { get; set; }  // مفرد (عليه)
        public double CloseBal { get; set; }

        // أعلى الأصناف
        public int ItemsCount { get; set; }
        public bool InvCapped { get; set; }

        /// <summary>
        /// Each list property starts as a new empty list for every instance, so a fresh result can
        /// be appended to without a null check and shares no list with another result. A producer
        /// can still assign null.
        /// </summary>
        public List<CusMvInv> SaleInvoices { get; set; } = new List<CusMvInv>();
        public List<CusMvInv> RetInvoices { get; set; } = new List<CusMvInv>();
        public List<CusMvRcpt> Receipts { get; set; } = new List<CusMvRcpt>();
        public List<CusMvItem> Items { get; set; } = new List<CusMvItem>();
        public List<CusMvMonth> Months { get; set; } = new List<CusMvMonth>();
    }

    public sealed class CusMvInv
    {
        public int Iid { get; set; }
        public int Type { get; set; }   // 7 / 25
        public string No { get; set; }
        public string Date { get; set; }
        public string Branch { get; set; }
        public int PropId { get; set; }
        public int Lines { get; set; }
        /// <summary>
        /// Gross, Dis, Net, Tax, Total, Profit and Margin are independent fields. The row does not
        /// enforce any arithmetic between them.
        /// </summary>
        public double Gross { get; set; }
        public double Dis { get; set; }
        public double Net { get; set; }
        public double Tax { get; set; }
        public double Total { get; set; }
        public double Profit { get; set; }
        public double Margin { get; set; }
        public string RetOf { get; set; }   // فاتورة المرتجع: رقم فاتورة المبيعات المرجعية
    }

    public sealed class CusMvLinesResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Lines has no initializer, so it is null until assigned, unlike the list properties of
        /// CusMvResult.
        /// </summary>
        public List<CusMvLine> Lines { get; set; }
    }

    public sealed class CusMvLine
    {
        public int Mid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public double Qty { get; set; }
        public double Price { get; set; }
        public double Disc { get; set; }
        public double Net { get; set; }
        public double Cost { get; set; }
        public double Profit { get; set; }
        public double Margin { get; set; }
    }

    public sealed class CusMvRcpt
    {
        public int Pid { get; set; }
        public string No { get; set; }
        public string Date { get; set; }
        public string Branch { get; set; }
        public int PropId { get; set; }
        public string Box { get; set; }       // الصندوق/الحساب المعاكس
        public double Amount { get; set; }    // مفرد المدين
        public double Dis { get; set; }   // خصومات
        public string InvNo { get; set; }
        public string Cheque { get; set; }
        public string ChequeDate { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// Posted and Pending are independent booleans, and this type does not stop both from being
        /// true or both false.
        /// </summary>
        public bool Posted { get; set; }
        public bool Pending { get; set; }
    }

    public sealed class CusMvItem
    {
        public int Mid { get; set; }
        public string No { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public double SaleQty { get; set; }
        public double SaleNet { get; set; }
        public double SaleProfit { get; set; }
        public double RetQty { get; set; }
        public double RetNet { get; set; }
        public double RetProfit { get; set; }
        public double NetQty { get; set; }
        public double NetSales { get; set; }
        public double Profit { get; set; }
        public double Margin { get; set; }
        public double AvgPrice { get; set; }
        public int Invoices { get; set; }
        public string LastDate { get; set; }
        /// <summary>
        /// Share, SalesRank and ProfitRank are stored as given. Ranking and share calculation
        /// belong to whoever fills the rows.
        /// </summary>
        public double Share { get; set; }
        public int SalesRank { get; set; }
        public int ProfitRank { get; set; }
    }

    public sealed class CusMvMonth
    {
        /// <summary>
        /// Month is a free string key, so no month format or ordering is enforced by this type.
        /// </summary>
        public string Month { get; set; }
        public int Invoices { get; set; }
        public double Sales { get; set; }
        public double Returns { get; set; }
        public double Net { get; set; }
        public double Profit { get; set; }
        public double Receipts { get; set; }
    }
}
