/*
 * Builds the upload screen's list of sale (type 22) and sale-return (type 23) invoices for a
 * period, re-deriving each row's status from the simulation column or the upload archive, then
 * counting and filtering the rows. GuardAsync runs ordered checks before one invoice may be sent.
 * UploadLock serialises uploads per database, first with an in-process semaphore and then with a
 * session-owned SQL application lock. InfoAsync reads an invoice's stored code, its status and its
 * last ten archived attempts, decoding base64 text and pulling error and warning lines out of the
 * saved JSON reply.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Visual.Analytics.VatAudit;

namespace BelroMex.Data
{
    /// <summary>قائمة فواتير المبيع والمرتجع لجميع الفروع في الفترة المختارة مع ما رُفع منها للهيئة وما لم يُرفع، وفحوص الرفع وقفله وسجل محاولاته.</summary>
    public static class VaUpload
    {
        /// <summary>
        /// Used so the invoice ids joined into the archive IN list and the attempt dates are
        /// formatted without depending on the thread's culture.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The provider names ProviderAsync accepts. Any other value read from the branch table or
        /// the system setting is ignored, and the default is used instead.
        /// </summary>
        static readonly HashSet<string> Providers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "zatca", "peppol-ae", "peppol-eu", "peppol-ca", "peppol-om", "jofotara" };
        /// <summary>أقصى عدد أيام لنافذة القائمة.</summary>
        public const int MaxDays = 400;
        /// <summary>قفل في الذاكرة لكل قاعدة (الخادم|القاعدة).</summary>
        private static SemaphoreSlim LockOf(string cs)
        {
            // Two connection strings that name the same server and database share one key, and
            // therefore one gate, even if their other options differ. A string the builder cannot
            // parse is used raw as the key.
            string k; try { var b = new SqlConnectionStringBuilder(cs); k = (b.DataSource ?? "").Trim() + "|" + (b.InitialCatalog ?? "").Trim(); }
            catch { k = cs ?? ""; }
            // Each gate is created with a count of 1, so only one holder at a time per key. Gates
            // are never removed from the dictionary.
            return Locks.GetOrAdd(k, _ => new SemaphoreSlim(1, 1));
        }
        /// <summary>
        /// Keys compare case-insensitively, so "SRV|Db" and "srv|db" map to the same semaphore.
        /// </summary>
        static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One list row. Net and Vat come from the precheck's upload amounts, while BookTax is the
        /// book tax. Orig holds the trimmed number of the raw record's Orig entry, or "" when there
        /// is none.
        /// </summary>
        public sealed class UpRow { public int Iid { get; set; } public int Tp { get; set; } public string Num { get; set; } public string Date { get; set; } public string Time { get; set; } public int Branch { get; set; }
            public string Buyer { get; set; } public string BuyerVat { get; set; } public int Form { get; set; } public int Status { get; set; } public string ApiCode { get; set; }
            public decimal Net { get; set; } public decimal Vat { get; set; } public decimal BookTax { get; set; } public int Errors { get; set; } public int Warnings { get; set; } public List<PreIssue> Issues { get; set; }
            public string Orig { get; set; } public bool Late { get; set; } public double AgeHours { get; set; } public bool Archived { get; set; } }
        /// <summary>
        /// Counters are taken over the rows that match kind and branch only, before the state and
        /// form filters are applied.
        /// </summary>
        public sealed class UpCounts { public int All { get; set; } public int Waiting { get; set; } public int Failed { get; set; } public int Uploaded { get; set; } public int Pending { get; set; }
            public int Std { get; set; } public int Simp { get; set; } public int Sales { get; set; } public int Returns { get; set; } public int OpenErrors { get; set; }
            public decimal Net { get; set; } public decimal Vat { get; set; } public decimal UploadedVat { get; set; } }
        public sealed class UpBranch { public int Id { get; set; } public string Name { get; set; } }
        public sealed class ListResult { public ZatcaData.EnvInfo Env; public List<PreIssue> Seller = new List<PreIssue>(); public UpCounts Counts = new UpCounts(); public List<UpBranch> Branches = new List<UpBranch>(); public List<UpRow> Items = new List<UpRow>(); }

        /// <summary>
        /// kind 1 keeps sales only, kind 2 keeps returns only, and any other value keeps both.
        /// state and form filter only Items, and branch &lt;= 0 means all branches. from and
        /// toExclusive bound a half-open date range.
        /// </summary>
        public static async Task<ListResult> ListAsync(string cs, DateTime from, DateTime toExclusive, int kind, int state, int form, int branch, DateTime now, bool ar)
        {
            var res = new ListResult();
            // The environment is read first because IsSimulation decides which status column and
            // which archive table every later step uses.
            res.Env = await ZatcaData.EnvironmentAsync(cs).ConfigureAwait(false);

            List<PreIssue> seller = null; List<PreRaw> raws = null;
            // Period is synchronous, so it runs on the thread pool. Besides the rows it returns,
            // it fills seller issues and the raw records through out parameters. The code expects
            // raws to line up with all by index.
            var all = await Task.Run(() => VatPreCheck.Period(cs, from, toExclusive, 0.05m, now, ar, out seller, out raws)).ConfigureAwait(false);
            res.Seller = seller ?? new List<PreIssue>();
            // حالة الهيئة في السيمولاشن قناة منفصلة تماماً (ApiTest في tblSaleInvoice، لا ApiNumber)
            if (res.Env.IsSimulation == 1 && all.Count > 0)
            {
                // The map is keyed "Tp-Iid". Only invoices found in it get their status replaced,
                // and the rest keep what Period computed.
                var sim = await SimulationStatusAsync(cs, from, toExclusive).ConfigureAwait(false);
                foreach (var p in all)
                    if (sim.TryGetValue(p.Tp + "-" + p.Iid, out var st)) p.Status = VatPreCheck.StatusOf(st.Item1, st.Item2);
            }
            var names = await BranchNamesAsync(cs, ar).ConfigureAwait(false);
            var rows = new List<UpRow>(all.Count);
            for (int i = 0; i < all.Count; i++)
            {
                // The raw record is paired by position. Orig is taken only when its Tp and Iid
                // also match the row, so a misaligned list yields "" rather than another invoice's
                // number.
                var p = all[i]; var raw = raws != null && i < raws.Count ? raws[i] : null;
                // Outside simulation, a row is flagged Archived when its raw record is Accepted,
                // its status is 1 and FailedCode holds for its ApiNumber.
                rows.Add(new UpRow
                {
                    Iid = p.Iid, Tp = p.Tp, Num = p.Num ?? "", Date = p.Date ?? "", Time = p.Time ?? "",
                    Branch = p.Branch, Buyer = p.Buyer ?? "", BuyerVat = p.BuyerVat ?? "", Form = p.Form,
                    Status = p.Status, ApiCode = p.ApiCode ?? "",
                    Net = p.UploadNet, Vat = p.UploadTax, BookTax = p.BookTax,
                    Errors = p.Errors, Warnings = p.Warnings, Issues = p.Issues ?? new List<PreIssue>(),
                    Orig = raw != null && raw.Tp == p.Tp && raw.Iid == p.Iid && raw.Orig != null ? (raw.Orig.Num ?? "").Trim() : "",
                    Late = p.Late, AgeHours = p.AgeHours,
                    Archived = res.Env.IsSimulation != 1 && raw != null && raw.Accepted && p.Status == 1 && VatPreCheck.FailedCode(raw.ApiNumber)
                });
            }
            // الفواتير غير المرفوعة المقبولة في أرشيف الرفع تُعدّ مرفوعة
            var notUp = rows.Where(x => x.Status != 1).Select(x => Tuple.Create(x.Iid, x.Tp)).ToList();
            // A second pass over rows whose status is not 1. One archive lookup promotes each
            // accepted invoice to status 1 and marks it Archived.
            if (notUp.Count > 0)
                using (var cn = new SqlConnection(cs))
                {
                    await cn.OpenAsync().ConfigureAwait(false);
                    // The returned keys use the same "Tp-Iid" format as the membership test below.
                    var acc = await AcceptedKeysAsync(cn, res.Env.IsSimulation, notUp).ConfigureAwait(false);
                    foreach (var row in rows)
                        if (row.Status != 1 && acc.Contains(row.Tp + "-" + row.Iid)) { row.Status = 1; row.Archived = true; }
                }

            // The branch list is built from every row, before the kind and branch filters, so the
            // selector still offers all branches. A branch without a name gets "".
            res.Branches = rows.Select(x => x.Branch).Distinct().OrderBy(b => b)
                .Select(b => new UpBranch { Id = b, Name = names.ContainsKey(b) ? names[b] : "" }).ToList();

            // العدّادات على نوع الصفحة (مبيع/مرتجع/الكل) قبل بقية المرشّحات، لتبقى إلى جانبها التي لم تُفعَّل
            Func<UpRow, bool> ofKind = x => kind == 1 ? x.Tp == 22 : kind == 2 ? x.Tp == 23 : true;
            // For example, with kind 2 and branch 3, pool keeps only the returns of branch 3. The
            // counters below then count within that set whatever state or form is chosen.
            var pool = rows.Where(x => ofKind(x) && (branch <= 0 || x.Branch == branch)).ToList();
            res.Counts.All = pool.Count;
            res.Counts.Waiting = pool.Count(x => x.Status == 0);
            res.Counts.Uploaded = pool.Count(x => x.Status == 1);
            res.Counts.Failed = pool.Count(x => x.Status == 2);
            res.Counts.Pending = pool.Count(x => x.Status == 3);
            res.Counts.Std = pool.Count(x => x.Form == 1);
            res.Counts.Simp = pool.Count(x => x.Form == 2);
            res.Counts.Sales = pool.Count(x => x.Tp == 22);
            res.Counts.Returns = pool.Count(x => x.Tp == 23);
            // OpenErrors counts waiting (0) or failed (2) rows that have at least one error.
            // Uploaded and pending rows are left out.
            res.Counts.OpenErrors = pool.Count(x => (x.Status == 0 || x.Status == 2) && x.Errors > 0);
            // صافي الأنواع: المرتجع يُطرح
            res.Counts.Net = pool.Sum(x => x.Tp == 23 ? -x.Net : x.Net);
            res.Counts.Vat = pool.Sum(x => x.Tp == 23 ? -x.Vat : x.Vat);
            // Only status 1 rows add to UploadedVat.
            res.Counts.UploadedVat = pool.Where(x => x.Status == 1).Sum(x => x.Tp == 23 ? -x.Vat : x.Vat);

            // Date and Time are compared as ordinal strings, and Iid breaks any remaining tie so
            // the order is repeatable.
            res.Items = pool.Where(x => OfState(x.Status, state) && (form <= 0 || x.Form == form))
                .OrderBy(x => x.Date, StringComparer.Ordinal).ThenBy(x => x.Time, StringComparer.Ordinal).ThenBy(x => x.Iid)
                .ToList();
            return res;
        }
        /// <summary>
        /// Maps the page's state filter to row statuses. 5 keeps both waiting and failed, and 0 or
        /// any unknown value keeps everything.
        /// </summary>
        static bool OfState(int status, int state)
        {
            switch (state)
            {
                case 1: return status == 0;
                case 2: return status == 2;
                case 3: return status == 1;
                case 4: return status == 3;
                case 5: return status == 0 || status == 2;
                default: return true;
            }
        }

        /// <summary>حالة كل فاتورة في منظومة السيمولاشن من جدولها نفسه (tblSaleInvoice.ApiTest)</summary>
        private static async Task<Dictionary<string, Tuple<string, int>>> SimulationStatusAsync(string cs, DateTime from, DateTime toExclusive)
        {
            // Maps "IType-IID" to the trimmed ApiTest value and the IsPending flag. A null ApiTest
            // becomes "".
            var map = new Dictionary<string, Tuple<string, int>>();
            try
            {
                using (var cn = new SqlConnection(cs))
                {
                    await cn.OpenAsync().ConfigureAwait(false);
                    // Deleted invoices are excluded. The range is IDate >= from.Date and IDate <
                    // toExclusive.Date, so any time part on either bound is dropped before
                    // comparing.
                    using (var cmd = new SqlCommand("SELECT IID, IType, ApiTest, ISNULL(IsPending, 0) AS IsPending FROM dbo.tblSaleInvoice WHERE IType IN (22, 23) AND ISNULL(IsDelete, 0) = 0 AND IDate >= @f AND IDate < @t", cn) { CommandTimeout = 300 })
                    {
                        cmd.Parameters.AddWithValue("@f", from.Date); cmd.Parameters.AddWithValue("@t", toExclusive.Date);
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            while (await r.ReadAsync().ConfigureAwait(false))
                            {
                                var key = Convert.ToInt32(r["IType"]) + "-" + Convert.ToInt32(r["IID"]);
                                // If the same key appears twice, the first row read wins.
                                if (!map.ContainsKey(key)) map[key] = Tuple.Create(r["ApiTest"] == DBNull.Value ? "" : Convert.ToString(r["ApiTest"]).Trim(), Convert.ToInt32(r["IsPending"]));
                            }
                    }
                }
            }
            catch { map.Clear(); }
            // Any failure clears the map, so no simulation status is applied and every row keeps
            // the status from Period.
            return map;
        }
        /// <summary>أسماء الفروع (BID = رقم الفرع)</summary>
        private static async Task<Dictionary<int, string>> BranchNamesAsync(string cs, bool ar)
        {
            // Maps BID to a display name. Rows with a null BID are skipped.
            var d = new Dictionary<int, string>();
            try
            {
                using (var cn = new SqlConnection(cs))
                {
                    await cn.OpenAsync().ConfigureAwait(false);
                    using (var cmd = new SqlCommand("SELECT BID, ANa, ENa FROM dbo.tblBranch", cn))
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await r.ReadAsync().ConfigureAwait(false))
                            if (r["BID"] != DBNull.Value)
                            {
                                int id = Convert.ToInt32(r["BID"]);
                                string a = r["ANa"] == DBNull.Value ? "" : Convert.ToString(r["ANa"]).Trim();
                                string e = r["ENa"] == DBNull.Value ? "" : Convert.ToString(r["ENa"]).Trim();
                                // With ar set, the Arabic name is preferred and the English one is
                                // the fallback. Otherwise the order is reversed, and a branch with
                                // neither name gets "".
                                d[id] = ar ? (a.Length > 0 ? a : e) : (e.Length > 0 ? e : a);
                            }
                }
            }
            catch { /* نكمل بلا أسماء عند التعذّر */ }
            // A failed query returns whatever was read so far, possibly nothing, and the list then
            // shows empty branch names.
            return d;
        }

        /// <summary>
        /// Invoice header handed to GuardAsync's callback once the invoice is known to exist and
        /// not be deleted.
        /// </summary>
        public sealed class Head { public int Iid, Tp, Branch; public DateTime Date; public string Num = ""; }
        /// <summary>فحوص ما قبل رفع فاتورة للهيئة: يُرجع سبب المنع، أو null إن جاز الرفع.</summary>
        public static async Task<string> GuardAsync(string cs, int iid, int tp, bool isAdmin, int isSimulation, bool ar, Action<Head> head)
        {
            // The checks run in a fixed order and the first one that fails returns its localized
            // message. The order is type, existence, stored code, archive, pending, certificate
            // rules, then provider.
            if (iid <= 0 || (tp != 22 && tp != 23)) return ar ? "الرفع لفواتير المبيع ومرتجع المبيع وحدها." : "Only sales and sale returns are uploaded.";
            using (var cn = new SqlConnection(cs))
            {
                await cn.OpenAsync().ConfigureAwait(false);
                // The column is one of two fixed literals chosen by IsSimulation, so the status is
                // read from the same channel the list uses.
                string apiCol = isSimulation == 1 ? "ApiTest" : "ApiNumber";
                Head h = null; string api = ""; int deleted = 0, pending = 0;
                // The lookup is by both IID and IType, so a sale and a return sharing an IID are
                // checked separately.
                using (var cmd = new SqlCommand("SELECT TOP 1 IType, INum, IDate, ISNULL(BranchID, 0) AS BranchID, ISNULL(IsDelete, 0) AS IsDelete, ISNULL(IsPending, 0) AS IsPending, " + apiCol + " AS Api FROM dbo.tblSaleInvoice WHERE IID = @id AND IType = @tp", cn))
                {
                    cmd.Parameters.AddWithValue("@id", iid); cmd.Parameters.AddWithValue("@tp", tp);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        if (await r.ReadAsync().ConfigureAwait(false))
                        {
                            h = new Head { Iid = iid, Tp = tp, Branch = Convert.ToInt32(r["BranchID"]),
                                Date = r["IDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(r["IDate"]),
                                Num = r["INum"] == DBNull.Value ? "" : Convert.ToString(r["INum"]).Trim() };
                            deleted = Convert.ToInt32(r["IsDelete"]); pending = Convert.ToInt32(r["IsPending"]);
                            api = r["Api"] == DBNull.Value ? "" : Convert.ToString(r["Api"]).Trim();
                        }
                }
                // A missing row leaves h null. Both cases return the same message.
                if (h == null || deleted != 0)
                    return ar ? "الفاتورة غير موجودة أو محذوفة." : "The invoice is not there or was deleted.";
                // The caller receives the header before any of the remaining checks, so it gets it
                // even when a later check refuses the upload.
                head?.Invoke(h);
                // A stored code of exactly "1" or "2" in the chosen column counts as already
                // uploaded.
                if (api == "1" || api == "2")
                    return ar ? "الفاتورة مرفوعة للهيئة من قبل." : "The invoice was uploaded to ZATCA already.";
                // This also catches an invoice the archive shows as accepted even though the
                // invoice row itself holds no success code.
                var acc = await AcceptedKeysAsync(cn, isSimulation, new[] { Tuple.Create(iid, tp) }).ConfigureAwait(false);
                if (acc.Count > 0)
                    return ar ? "الفاتورة مقبولة في أرشيف الرفع (قبلتها الهيئة من قبل)، فلا تُرفع ثانيةً." : "The upload archive shows the invoice accepted by ZATCA already, so it is not sent again.";
                if (pending != 0)
                    return ar ? "الفاتورة بالانتظار (معلّقة أو محجوزة)، فلا تُرفع حتى تُفكّ." : "The invoice is pending (on hold), so it is not uploaded until it is released.";
                // Certificate invoices need two things: the setting must read exactly "1", and the
                // caller must be an admin. A missing setting reads as "" and blocks the upload.
                if (await IsCertInvoiceAsync(cn, iid).ConfigureAwait(false))
                {
                    if (await KeyAsync(cn, 330, 3).ConfigureAwait(false) != "1")
                        return ar ? "رفع فواتير المستخلصات للهيئة غير مسموح، يفعّله المدير من إعدادات المشاريع." : "Uploading certificate invoices to ZATCA is not allowed, an admin enables it in the project settings.";
                    if (!isAdmin)
                        return ar ? "رفع فواتير المستخلصات للهيئة يقتصر على المدير." : "Only an admin may upload certificate invoices to ZATCA.";
                }
                // Only the "zatca" provider may upload from here, and the provider name is shown
                // in the refusal.
                var provider = await ProviderAsync(cn, h.Branch).ConfigureAwait(false);
                if (provider != "zatca")
                    return ar ? "مزوّد الفوترة الإلكترونية المعتمد لهذا الفرع ليس هيئة الزكاة (" + provider + ")، فلا تُرفع من هنا." : "The e-invoicing provider set for this branch is not ZATCA (" + provider + "), so it is not uploaded from here.";
                // null means every check passed.
                return null;
            }
        }

        /// <summary>أرشيف الرفع (tblVatInfo في الإنتاج، tblVatInfoSimulation في السيمولاشن): مفاتيح (النوع-الرقم) للفواتير المقبولة فيه.
        /// سطر بلا نوع (InvTp = 0 أو غياب العمود) يُحسب لكل الأنواع المطلوبة بالرقم نفسه.</summary>
        private static async Task<System.Collections.Generic.HashSet<string>> AcceptedKeysAsync(SqlConnection cn, int isSimulation, System.Collections.Generic.IList<Tuple<int, int>> invoices)
        {
            // Keys use the "Tp-Iid" format. A failed or empty lookup yields an empty set, so
            // nothing counts as accepted.
            var keys = new System.Collections.Generic.HashSet<string>();
            if (invoices.Count == 0) return keys;
            string tbl = isSimulation == 1 ? "tblVatInfoSimulation" : "tblVatInfo";
            try
            {
                bool hasTp, hasApi;
                // COL_LENGTH returns NULL for a missing column, so this single row reports which
                // of the four columns the archive table has.
                using (var cmd = new SqlCommand("SELECT COL_LENGTH('dbo." + tbl + "', 'InvId'), COL_LENGTH('dbo." + tbl + "', 'InvSendStatus'), COL_LENGTH('dbo." + tbl + "', 'InvTp'), COL_LENGTH('dbo." + tbl + "', 'ApiTest')", cn))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (!await r.ReadAsync().ConfigureAwait(false)) return keys;
                    bool hasInv = !(r[0] is DBNull), hasSt = !(r[1] is DBNull);
                    hasTp = !(r[2] is DBNull);
                    hasApi = !(r[3] is DBNull);
                    // Without InvId or InvSendStatus, the archive cannot be matched, so no invoice
                    // counts as accepted.
                    if (!hasInv || !hasSt) return keys;
                }
                // القبول المعتبر فقط؛ وعمود ApiTest يُعتبر في الإنتاج وحده
                var accepted = VatAuditIndex.AcceptedSql(isSimulation != 1 && hasApi);
                // Groups the requested pairs by Iid. An Iid requested as both 22 and 23 is then
                // queried once and matched against both types.
                var types = invoices.GroupBy(x => x.Item1).ToDictionary(g => g.Key, g => g.Select(x => x.Item2).ToList());
                // Ids are sent in chunks of 1000 per query, using their position divided by 1000.
                // For example, 2500 ids run as three queries of 1000, 1000 and 500 ids.
                foreach (var part in types.Keys.Select((k, n) => new { k, n }).GroupBy(x => x.n / 1000, x => x.k))
                    using (var cmd = new SqlCommand("SELECT v.InvId, " + (hasTp ? "ISNULL(v.InvTp, 0)" : "0") + " AS InvTp FROM dbo." + tbl + " v WHERE v.InvId IN (" + string.Join(",", part.Select(k => k.ToString(Inv))) + ") AND " + accepted, cn) { CommandTimeout = 300 })
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            // When the table has no InvTp column, the query returns 0 for every
                            // row.
                            int inv = Convert.ToInt32(r["InvId"]), rowTp = Convert.ToInt32(r["InvTp"]);
                            if (types.TryGetValue(inv, out var tps))
                                foreach (int tp in tps)
                                    if (rowTp == 0 || rowTp == tp) keys.Add(tp + "-" + inv);
                        }
            }
            catch { keys.Clear(); }
            // An error partway through clears the keys, so a partial set is never returned.
            return keys;
        }
        /// <summary>فاتورة مستخلص: مسجّلة في tblPrjCert (جدول المشاريع).</summary>
        private static async Task<bool> IsCertInvoiceAsync(SqlConnection cn, int iid)
        {
            // Any database error counts as "not a certificate invoice".
            try
            {
                // If tblPrjCert does not exist, OBJECT_ID is NULL and the answer is false without
                // querying the table.
                using (var chk = new SqlCommand("SELECT OBJECT_ID('dbo.tblPrjCert','U')", cn)) if (await chk.ExecuteScalarAsync().ConfigureAwait(false) == DBNull.Value) return false;
                using (var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.tblPrjCert WHERE InvoiceIID = @i", cn))
                { cmd.Parameters.AddWithValue("@i", iid); return Convert.ToInt32(await cmd.ExecuteScalarAsync().ConfigureAwait(false)) > 0; }
            }
            catch { return false; }
        }
        /// <summary>
        /// Reads the trimmed N_Txt1 of the first tblXXInfo row matching NO and Face. A missing row,
        /// a null value or any error gives "".
        /// </summary>
        private static async Task<string> KeyAsync(SqlConnection cn, int no, int face)
        {
            try
            {
                using (var cmd = new SqlCommand("SELECT TOP 1 ISNULL(N_Txt1,'') FROM tblXXInfo WHERE [NO] = @n AND Face = @f", cn))
                { cmd.Parameters.AddWithValue("@n", no); cmd.Parameters.AddWithValue("@f", face);
                    var v = await cmd.ExecuteScalarAsync().ConfigureAwait(false); return v == null || v == DBNull.Value ? "" : Convert.ToString(v).Trim(); }
            }
            catch { return ""; }
        }
        /// <summary>المزوّد المعتمد لفاتورة مبيع: فرعها في tblEInvBranch أولاً، ثم إعداد المنظومة، والافتراضي هيئة الزكاة.</summary>
        private static async Task<string> ProviderAsync(SqlConnection cn, int branch)
        {
            // The per-branch lookup runs only for a positive branch id. Branch 0 goes straight to
            // the system setting.
            if (branch > 0)
                try
                {
                    // The branch table is queried only if it exists.
                    using (var chk = new SqlCommand("SELECT OBJECT_ID('dbo.tblEInvBranch','U')", cn))
                        if (await chk.ExecuteScalarAsync().ConfigureAwait(false) != DBNull.Value)
                        {
                            using (var cmd = new SqlCommand("SELECT TOP 1 ISNULL(Provider,'') FROM dbo.tblEInvBranch WHERE BranchID = @b", cn))
                            { cmd.Parameters.AddWithValue("@b", branch);
                                var v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                                var p = (v == null || v == DBNull.Value ? "" : Convert.ToString(v)).Trim().ToLowerInvariant();
                                // An empty or unrecognised branch value falls through to the
                                // system setting instead of being returned.
                                if (Providers.Contains(p)) return p; }
                        }
                }
                catch { }
            // The system setting is lowercased before the check. If it is not a recognised name,
            // the result is "zatca".
            var np = (await KeyAsync(cn, 100, 208).ConfigureAwait(false)).ToLowerInvariant();
            return Providers.Contains(np) ? np : "zatca";
        }
        /// <summary>قفل الرفع عبر جلسات ومضيفي الخدمة: قفل في الذاكرة لكل قاعدة، ثم sp_getapplock بجلسة مستقلة مفتوحة طوال الرفع.
        /// يُرجع null إن لم يُحصل عليه خلال المهلة.</summary>
        public sealed class UploadLock : IDisposable
        {
            /// <summary>
            /// Both fields are set only when both locks were acquired. Dispose clears them so the
            /// locks are released once.
            /// </summary>
            private SemaphoreSlim _gate; private SqlConnection _cn;
            /// <summary>
            /// The same resource name is used for every caller, so the application lock allows one
            /// upload at a time per database across all processes.
            /// </summary>
            public const string Resource = "LORMETRO.VaApp.ZatcaUpload";
            /// <summary>
            /// Returns null on timeout. The wait budget is shared between the in-process gate and
            /// the database lock.
            /// </summary>
            public static async Task<UploadLock> TakeAsync(string cs, TimeSpan wait)
            {
                var started = DateTime.UtcNow;
                var gate = LockOf(cs);
                // If the gate cannot be taken within wait, null is returned before any database
                // work.
                if (!await gate.WaitAsync(wait).ConfigureAwait(false)) return null;
                SqlConnection cn = null;
                // If anything throws, the connection is disposed and the gate released before the
                // exception is rethrown, so a failure never leaves the gate held.
                try
                {
                    // For example, with a 30 second wait and 4 seconds spent on the gate, 26000 ms
                    // remain for sp_getapplock. The value is clamped at zero.
                    var left = wait - (DateTime.UtcNow - started);   // ما بقي من المهلة بعد انتظار القفل الأول
                    int ms = Math.Max(0, (int)left.TotalMilliseconds);
                    // Pooling is turned off because the lock is owned by the session. Disposing
                    // this connection ends the session and drops the lock, rather than returning a
                    // connection that still holds it to the pool.
                    cn = new SqlConnection(new SqlConnectionStringBuilder(cs) { Pooling = false }.ConnectionString);
                    await cn.OpenAsync().ConfigureAwait(false);
                    // The command timeout, in seconds, exceeds the lock wait by 30, so the lock
                    // wait runs out first. With 26000 ms, it is 56 seconds.
                    using (var cmd = new SqlCommand("sp_getapplock", cn) { CommandType = CommandType.StoredProcedure, CommandTimeout = ms / 1000 + 30 })
                    {
                        cmd.Parameters.AddWithValue("@Resource", Resource);
                        cmd.Parameters.AddWithValue("@LockMode", "Exclusive");
                        cmd.Parameters.AddWithValue("@LockOwner", "Session");
                        cmd.Parameters.AddWithValue("@LockTimeout", ms);
                        var rc = cmd.Parameters.Add("@rc", SqlDbType.Int); rc.Direction = ParameterDirection.ReturnValue;
                        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                        // sp_getapplock returns a negative code when the lock is not granted
                        // (timeout, cancel, deadlock or error). Both locks are then let go and
                        // null is returned.
                        if (Convert.ToInt32(rc.Value) < 0) { cn.Dispose(); gate.Release(); return null; }
                    }
                    return new UploadLock { _gate = gate, _cn = cn };
                }
                catch { cn?.Dispose(); gate.Release(); throw; }
            }
            /// <summary>
            /// Releases the database lock and closes its session before releasing the in-process
            /// gate. A second call does nothing because both fields were already cleared.
            /// </summary>
            public void Dispose()
            {
                var cn = _cn; _cn = null;
                // If sp_releaseapplock fails, the error is ignored, because disposing the
                // non-pooled connection ends the session that owns the lock.
                if (cn != null) { try { using (var cmd = new SqlCommand("sp_releaseapplock", cn) { CommandType = CommandType.StoredProcedure }) { cmd.Parameters.AddWithValue("@Resource", Resource); cmd.Parameters.AddWithValue("@LockOwner", "Session"); cmd.ExecuteNonQuery(); } } catch { /* تُحرّر مع الجلسة على أي حال */ } cn.Dispose(); }
                var g = _gate; _gate = null; g?.Release();
            }
        }

        /// <summary>حالة الفاتورة ورمزها لدى الهيئة، وآخر عشر محاولات رفع لها من أرشيف الرفع مع أخطائها وتحذيراتها.</summary>
        public static async Task<InfoResult> InfoAsync(string cs, int iid, int tp, ZatcaData.EnvInfo env)
        {
            // Both the environment label and the simulation flag come from the env passed in, and
            // no environment lookup is made here.
            var res = new VaUpload.InfoResult { Env = env.Env };
            using (var cn = new SqlConnection(cs))
            {
                await cn.OpenAsync().ConfigureAwait(false);
                string apiCol = env.IsSimulation == 1 ? "ApiTest" : "ApiNumber";
                try
                {
                    // If the header cannot be read, the result keeps status 0 and empty strings,
                    // and the archive attempts are still loaded.
                    using (var cmd = new SqlCommand("SELECT TOP 1 ApiCode, VatInvNum, " + apiCol + " AS Api, ISNULL(IsPending, 0) AS IsPending FROM dbo.tblSaleInvoice WHERE IID = @id AND IType = @tp", cn))
                    { cmd.Parameters.AddWithValue("@id", iid); cmd.Parameters.AddWithValue("@tp", tp);
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            if (await r.ReadAsync().ConfigureAwait(false))
                            {
                                res.ApiCode = r["ApiCode"] == DBNull.Value ? "" : Convert.ToString(r["ApiCode"]).Trim();
                                res.VatInvNum = r["VatInvNum"] == DBNull.Value ? "" : Convert.ToString(r["VatInvNum"]).Trim();
                                // The status is computed from the same column pair the list uses:
                                // the environment's code column and IsPending.
                                res.Status = VatPreCheck.StatusOf(r["Api"] == DBNull.Value ? "" : Convert.ToString(r["Api"]), Convert.ToInt32(r["IsPending"]));
                            }
                    }
                }
                catch { }
                string tbl = env.IsSimulation == 1 ? "tblVatInfoSimulation" : "tblVatInfo";
                try
                {
                    bool hasTp, hasId;
                    // Probes for InvTp and Id so the query below adapts to older archive layouts.
                    using (var cmd = new SqlCommand("SELECT COL_LENGTH('dbo." + tbl + "', 'InvTp'), COL_LENGTH('dbo." + tbl + "', 'Id')", cn))
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    { await r.ReadAsync().ConfigureAwait(false); hasTp = !(r[0] is DBNull); hasId = !(r[1] is DBNull); }
                    // Returns the ten newest attempts, ordered by Id when that column exists and
                    // by InvSendDate otherwise. The type filter lets untyped rows (InvTp 0) match
                    // either type, as in AcceptedKeysAsync.
                    using (var cmd = new SqlCommand("SELECT TOP 10 InvSendStatus, InvSendDate, InvMessage, InvSendResult FROM dbo." + tbl + " WHERE InvId = @id" + (hasTp ? " AND (ISNULL(InvTp, 0) = 0 OR InvTp = @tp)" : "") + " ORDER BY " + (hasId ? "Id" : "InvSendDate") + " DESC", cn))
                    { cmd.Parameters.AddWithValue("@id", iid); cmd.Parameters.AddWithValue("@tp", tp);
                        using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                            while (await r.ReadAsync().ConfigureAwait(false))
                            {
                                // Null archive columns become "". The date keeps only its
                                // yyyy-MM-dd part.
                                var at = new Attempt
                                {
                                    Status = r["InvSendStatus"] == DBNull.Value ? "" : Convert.ToString(r["InvSendStatus"]).Trim(),
                                    Date = r["InvSendDate"] == DBNull.Value ? "" : Convert.ToDateTime(r["InvSendDate"]).ToString("yyyy-MM-dd", Inv),
                                    Message = Unbase(r["InvMessage"] == DBNull.Value ? "" : Convert.ToString(r["InvMessage"])),
                                    Errors = new List<string>(), Warnings = new List<string>()
                                };
                                // A decoded or stored "-" is treated as no message.
                                if (at.Message == "-") at.Message = "";
                                // The saved result is decoded the same way as the message, then
                                // parsed for error and warning lines.
                                Messages(Unbase(r["InvSendResult"] == DBNull.Value ? "" : Convert.ToString(r["InvSendResult"])), at);
                                res.Attempts.Add(at);
                            }
                    }
                }
                catch { }
            }
            // Errors in the archive query are swallowed, so the result may hold no attempts.
            return res;
        }
        /// <summary>الرسالة محفوظة بـbase64: نرجعها لنصها، وما لم يكن base64 يبقى كما هو.</summary>
        private static string Unbase(string s)
        {
            // Blank input and "-" come back trimmed as they are. Anything that does not decode as
            // base64 is returned trimmed but otherwise unchanged.
            s = (s ?? "").Trim();
            if (s.Length == 0 || s == "-") return s;
            try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s)); } catch { return s; }
        }
        /// <summary>
        /// One archived send attempt, with its decoded message and the error and warning lines
        /// taken from the saved reply.
        /// </summary>
        public sealed class Attempt { public string Status { get; set; } public string Date { get; set; } public string Message { get; set; }
            public List<string> Errors { get; set; } public List<string> Warnings { get; set; } }
        /// <summary>
        /// Status is the value computed by StatusOf, and Env is the label taken from the
        /// environment.
        /// </summary>
        public sealed class InfoResult { public int Status; public string ApiCode = "", VatInvNum = "", Env = ""; public List<Attempt> Attempts = new List<Attempt>(); }
        /// <summary>أخطاء الهيئة وتحذيراتها (errorMessages / warningMessages) من ردّها المحفوظ بصيغة JSON.</summary>
        private static void Messages(string json, Attempt a)
        {
            // Only text whose first non-blank character is '{' is parsed, so plain text or a JSON
            // array adds nothing.
            if (string.IsNullOrWhiteSpace(json) || json.TrimStart()[0] != '{') return;
            try
            {
                // Descendants also finds errorMessages and warningMessages nested at any depth
                // inside the reply, not only at the top level.
                foreach (var p in Newtonsoft.Json.Linq.JObject.Parse(json).Descendants().OfType<Newtonsoft.Json.Linq.JProperty>())
                {
                    List<string> list = null;
                    if (string.Equals(p.Name, "errorMessages", StringComparison.OrdinalIgnoreCase)) list = a.Errors;
                    else if (string.Equals(p.Name, "warningMessages", StringComparison.OrdinalIgnoreCase)) list = a.Warnings;
                    // Properties with other names, or whose value is not an array, are skipped.
                    if (list == null || !(p.Value is Newtonsoft.Json.Linq.JArray arr)) continue;
                    foreach (var it in arr)
                    {
                        // Each entry becomes "code: message", or just the message when there is no
                        // code. Blank and repeated lines are dropped. A parse error stops the loop
                        // but keeps the lines already added.
                        string code = (string)it["code"] ?? "", msg = (string)it["message"] ?? "";
                        var line = (code.Length > 0 ? code + ": " : "") + msg;
                        if (line.Trim().Length > 0 && !list.Contains(line)) list.Add(line);
                    }
                }
            }
            catch { }
        }
    }
}
