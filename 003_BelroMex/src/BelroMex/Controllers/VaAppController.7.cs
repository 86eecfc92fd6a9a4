/*
 * Handles three admin and audit actions of the VAT audit controller, each answering with a JSON
 * object that carries an ok flag and an Arabic or English message picked by ar. Database and file
 * work runs inside Task.Run with ConfigureAwait(false), and each reply is built from its results.
 * The header fix splits the selected ids and applies them. The snapshot compare resolves the
 * target books, compares, annotates and self-checks, then caps the rows. The upload reads the
 * sheets, stores the case, reloads it and detects a sheet preview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Visual.Analytics.VatAudit;
using BelroMex.Data;
using static BelroMex.Data.VatAuditData;

namespace BelroMex.Controllers
{
    /// <summary>
    /// VAT Audit — reconcile a ZATCA report against the books and show what differs.
    /// </summary>
    public partial class VaAppController : Controller
    {
        /// <summary>Applies the header fix to the selected invoices (admin only).</summary>
        async Task<ActionResult> FixHeadersCoreAsync(string iids, VaAppSession s, VatAuditData.Ctx c, bool ar)
        {
            // The admin check comes before the ids are parsed, so a non-admin is refused even when
            // nothing is selected.
            if (!s.IsAdmin)
                return Json(new { ok = false, message = ar ? "الإصلاح للمدير." : "Fixing is for an admin." });
            var ids = SplitIds(iids);
            // An empty list from SplitIds returns before any database work.
            if (ids.Count == 0)
                return Json(new { ok = false, message = ar ? "لم تحدد فواتير." : "No invoices selected." });
            // errors is whatever ApplyHeaders hands back through out, so the reply may carry a
            // null errors field.
            List<string> errors = null;
            // The blocking fix runs off the request thread, and done is the int that ApplyHeaders
            // returns, passed on unchanged.
            int done = await Task.Run(() => VatAuditFix.ApplyHeaders(c.Cs, ids, c.Allowed, s.UserName ?? "", PreVia, out errors)).ConfigureAwait(false);
            return Json(new { ok = true, done, errors });
        }

        /// <summary>Compares one stored snapshot with the current books, with its self-checks.</summary>
        async Task<ActionResult> CompareSnapCoreAsync(string year, int id, VaAppSession s, VatAuditData.Ctx c, bool ar)
        {
            var tg = await TargetAsync(s, c, year, ar).ConfigureAwait(false);
            // A failure to resolve the target ends the request with its message.
            if (tg.Error != null)
                return Json(new { ok = false, message = tg.Error });
            var r = await Task.Run(() =>
            {
                var x = VatAuditSnap.Compare(tg.Cs, id, ar);
                // A null result from Compare means the snapshot id is unknown, and the null passes
                // out of the lambda to be reported below.
                if (x == null) return null;
                // Annotation and self-checks run on the full row list before it is capped.
                VatAuditReview.Annotate(tg.Cs, "snp", x.Rows, ar);
                return new { x, checks = VatAuditSnap.SelfChecks(tg.Cs, new[] { x }, ar) };
            }).ConfigureAwait(false);
            if (r == null)
                return Json(new { ok = false, message = ar ? "اللقطة غير موجودة. حدّث القائمة." : "The snapshot does not exist. Refresh the list." });
            var cmp = r.x;
            bool capped = false;
            // Cap trims the rows to MaxRows and sets capped. openDelta and reviewed below still
            // use all of cmp.Rows, so hidden rows count too: open deltas of 1.2345 and 2 give
            // 3.2345, which rounds to 3.23.
            var rows = VatAuditReview.Cap(cmp.Rows, MaxRows, ref capped);
            return Json(new
            {
                ok = true,
                source = SourceJson(tg),
                snap = cmp.Snap,
                counts = cmp.Counts,
                deltas = cmp.Deltas,
                nowDocs = cmp.NowDocs,
                nowOutNet = cmp.NowOutNet,
                nowOutVat = cmp.NowOutVat,
                nowInNet = cmp.NowInNet,
                nowInVat = cmp.NowInVat,
                nowNetVat = cmp.NowNetVat,
                delta = cmp.Delta,
                correctable = cmp.Correctable,
                openDelta = Math.Round(cmp.Rows.Where(x => x.RvOpen).Sum(x => x.Delta), 2, MidpointRounding.AwayFromZero),
                rows,
                reviewed = cmp.Rows.Count(x => !x.RvOpen),
                capped,
                checks = r.checks,
                limit = 5000m,
                names = Enumerable.Range(0, 4).Select(k => VatAuditSnap.KindName(k, ar)).ToList()
            });
        }

        /// <summary>Reads an uploaded ZATCA file, stores it as a case and returns the detected sheet preview.</summary>
        async Task<ActionResult> UploadCaseCoreAsync(byte[] data, string name, bool tooBig, VaAppSession s, VatAuditData.Ctx c, bool ar)
        {
            // The size flag is checked before the data, so an oversized upload gets the size
            // message.
            if (tooBig)
                return Json(new { ok = false, message = ar ? "الملف أكبر من 60 ميغابايت." : "The file is larger than 60 MB." });
            if (data == null || data.Length == 0)
                return Json(new { ok = false, message = ar ? "اختر ملف الهيئة أولاً." : "Choose the ZATCA file first." });
            List<VatSheetReader.Sheet> sheets;
            try
            {
                sheets = await Task.Run(() => VatSheetReader.Read(data, name)).ConfigureAwait(false);
            }
            catch (NotSupportedException)
            {
                // NotSupportedException gets its own message. Any other exception falls through as
                // null sheets to the emptiness check.
                return Json(new { ok = false, message = XlsMessage(ar) });
            }
            catch (Exception)
            {
                sheets = null;
            }
            // The file is also refused when it has sheets but every one of them has zero rows.
            if (sheets == null || sheets.Count == 0 || sheets.All(x => x.Rows.Count == 0))
                return Json(new { ok = false, message = ar ? "الملف فارغ أو غير مقروء. ارفع ملف الهيئة بصيغة xlsx أو CSV." : "The file is empty or unreadable. Upload the ZATCA file as xlsx or CSV." });
            bool existed = false;
            // existed is set by Add through out and is returned together with id as they come.
            int id = await Task.Run(() => VatAuditCases.Add(c.Cs, name, data, s.UserName ?? "", PreVia, out existed)).ConfigureAwait(false);
            // The stored case is read back after Add, and the ?. below tolerates a null result.
            var zc = await Task.Run(() => VatAuditCases.Get(c.Cs, id)).ConfigureAwait(false);
            var map = VatAuditCases.ParseMap(zc?.Map);
            // Detect is given the saved sheet name. The saved mapping replaces the detected one
            // only when the detected sheet matches that name.
            var preview = VatAuditRecon.Detect(sheets, map?.Sheet);
            if (map != null && map.Sheet == preview.Sheet)
                preview.Mapping = map;
            return Json(new { ok = true, id, existed, @case = zc, preview = PreviewJson(preview) });
        }
    }
}
