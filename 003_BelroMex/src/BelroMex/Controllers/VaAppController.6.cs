/*
 * Four POST actions load VAT-audit dashboards for a date range and each follows one path inside
 * Run, which receives the action name and the raw from/to values. VatAuditData.Range parses the
 * range, and a failure returns BadRange(ar) before any query runs. The blocking audit work and the
 * review annotation run together inside Task.Run. The displayed lists are then capped at MaxRows,
 * while the summary figures and reviewed counts are still computed from the full results. Each
 * action returns JSON with ok=true.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

using BelroMex.Data;
using Visual.Analytics.VatAudit;

namespace BelroMex.Controllers
{
    public partial class VaAppController : Controller
    {
        // ===== ④ تدقيق الأرقام — التحميل من قاعدة البيانات =====
        [HttpPost]
        public async Task<ActionResult> DashChks(string from, string to)
        {
            return await Run(nameof(DashChks), false, true, async (s, c, ar) =>
            {
                // Range produces both parsed bounds f and t, and every later call uses these
                // rather than the raw strings.
                if (!VatAuditData.Range(from,to,out var f,out var t)) return BadRange(ar);
                // The synchronous query and annotation run on a pool thread. After the await, only
                // the local result and Json are used.
                var r   = await Task.Run(()=>
                {
                    var res = VatAuditChecks.Run(c.Cs,f,t,c.Allowed);
                    // Review state is loaded once, and its "chk" and "icv" entries then annotate
                    // the check rows and the counter groups.
                    var rev = VatAuditReview.LoadAll(c.Cs);
                    VatAuditReview.Annotate(res.Rows, rev["chk"], ar);            // ④ عناوين عربية + حالة المراجعة لكل طريقة
                    VatAuditReview.Annotate(res.Counters, rev["icv"], ar);        // ④ نفس الشيء لأسطر عدّاد رقم الفاتورة الداخلي
                    return res;
                }).ConfigureAwait(false);
                // Each list gets its own flag, so truncation of either one shows up in the
                // combined capped value.
                bool capped=false, cntCapped=false;
                var rows = VatAuditReview.Cap(r.Rows, MaxRows, ref capped);    // يقلّ العرض فقط ولا يُمس العدّ
                var cnt  = VatAuditReview.Cap(r.Counters, MaxRows, ref cntCapped);
                // The groups, reviewed and reviewedIcv values are read from the uncapped lists, so
                // they stay correct when rows are cut. The names list holds kind names for indexes
                // 0 through 6.
                return Json(new { ok=true,
                    counts=r.Counts, vats=r.Vats, documents=r.Documents, standard=r.Standard, simplified=r.Simplified,   // الترويسة تحتسب الكل لا المعروض
                    maybeLate=r.MaybeLate, lateMaxDays=r.LateMaxDays, noIcv=r.NoIcv, otherMonth=r.OtherMonth,
                    rows, counters=cnt, groups=r.Counters.Count,
                    reviewed=r.Rows.Count(x=>!x.RvOpen), reviewedIcv=r.Counters.Count(g=>!g.RvOpen),
                    capped=capped|cntCapped,
                    names=Enumerable.Range(0,7).Select(i=>VatAuditChecks.KindName(i,ar)).ToList()
                });
            }, false, from, to);
        }

        // ===== إدخالات القيود — تعرّض أسباب الحساب للمراجع =====
        [HttpPost]
        public async Task<ActionResult> DashEntTx(string from, string to, int branch, int threshold, bool przSale, bool przBuy, bool? przEnt)
        {
            return await Run(nameof(DashEntTx), false, true, async (s, c, ar) =>
            {
                if (!VatAuditData.Range(from,to,out var f,out var tt)) return BadRange(ar);
                var r = await Task.Run(()=>
                {
                    // The sale, buy and entry flags are combined by Prz before the query. The
                    // threshold is passed through unchanged and comes back as r.Threshold.
                    var res = VatAuditBooks.EntryTax(c.Cs,f,tt,branch,threshold,ar,Prz(przSale,przBuy,przEnt));
                    // This Annotate overload takes the connection string and a section key, unlike
                    // DashChks, which passes review sets it loaded itself.
                    VatAuditReview.Annotate(c.Cs,"ent",res.Lines,ar);            // ④ عناوين عربية + حالة المراجعة لكل إدخال
                    return res;
                }).ConfigureAwait(false);
                bool capped=false, cap2=false;
                // Natural and other lines are capped separately and then concatenated with natural
                // lines first. With MaxRows at 500, 700 natural lines and 100 other lines give 500
                // + 100 = 600 lines, and capped is true.
                var nat = VatAuditReview.Cap(r.Lines.Where(l=>l.Natural),MaxRows,ref capped);
                var oth = VatAuditReview.Cap(r.Lines.Where(l=>!l.Natural),MaxRows,ref cap2);
                // Accounts are also limited to MaxRows, so an overflow there sets capped too. The
                // reviewed count covers only natural lines.
                return Json(new { ok=true,
                    sum=new { Threshold=r.Threshold,
                        BelowThreshold=r.BelowThreshold, BelowLines=r.BelowLines, PeriodLines=r.PeriodLines, PeriodTaxedLines=r.PeriodTaxedLines,
                        MissingLines=r.MissingLines, MissingEntries=r.MissingEntries, MissingAmount=r.MissingAmount, MissingVat=r.MissingVat,
                        OppLines=r.OppLines, OppAmount=r.OppAmount, NoAccountTax=r.NoAccountTax,
                        Accounts=r.Accounts.Count },
                    accounts=r.Accounts.Take(MaxRows).ToList(),
                    lines=nat.Concat(oth).ToList(),
                    reviewed=r.Lines.Count(l=>l.Natural&&!l.RvOpen),
                    capped=capped|cap2||r.Accounts.Count>MaxRows,
                    checks=VatSelfChecks.Entries(r,ar)
                });
            }, false, from, to);
        }

        // ===== ⑨ البنود والمنتجات — التحميل من قاعدة البيانات =====
        [HttpPost]
        public async Task<ActionResult> DashItm(string from, string to, int branch, bool przSale, bool przBuy, bool? przEnt)
        {
            return await Run(nameof(DashItm), false, true, async (s, c, ar) =>
            {
                if (!VatAuditData.Range(from,to,out var f,out var t)) return BadRange(ar);
                var r = await Task.Run(()=>
                {
                    var res = VatAuditBooks.ItemTax(c.Cs,f,t,branch,ar,Prz(przSale,przBuy,przEnt));
                    VatAuditReview.Annotate(c.Cs,"itm",res.Invoices,ar);       // ④ عناوين عربية + حالة المراجعة لكل بند
                    return res;
                }).ConfigureAwait(false);
                bool capped=false;
                // Only invoices are capped this way; items are cut with Take, and capped is also
                // set when r.Items exceeds MaxRows.
                var inv = VatAuditReview.Cap(r.Invoices,MaxRows,ref capped);
                // ItemsMoved counts items with at least one sale or buy line, while Items counts
                // all of them.
                return Json(new { ok=true,
                    sum=new { Invoices=r.Invoices.Count,
                        Lines=r.Lines,
                        SaleAmount=r.SaleAmount, SaleVat=r.SaleVat,
                        BuyAmount=r.BuyAmount, BuyVat=r.BuyVat,
                        ItemsNoSaleCard=r.ItemsNoSaleCard, ItemsNoBuyCard=r.ItemsNoBuyCard,
                        ItemsTotal=r.ItemsTotal, Items=r.Items.Count,
                        ItemsMoved=r.Items.Count(m=>m.SaleLines+m.BuyLines>0) },
                    invoices=inv, items=r.Items.Take(MaxRows).ToList(),
                    reviewed=r.Invoices.Count(i=>!i.RvOpen), capped=capped||r.Items.Count>MaxRows,
                    checks=VatSelfChecks.Items(r,ar)
                });
            }, false, from, to);
        }

        // ===== ⑧ تقرير المشتريات — التحميل من قاعدة البيانات =====
        [HttpPost]
        public async Task<ActionResult> DashBuyRep(string from, string to, int branch, bool przSale, bool przBuy, bool? przEnt)
        {
            return await Run(nameof(DashBuyRep), false, true, async (s, c, ar) =>
            {
                if (!VatAuditData.Range(from,to,out var f,out var t)) return BadRange(ar);
                var res = await Task.Run(()=>
                {
                    var a = VatAuditBuys.Run(c.Cs,f,t,branch,ar,Prz(przSale,przBuy,przEnt));
                    VatAuditReview.Annotate(c.Cs,"buy",a.Rows,ar);      // ④ عناوين عربية + حالة المراجعة لكل بند مشتريات
                    // The self-checks here need the connection string, range and branch. They are
                    // built inside the background task and returned alongside the result in one
                    // anonymous object.
                    return new { r=a, checks=VatSelfChecks.Buys(c.Cs,a,f,t,branch,ar) };
                }).ConfigureAwait(false);
                var r = res.r;
                bool capped=false;
                var rows = VatAuditReview.Cap(r.Rows,MaxRows,ref capped);
                // Unlike the other actions, this one reports only the rows flag for capped. The
                // names list holds purchase kind names for indexes 0 through 4.
                return Json(new { ok=true,
                    counts=r.Counts, vats=r.Vats, invoices=r.Invoices, withVat=r.WithVat, returns=r.Returns,
                    inputVat=r.InputVat, trnOk=r.TrnOk, foreign=r.Foreign, foreignVat=r.ForeignVat,
                    suppliers=r.Suppliers, noBookNo=r.NoBookNo, noCardTrn=r.NoCardTrn,
                    rows, reviewed=r.Rows.Count(x=>!x.RvOpen), capped,
                    names=Enumerable.Range(0,5).Select(i=>VatAuditBuys.KindName(i,ar)).ToList(),
                    checks=res.checks
                });
            }, false, from, to);
        }
    }
}
