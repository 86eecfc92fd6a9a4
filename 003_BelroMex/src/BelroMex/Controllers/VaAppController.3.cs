/*
 * Serves the POST actions behind a VAT audit page: fix tools, review marks, return periods, filed
 * snapshots, linked year databases and uploaded reconcile files. Each action passes its body to
 * Run with a name and flags; the body receives a session s, a context c and an Arabic flag ar, and
 * answers JSON with an ok flag and a message in the chosen language. The boolean after the body is
 * true for the actions that write and false for those that only read. Actions that take a year
 * first resolve TargetAsync and then work on its connection string rather than c.Cs. Reconcile
 * actions share a cache of parsed sheets per case, filled by CaseSheets and emptied by
 * ForgetSheets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using BelroMex.Data;

namespace BelroMex.Controllers
{
    public partial class VaAppController : Controller
    {
        /// <summary>
        /// Admin-only lookup of fix candidates in a date range, returning each list cut to MaxRows
        /// along with its full count, so the page can tell when rows were left out.
        /// </summary>
        [HttpPost]
        public Task<ActionResult> FixData(string from, string to)
        {
            return Run("FixData", false, true, async (s, c, ar) =>
            {
                if (!s.IsAdmin) return Json(new { ok = false, message = ar ? "أدوات الإصلاح للمدير." : "Fix tools are for an admin." });
                DateTime f, t;
                // Both bounds must parse through VatAuditData.Range before any query runs; a bad
                // range ends the request with BadRange.
                if (!VatAuditData.Range(from, to, out f, out t)) return BadRange(ar);

                // The search is synchronous, so it runs on the thread pool, limited to what
                // c.Allowed permits.
                var fx = await Task.Run(() => Visual.Analytics.VatAudit.VatAuditFix.Find(c.Cs, f, t, c.Allowed)).ConfigureAwait(false);

                // Diffs are ordered by absolute DiffVat so the largest gaps survive the cap, while
                // diffsVat sums the signed values over all diffs, including the ones not returned:
                // diffs of -30, 10 and 20 are listed as -30, 20, 10 and sum to 0.
                return Json(new
                {
                    ok = true,
                    admin = s.IsAdmin,
                    headers = fx.Headers.Take(MaxRows).ToList(), headersCount = fx.Headers.Count,
                    pending = fx.Pending.Take(MaxRows).ToList(), pendingCount = fx.Pending.Count,
                    diffs = fx.Diffs.OrderByDescending(d => Math.Abs(d.DiffVat)).Take(MaxRows).ToList(), diffsCount = fx.Diffs.Count,
                    diffsVat = fx.Diffs.Sum(d => d.DiffVat)
                });
            }, false, from, to);
        }

        // ---- fixes ---------------------------------------------------------------------

        [HttpPost]
        public Task<ActionResult> FixApply(string iids)
        {
            // Applies the selected fixes by id and reports how many were applied, which can be
            // fewer than the ids sent.
            return Run("FixApply", false, true, async (s, c, ar) =>
            {
                if (!s.IsAdmin) return Json(new { ok = false, applied = 0, error = ar ? "أدوات الإصلاح للمدير." : "Fix tools are for an admin." });
                var raw = VatAuditData.SplitIds(iids ?? "");
                // A null split result and an empty one are refused alike, before anything is
                // written.
                if (raw == null || raw.Count == 0) return Json(new { ok = false, applied = 0, error = ar ? "لا بنود محددة." : "No items selected." });

                // The acting user name, or an empty string when there is none, goes with PreVia so
                // the fix records who made it.
                int n = await Task.Run(() => Visual.Analytics.VatAudit.VatAuditFix.ApplyIds(c.Cs, raw, c.Allowed, s.UserName ?? "", PreVia)).ConfigureAwait(false);
                return Json(new { ok = true, applied = n });
            }, true, null, null);
        }


        /// <summary>
        /// Saves one review status for a set of items from one source; only the statuses 1 and 2
        /// and a source that IsSource accepts get past the first check.
        /// </summary>
        [HttpPost]
        public Task<ActionResult> ReviewSave(string src, int status, string note, string items, string year = null)
        {
            return Run("ReviewSave", false, true, async (s, c, ar) =>
            {
                if (!Visual.Analytics.VatAudit.VatAuditReview.IsSource(src) || (status != 1 && status != 2))
                    return Json(new { ok = false, message = ar ? "طلب غير صحيح." : "Invalid request." });
                var tg = await TargetAsync(s, c, year, ar).ConfigureAwait(false);
                if (tg.Error != null) return Json(new { ok = false, message = tg.Error });

                // The page posts its checked boxes as JSON: one identity and the amount judged.
                var list = new List<KeyValuePair<string, decimal>>();
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // Each element must itself be a list of at least two values, identity first and
                // amount second; other elements and null identities are skipped without failing
                // the request.
                foreach (var o in ser.Deserialize<object[]>(items ?? "[]") ?? new object[0])
                {
                    var row = o as IList;
                    if (row == null || row.Count < 2 || row[0] == null) continue;
                    decimal amt;
                    // An amount that does not parse is kept as 0 rather than dropping the row;
                    // Convert.ToString with the invariant culture turns a deserialized number back
                    // into text that this invariant parse reads, and exponent form also parses, so
                    // "1.5E2" gives 150.
                    if (!decimal.TryParse(Convert.ToString(row[1], CultureInfo.InvariantCulture), NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out amt)) amt = 0;
                    list.Add(new KeyValuePair<string, decimal>(Convert.ToString(row[0], CultureInfo.InvariantCulture), amt));
                }
                if (list.Count == 0) return Json(new { ok = false, message = ar ? "لا بنود محددة." : "No items selected." });

                string user = s.UserName ?? "";
                // Save returns the number of rows stored, which is echoed as saved.
                int n = await Task.Run(() => Visual.Analytics.VatAudit.VatAuditReview.Save(tg.Cs, src, status, note, list, user, PreVia)).ConfigureAwait(false);
                // The reply returns the user, the server's local time and the trimmed note, along
                // with the status name, for the page to show against the saved rows.
                return Json(new { ok = true, saved = n, by = user, date = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    text = Visual.Analytics.VatAudit.VatAuditReview.StatusName(status, false, ar), note = (note ?? "").Trim() });
            }, true, null, null);
        }

        /// <summary>
        /// Removes review marks from one source for the keys given as a JSON array of strings.
        /// </summary>
        [HttpPost]
        public Task<ActionResult> ReviewClear(string src, string keys, string year = null)
        {
            return Run("ReviewClear", false, true, async (s, c, ar) =>
            {
                if (!Visual.Analytics.VatAudit.VatAuditReview.IsSource(src))
                    return Json(new { ok = false, message = ar ? "طلب غير صحيح." : "Invalid request." });
                var tg = await TargetAsync(s, c, year, ar).ConfigureAwait(false);
                if (tg.Error != null) return Json(new { ok = false, message = tg.Error });

                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // A keys value that deserializes to null is treated as an empty array and is
                // refused on the next line.
                string[] ks = ser.Deserialize<string[]>(keys ?? "[]") ?? new string[0];
                if (ks.Length == 0) return Json(new { ok = false, message = ar ? "لا بنود محددة." : "No items selected." });

                int n = await Task.Run(() => Visual.Analytics.VatAudit.VatAuditReview.Clear(tg.Cs, src, ks)).ConfigureAwait(false);
                return Json(new { ok = true, cleared = n });
            }, true, null, null);
        }

        // ---- v4 Periods : return periods & checks ------------------------------------

        [HttpPost]
        public Task<ActionResult> ReturnsData(string grain = null, string year = null,
            bool przSale = false, bool przBuy = false, bool? przEnt = null)
        {
            // Builds the return periods and checks for the target year at the requested grain; the
            // grain is trimmed and lower-cased, and a missing one becomes an empty string for
            // VatAuditReturns.Run to handle.
            return Run("ReturnsData", false, true, async (s, c, ar) =>
            {
                var tg = await TargetAsync(s, c, year, ar).ConfigureAwait(false);
                // Even the error reply carries the source, so the page can still show which
                // database was asked for.
                if (tg.Error != null) return Json(new { ok = false, message = tg.Error, source = SourceJson(tg) });
                string gr = (grain ?? "").Trim().ToLowerInvariant();

                var res = await Task.Run(() => Visual.Analytics.VatAudit.VatAuditReturns.Run(tg.Cs, gr,
                    DateTime.Today, ar, Prz(przSale, przBuy, przEnt))).ConfigureAwait(false);

                // A per-return licence shows only the periods it covers.
                var lic = c.Check.License;
                // Under a per-return licence a period is kept only when its From and To parse and
                // Covers accepts the range, with the end moved back one day; a period whose dates
                // do not parse is dropped.
                var periods = lic != null && lic.IsPerReturn
                    ? res.Periods.Where(p =>
                        { DateTime pf, pend; return VatAuditData.Range(p.From, p.To, out pf, out pend) && lic.Covers(pf, pend.AddDays(-1)); }).ToList()
                    : res.Periods;

                // The limit of 5000 is sent as a fixed value alongside the periods and checks.
                return Json(new
                {
                    ok = true, source = SourceJson(tg), grain = res.Grain, suggested = res.SuggestedGrain,
                    periods, empty = res.Empty, older = res.Older, checks = res.Checks,
                    admin = s.IsAdmin, limit = 5000m
                });
            }, false, null, null);
        }


        // ---- v4 Snapshots : filed returns --------------------------------------------

        [HttpPost]
        public Task<ActionResult> SnapData(int id, string year = null)
        {
            // Loads a snapshot comparison; all the work is in CompareSnapCoreAsync with the year
            // and id.
            return Run("SnapData", false, true, (s, c, ar) => CompareSnapCoreAsync(year, id, s, c, ar), false, null, null);
        }

        /// <summary>
        /// Records the figures of a filed return against a snapshot; the three optional values are
        /// checked before the target lookup, so bad input never opens a database.
        /// </summary>
        [HttpPost]
        public Task<ActionResult> SnapFiled(int id, string filedOut, string filedIn, string filedOn,
            string filedRef, string note, string year = null)
        {
            return Run("SnapFiled", false, true, async (s, c, ar) =>
            {
                decimal? fo, fi;
                DateTime? fd;
                // One invalid value refuses the whole request; nothing is partly saved.
                if (!OptDec(filedOut, out fo) || !OptDec(filedIn, out fi) || !OptDate(filedOn, out fd))
                    return Json(new { ok = false, message = ar ? "أرقام الإقرار المقدَّم أو تاريخه غير صحيحة." : "The filed return figures or date are not valid." });

                var tg = await TargetAsync(s, c, year, ar).ConfigureAwait(false);
                if (tg.Error != null) return Json(new { ok = false, message = tg.Error });

                var filed = new Visual.Analytics.VatAudit.SnapFiled { OutVat = fo, InVat = fi, On = fd, Ref = filedRef };
                // False means no snapshot with this id exists in the target database, and the page
                // is told to refresh its list.
                bool ok = await Task.Run(() => Visual.Analytics.VatAudit.VatAuditSnap.UpdateFiled(tg.Cs, id, filed, note)).ConfigureAwait(false);
                return Json(new { ok, message = ok ? "" : (ar ? "اللقطة غير موجودة. حدّث القائمة." : "The snapshot does not exist. Refresh the list.") });
            }, true, null, null);
        }

        /// <summary>
        /// Deletes a snapshot in the target year; only an admin may do this, and a missing id gives
        /// the same refresh message as SnapFiled.
        /// </summary>
        [HttpPost]
        public Task<ActionResult> SnapDelete(int id, string year = null)
        {
            return Run("SnapDelete", false, true, async (s, c, ar) =>
            {
                if (!s.IsAdmin) return Json(new { ok = false, message = ar ? "حذف لقطة للمدير وحده." : "Only the administrator can delete a snapshot." });
                var tg = await TargetAsync(s, c, year, ar).ConfigureAwait(false);
                if (tg.Error != null) return Json(new { ok = false, message = tg.Error });
                bool ok = await Task.Run(() => Visual.Analytics.VatAudit.VatAuditSnap.Delete(tg.Cs, id)).ConfigureAwait(false);
                return Json(new { ok, message = ok ? "" : (ar ? "اللقطة غير موجودة. حدّث القائمة." : "The snapshot does not exist. Refresh the list.") });
            }, true, null, null);
        }


        // ---- v3 year links ------------------------------------------------------------
        //
        // Another year's database is linked by signing in to its subscriber; its figures are
        // then read without leaving this one.

        [HttpPost]
        public Task<ActionResult> YearList()
        {
            // Lists the linked years together with the open subscriber; max 20 is the same limit
            // named in YearLink's refusal.
            return Run("YearList", false, true, async (s, c, ar) =>
            {
                var links = await Task.Run(() => Visual.Analytics.VatAudit.VatAuditYears.List(c.Cs)).ConfigureAwait(false);
                return Json(new { ok = true, years = links, main = new { slug = s.Slug, name = s.StoreName }, admin = s.IsAdmin, max = 20 });
            }, false, null, null);
        }


        /// <summary>
        /// Links another subscriber's database as a year of this one after a full sign-in check.
        /// The client address is read from Request before Run, outside the body.
        /// </summary>
        [HttpPost]
        public Task<ActionResult> YearLink(VaAppController.LoginModel model)
        {
            string ip = Request.UserHostAddress;
            return Run("YearLink", false, true, async (s, c, ar) =>
            {
                if (!s.IsAdmin) return Json(new { ok = false, message = ar ? "ربط قاعدة سنة للمدير." : "Linking a year database is for an admin." });
                // Naming the subscriber that is open now is refused before any sign-in check,
                // comparing trimmed text without regard to case.
                if (model != null && string.Equals((model.Server ?? "").Trim(), s.Slug, StringComparison.OrdinalIgnoreCase))
                    return Json(new { ok = false, message = ar ? "هذا هو المشترك المفتوح الآن. اختر مشترك السنة الأخرى." : "This is the subscriber open now. Choose the other year's subscriber." });

                // Checked like the sign-in itself.
                var sv = await CheckSignInAsync(model, ip, moduleBit: false).ConfigureAwait(false);
                if (sv.Refusal != null) return sv.Refusal;
                // The throttle for this address is reset only once the sign-in has been accepted.
                LoginThrottle.Reset(ip);

                var t = sv.Tenant;
                // A different subscriber can still point at the same server and database; that
                // case is refused as well, comparing both trimmed and without regard to case.
                if (string.Equals((t.Server ?? "").Trim(), (s.Server ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals((t.Database ?? "").Trim(), (s.Database ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return Json(new { ok = false, message = ar ? "هذا المشترك يفتح قاعدة البيانات نفسها، فلا سنة أخرى فيه." : "This subscriber opens the same database, so it holds no other year." });

                // Only a database with the same VAT number can be linked.
                string cs = Db.BuildConnectionString(t.Server, t.Database, t.User, t.Password, sv.Timeout);
                // The VAT number is read from the other database through a connection built from
                // its tenant settings and the timeout the check returned.
                string trn = await Task.Run(() => TrnOf(cs)).ConfigureAwait(false);
                // The match with this subscription's primary number is exact and case-sensitive;
                // on a mismatch both numbers are named in the message.
                if (!string.Equals(trn, c.Check.PrimaryTrn ?? "", StringComparison.Ordinal))
                    return Json(new { ok = false, message = ar
                        ? "الرقم الضريبي لقاعدة «" + t.StoreName + "» " + (trn.Length > 0 ? trn : "غير معروف") + "، ورقم هذا الاشتراك " + (c.Check.PrimaryTrn ?? "") + ". تُربط قواعد الرقم نفسه فقط."
                        : "The VAT number of «" + t.StoreName + "» is " + (trn.Length > 0 ? trn : "unknown") + ", and this subscription's is " + (c.Check.PrimaryTrn ?? "") + ". Only databases of the same number can be linked." });

                // Add returning false is reported as reaching the limit of 20 linked databases.
                if (!await Task.Run(() => Visual.Analytics.VatAudit.VatAuditYears.Add(c.Cs, t.Slug, t.StoreName, trn, s.UserName ?? "")).ConfigureAwait(false))
                    return Json(new { ok = false, message = ar ? "بلغت قواعد السنوات المربوطة حدّها (" + 20 + ")." : "The linked year databases reached the limit (" + 20 + ")." });

                // The list is read again after adding, so the reply shows the stored state
                // including the new link.
                var links = await Task.Run(() => Visual.Analytics.VatAudit.VatAuditYears.List(c.Cs)).ConfigureAwait(false);
                return Json(new { ok = true, years = links, linked = new { slug = t.Slug, name = t.StoreName } });
            }, true, null, null);
        }


        /// <summary>
        /// Removes a year link by slug; the list is reloaded and returned whether or not removal
        /// found the link.
        /// </summary>
        [HttpPost]
        public Task<ActionResult> YearUnlink(string slug)
        {
            return Run("YearUnlink", false, true, async (s, c, ar) =>
            {
                if (!s.IsAdmin) return Json(new { ok = false, message = ar ? "فك ربط قاعدة سنة للمدير." : "Unlinking a year database is for an admin." });
                bool ok = await Task.Run(() => Visual.Analytics.VatAudit.VatAuditYears.Remove(c.Cs, slug)).ConfigureAwait(false);
                var links = await Task.Run(() => Visual.Analytics.VatAudit.VatAuditYears.List(c.Cs)).ConfigureAwait(false);
                return Json(new { ok, years = links, message = ok ? "" : (ar ? "القاعدة غير مربوطة. حدّث القائمة." : "The database is not linked. Refresh the list.") });
            }, true, null, null);
        }


        // ---- v5 Reconcile : returns file and sales/purchase records -------------------
        //
        // The uploaded file is kept on the server; the preview and the run read it back
        // from there.

        private static object PreviewJson(Visual.Analytics.VatAudit.FilePreview pv)
        {
            // Flattens a file preview and its column mapping into the shape the page reads, with
            // the header row and the column chosen for each field.
            var m = pv.Mapping;
            return new
            {
                sheets = pv.Sheets, sheet = pv.Sheet, headers = pv.Headers, sample = pv.Sample,
                dataRows = pv.DataRows,
                map = new { header = m.HeaderRow, uuid = m.Uuid, number = m.Number, date = m.Date,
                    type = m.Type, net = m.Net, vat = m.Vat, total = m.Total, status = m.Status, seller = m.Seller }
            };
        }

        // A case's uploaded sheet, read once and kept for the preview and the run.

        private static List<Visual.Analytics.VatAudit.VatSheetReader.Sheet> CaseSheets(VatAuditData.Ctx c, int id, string fileName)
        {
            // The key joins the context key and the case id, so equal ids in different contexts
            // never share an entry; both this method and ForgetSheets must build it the same way.
            string key = "vacase:" + c.Key + ":" + id.ToString(CultureInfo.InvariantCulture);
            var got = HttpRuntime.Cache[key] as List<Visual.Analytics.VatAudit.VatSheetReader.Sheet>;
            if (got != null) return got;
            byte[] b = Visual.Analytics.VatAudit.VatAuditCases.Data(c.Cs, id);
            // A case with no stored file gives null, and nothing is cached for it.
            if (b == null) return null;
            // Read can throw NotSupportedException, which CaseOpen turns into the xls message; the
            // throw happens before anything is cached.
            var sheets = Visual.Analytics.VatAudit.VatSheetReader.Read(b, fileName);
            // The entry uses a sliding 15-minute expiry, so regular use keeps it alive, with no
            // fixed end time.
            HttpRuntime.Cache.Insert(key, sheets, null, Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(15));
            return sheets;
        }

        /// <summary>
        /// Drops a case's cached sheets so the next CaseSheets call reads the stored file again.
        /// </summary>
        private static void ForgetSheets(VatAuditData.Ctx c, int id)
        {
            HttpRuntime.Cache.Remove("vacase:" + c.Key + ":" + id.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// gone = true lets the page tell a missing case from other failures.
        /// </summary>
        private JsonResult NoCase(bool ar)
        {
            return Json(new { ok = false, gone = true, message = ar ? "ملف الهيئة غير موجود. حدّث القائمة." : "The ZATCA file does not exist. Refresh the list." });
        }
        /// <summary>
        /// Shown when reading a case's stored file throws NotSupportedException.
        /// </summary>
        private static string XlsMessage(bool ar)
        {
            return ar
                ? "صيغة Excel القديمة (xls) غير مدعومة: افتح الملف في Excel واحفظه بصيغة xlsx أو CSV ثم ارفعه."
                : "The old Excel format (xls) is not supported: open the file in Excel, save it as xlsx or CSV, then upload it.";
        }


        /// <summary>
        /// Returns the cases and the index status from one thread-pool call, with the 60 MB upload
        /// limit for the page.
        /// </summary>
        [HttpPost]
        public Task<ActionResult> CaseList()
        {
            return Run("CaseList", false, true, async (s, c, ar) =>
            {
                var got = await Task.Run(() => new { l = Visual.Analytics.VatAudit.VatAuditCases.List(c.Cs), ix = Visual.Analytics.VatAudit.VatAuditIndex.Status(c.Cs) }).ConfigureAwait(false);
                return Json(new { ok = true, cases = got.l, indexDone = got.ix.Done, admin = s.IsAdmin, maxMb = 60 });
            }, false, null, null);
        }

        /// <summary>
        /// Stores an uploaded returns file as a new case and answers with its first-sheet preview.
        /// The file is copied into memory before Run; a file of exactly 60 × 1024 × 1024 =
        /// 62,914,560 bytes is still accepted.
        /// </summary>
        [HttpPost]
        public Task<ActionResult> CaseUpload(HttpPostedFileBase file)
        {
            byte[] data = null;
            string name = "";
            if (file != null && file.ContentLength > 0 && file.ContentLength <= 60 * 1024 * 1024)
            {
                using (var ms = new MemoryStream())
                {
                    file.InputStream.CopyTo(ms);
                    data = ms.ToArray();
                }
                name = Path.GetFileName(file.FileName ?? "file");
            }
            // An empty file leaves data null and gets "No file arrived", while an oversized one
            // gets the size message; the size check runs first inside the body.
            bool tooBig = file != null && file.ContentLength > 60 * 1024 * 1024;

            return Run("CaseUpload", false, true, async (s, c, ar) =>
            {
                if (tooBig) return Json(new { ok = false, error = ar ? "الملف أكبر من 60 ميجابايت." : "The file is larger than 60 MB." });

                // The keep setting defaults to 120 and is never taken below 60, so a setting of 30
                // gives 60 and 200 stays 200; a value that is not an integer makes int.Parse
                // throw.
                int old = Math.Max(60, int.Parse(Db.SettingsValue(c.Cs, "vat_cases_keep", "120"), CultureInfo.InvariantCulture));
                if (data == null) return Json(new { ok = false, error = ar ? "لم يصل ملف." : "No file arrived." });
                string ext = Path.GetExtension(name ?? "").ToLowerInvariant();
                // CSV names go through Read and .xlsx through Book, and only the first sheet is
                // checked; any other extension, xls included, gives null and the unreadable-format
                // message.
                var map = Visual.Analytics.VatAudit.VatSheetReader.IsCsv(name)
                    ? Visual.Analytics.VatAudit.VatSheetReader.Read(data, name).FirstOrDefault()
                    : ext == ".xlsx" ? Visual.Analytics.VatAudit.VatSheetReader.Book(data, name).FirstOrDefault() : null;
                if (map == null) return Json(new { ok = false, error = ar ? "الملف فارغ أو صيغته غير مقروءة." : "The file is empty or in an unreadable format." });
                var detected = Visual.Analytics.VatAudit.FileMapping.Detect(map);
                // A file whose header row cannot be detected is refused before it is stored.
                if (detected.HeaderRow < 0)
                    return Json(new { ok = false, error = ar ? "لم يُعرَف عمود الرقم الضريبي: اسحب أعمدة الرقم الضريبي والمبالغ من الشبكة." : "The VAT number column was not recognised: drag the VAT number and amount columns from the grid." });

                var got = await Task.Run(() => Visual.Analytics.VatAudit.VatAuditCases.Upload(c.Cs, name,
                    data, PreVia, old, s.UserName ?? "")).ConfigureAwait(false);
                if (got.Error != null) return Json(new { ok = false, error = got.Error });

                // Clearing the cache under the new id keeps CaseOpen from serving sheets cached
                // earlier under the same key.
                ForgetSheets(c, got.Id);
                // The preview is built from the first sheet alone, with no sheet requested.
                var pv = Visual.Analytics.VatAudit.VatAuditRecon.Detect(new List<Visual.Analytics.VatAudit.VatSheetReader.Sheet> { map }, null);
                return Json(new { ok = true, id = got.Id, kept = got.Kept,
                    cases = await Task.Run(() => Visual.Analytics.VatAudit.VatAuditCases.List(c.Cs)).ConfigureAwait(false),
                    preview = PreviewJson(pv) });
            }, true, null, null);
        }

        /// <summary>
        /// Opens a stored case; a sheet of -1 means use the sheet saved in the case's mapping.
        /// </summary>
        [HttpPost]
        public Task<ActionResult> CaseOpen(int id, int sheet = -1)
        {
            return Run("CaseOpen", false, true, async (s, c, ar) =>
            {
                var z = await Task.Run(() => Visual.Analytics.VatAudit.VatAuditCases.Get(c.Cs, id)).ConfigureAwait(false);
                if (z == null) return NoCase(ar);
                List<Visual.Analytics.VatAudit.VatSheetReader.Sheet> sheets;
                // Only NotSupportedException is caught here; it becomes the xls message and not
                // the missing-case reply.
                try { sheets = await Task.Run(() => CaseSheets(c, id, z.FileName)).ConfigureAwait(false); }
                catch (NotSupportedException) { return Json(new { ok = false, message = XlsMessage(ar) }); }
                if (sheets == null) return NoCase(ar);
                var saved = Visual.Analytics.VatAudit.VatAuditCases.ParseMap(z.Map);
                // A sheet of 2 asks for sheet 2; -1 with a saved mapping on sheet 1 asks for 1; -1
                // with no saved mapping passes null and leaves the choice to Detect.
                int? want = sheet >= 0 ? (int?)sheet : saved?.Sheet;
                var pv = Visual.Analytics.VatAudit.VatAuditRecon.Detect(sheets, want);
                // The saved mapping replaces the detected one only when detection settled on the
                // same sheet it was saved for.
                if (saved != null && saved.Sheet == pv.Sheet) pv.Mapping = saved;
                return Json(new { ok = true, @case = z, preview = PreviewJson(pv), admin = s.IsAdmin });
            }, false, null, null);
        }
    }
}
