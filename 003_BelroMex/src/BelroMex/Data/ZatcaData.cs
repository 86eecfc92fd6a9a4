/*
 * Reads the company's e-invoicing settings (the Face 208 rows of tblXXInfo) into a dictionary
 * keyed by setting number. It checks one sale or return by running VatPreCheck.Period over that
 * invoice's own day. When that check finds no errors, it builds the invoice as UBL XML,
 * canonicalises and hashes it, and posts it to the clearance or reporting endpoint. The response's
 * status, messages, any cleared copy and its QR are then written in one transaction to the archive
 * table and to the invoice row. Uploads are chained through the archive: the counter is its next
 * Id and the previous hash comes from its last stored signed XML, so the archive is read before
 * the UBL is built.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Visual.Analytics.VatAudit;

namespace BelroMex.Data
{
    /// <summary>
    /// The e-invoicing upload to the tax authority: the environment from the company's settings
    /// (tblXXInfo, Face 208), the pre-upload check of one invoice, and the upload itself as UBL 2.1
    /// to the reporting (simplified) or clearance (standard) API, recorded in the upload archive
    /// and on the invoice.
    /// </summary>
    public static class ZatcaData
    {
        /// <summary>
        /// Invariant culture makes numbers and dates parse and print the same whatever the server's
        /// locale, so 12.5 is always written "12.5" in the XML and never "12,5".
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>Face 208 settings: 97 = 1 turns simulation off (96 = 1 turns it on, which is also the default);
        /// the API address of production and of simulation, the certificate (CSID token) and its secret.</summary>
        public const int NoSimOff = 97, NoApiUrl = 101, NoSimApiUrl = 102, NoCertificate = 103, NoSecret = 104;

        /// <summary>
        /// The environment as EnvOf derives it from the settings: only simulation and whether a
        /// certificate is present; the API address is read again at upload time.
        /// </summary>
        public sealed class EnvInfo
        {
            /// <summary>
            /// "simulation" or "production", always agreeing with IsSimulation and
            /// SessionSimulation, since all three come from the same flag.
            /// </summary>
            public string Env { get; set; }
            /// <summary>1 = the simulation archive (tblVatInfoSimulation) and the invoice column ApiTest.</summary>
            public int IsSimulation { get; set; }
            public bool SessionSimulation { get; set; }
            /// <summary>
            /// True when setting 103 is non-empty after trimming; the secret (104) is not looked at
            /// here.
            /// </summary>
            public bool HasCertificate { get; set; }
        }

        /// <summary>
        /// Shared by the check and the upload. In the check, Status holds the invoice's form digit;
        /// in the upload it holds the authority's status text. ApiNumber is "1" when cleared, "2"
        /// for another accepted status and "3" on failure.
        /// </summary>
        public sealed class UploadResult
        {
            public bool Ok { get; set; }
            public string Status { get; set; }
            public string ApiNumber { get; set; }
            public string VatInvNum { get; set; }
            public string Message { get; set; }
            /// <summary>
            /// Both lists start empty, so Issues and the response's validation results can append
            /// to them without null checks.
            /// </summary>
            public List<string> Warnings { get; set; } = new List<string>();
            public List<string> Errors { get; set; } = new List<string>();
        }

        /// <summary>
        /// Reads every Face 208 row on the caller's open connection. Rows whose number is null or
        /// not positive are dropped, the first row wins when a number repeats, and a null text
        /// becomes "" before trimming.
        /// </summary>
        private static async Task<Dictionary<int, string>> SettingsAsync(SqlConnection cn)
        {
            var d = new Dictionary<int, string>();
            using (var cmd = new SqlCommand("SELECT [No], N_Txt1 FROM dbo.tblXXInfo WHERE Face = 208", cn))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    int no = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0), Inv);
                    if (no > 0 && !d.ContainsKey(no)) d[no] = r.IsDBNull(1) ? "" : Convert.ToString(r.GetValue(1), Inv).Trim();
                }
            return d;
        }

        /// <summary>
        /// A missing setting reads as "", so callers test Length rather than null.
        /// </summary>
        private static string Get(Dictionary<int, string> d, int no) { string v; return d.TryGetValue(no, out v) ? v : ""; }

        private static EnvInfo EnvOf(Dictionary<int, string> d)
        {
            // Simulation is the default, as for a new session; only 97 = 1 turns it off.
            int sim = Get(d, NoSimOff) == "1" ? 0 : 1;
            // Values are already trimmed, so " 1" also turns simulation off, while "yes" or "true"
            // leave it on.
            return new EnvInfo { Env = sim == 1 ? "simulation" : "production", IsSimulation = sim, SessionSimulation = sim == 1, HasCertificate = Get(d, NoCertificate).Length > 0 };
        }

        /// <summary>
        /// Opens its own connection for this single read; the connection is closed when the using
        /// block ends.
        /// </summary>
        public static async Task<EnvInfo> EnvironmentAsync(string cs)
        {
            using (var cn = new SqlConnection(cs))
            {
                await cn.OpenAsync().ConfigureAwait(false);
                return EnvOf(await SettingsAsync(cn).ConfigureAwait(false));
            }
        }

        /// <summary>The invoice's type, date and UUID, or null when it is not a sale or a return.</summary>
        private static async Task<Tuple<int, DateTime, Guid>> HeadAsync(SqlConnection cn, int iid)
        {
            // Only types 22 and 23 that are not soft-deleted are matched; a null IsDelete counts
            // as not deleted.
            using (var cmd = new SqlCommand("SELECT TOP 1 IType, IDate, Guid FROM dbo.tblSaleInvoice WHERE IID = @id AND IType IN (22, 23) AND ISNULL(IsDelete, 0) = 0", cn))
            {
                cmd.Parameters.AddWithValue("@id", iid);
                // When the Guid column is null, a new random Guid is returned; nothing here stores
                // it back, so each call gets a different one for such an invoice.
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    return await r.ReadAsync().ConfigureAwait(false)
                        ? Tuple.Create(Convert.ToInt32(r.GetValue(0), Inv), Convert.ToDateTime(r.GetValue(1), Inv), r.IsDBNull(2) ? Guid.NewGuid() : (Guid)r.GetValue(2))
                        : null;
            }
        }

        /// <summary>
        /// Ok stays false and both lists stay empty; only the message, in the requested language,
        /// is set.
        /// </summary>
        private static UploadResult NotFound(bool ar)
        {
            return new UploadResult { Message = ar ? "الفاتورة غير موجودة أو ليست مبيعاً أو مرتجع مبيع." : "The invoice is not there, or it is not a sale or a sale return." };
        }

        private static void Issues(UploadResult res, IEnumerable<PreIssue> issues)
        {
            // Severity 1 is an error that blocks the upload; every other severity goes to the
            // warnings.
            foreach (var i in issues) (i.Sev == 1 ? res.Errors : res.Warnings).Add(i.Text);
        }

        /// <summary>The invoice's head, check and lines as the upload reads them: the invoice among its day's
        /// invoices, with the seller's issues and its own added to res. Null when it is not a sale or a return.</summary>
        private static async Task<Tuple<Tuple<int, DateTime, Guid>, PreInvoice, PreRaw>> CheckAsync(SqlConnection cn, string cs, int iid, bool ar, UploadResult res)
        {
            // A null head means the invoice is missing, deleted or of another type, and the caller
            // reports not found.
            var head = await HeadAsync(cn, iid).ConfigureAwait(false);
            if (head == null) return null;
            List<PreIssue> seller = null; List<PreRaw> raws = null;
            // Runs the synchronous period check on a thread-pool thread over the half-open range
            // from the invoice's midnight to the next midnight. It passes 0.05m and the current
            // time as given, and gets back the checked invoices, the seller's issues and the raw
            // invoices.
            var all = await Task.Run(() => VatPreCheck.Period(cs, head.Item2.Date, head.Item2.Date.AddDays(1), 0.05m, DateTime.Now, ar, out seller, out raws)).ConfigureAwait(false);
            // all and raws are index-aligned, so the position found in raws also picks this
            // invoice's checked result in all. Matching on both IID and type keeps a sale and a
            // return that share an IID apart.
            int k = raws.FindIndex(x => x.Iid == iid && x.Tp == head.Item1);
            // The head exists but the period check did not list it; this is treated the same as
            // not found.
            if (k < 0) return null;
            // The seller's issues come first, so they lead both lists ahead of the invoice's own.
            Issues(res, seller.Concat(all[k].Issues));
            return Tuple.Create(head, all[k], raws[k]);
        }

        /// <summary>The pre-upload checks of one invoice, the same that stop its upload; Status is its form (1 standard, 2 simplified).</summary>
        public static async Task<UploadResult> CheckInvoiceAsync(string cs, int iid, bool ar)
        {
            var res = new UploadResult();
            using (var cn = new SqlConnection(cs))
            {
                await cn.OpenAsync().ConfigureAwait(false);
                var got = await CheckAsync(cn, cs, iid, ar, res).ConfigureAwait(false);
                if (got == null) return NotFound(ar);
                // Form 1 is a standard invoice and 2 a simplified one; Ubl and the endpoint choice
                // use the same digit.
                res.Status = got.Item2.Form.ToString(Inv);
            }
            // Only errors decide readiness; warnings are returned but never block.
            res.Ok = res.Errors.Count == 0;
            res.Message = res.Ok ? (ar ? "الفاتورة جاهزة للرفع." : "The invoice is ready to upload.")
                                 : (ar ? "في الفاتورة أخطاء تمنع رفعها." : "The invoice has errors that stop its upload.");
            return res;
        }

        /// <summary>Builds the invoice's UBL, sends it, and records the attempt in the archive and on the invoice.</summary>
        public static async Task<UploadResult> UploadInvoiceAsync(int iid, bool simulation, bool ar, string cs)
        {
            var res = new UploadResult();
            using (var cn = new SqlConnection(cs))
            {
                await cn.OpenAsync().ConfigureAwait(false);
                // The upload repeats the same check, so an invoice changed after CheckInvoiceAsync
                // is judged as it now stands.
                var got = await CheckAsync(cn, cs, iid, ar, res).ConfigureAwait(false);
                if (got == null) return NotFound(ar);
                PreInvoice p = got.Item2; PreRaw raw = got.Item3; Guid uuid = got.Item1.Item3;
                // Nothing is sent or recorded; the result keeps Ok false and the check's lists.
                if (res.Errors.Count > 0)
                {
                    res.Message = ar ? "لم تُرسل: عالج أخطاء الفاتورة أولاً." : "Not sent: fix the invoice's errors first.";
                    return res;
                }
                var set = await SettingsAsync(cn).ConfigureAwait(false);
                // The flag picks setting 102 or 101. Trailing slashes are trimmed so appending
                // "/invoices/..." never doubles the slash; the secret may be empty.
                string url = Get(set, simulation ? NoSimApiUrl : NoApiUrl).TrimEnd('/'), cert = Get(set, NoCertificate), secret = Get(set, NoSecret);
                if (url.Length == 0 || cert.Length == 0)
                {
                    res.Message = ar ? "لم تُرسل: عنوان منصة الفوترة أو شهادتها غير محددين في الإعدادات." : "Not sent: the e-invoicing address or certificate is not set in the settings.";
                    return res;
                }
                // Only one of these two literal names can reach the SQL text built below.
                string archive = simulation ? "tblVatInfoSimulation" : "tblVatInfo";
                bool hasTp, hasQr, hasNote;
                // Checked as the upload list's accepted-keys query checks the archive, before anything is sent,
                // so that an accepted invoice is always recorded.
                using (var cmd = new SqlCommand("SELECT OBJECT_ID('dbo." + archive + "','U'), COL_LENGTH('dbo." + archive + "', 'InvTp'), COL_LENGTH('dbo." + archive + "', 'InvQrCode'), COL_LENGTH('dbo.tblSaleInvoice', 'Note')", cn))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    await r.ReadAsync().ConfigureAwait(false);
                    // OBJECT_ID is null when the table is missing, and the upload stops before any
                    // request is made.
                    if (r[0] is DBNull)
                    {
                        res.Message = ar ? "لم تُرسل: جدول أرشيف الرفع " + archive + " غير موجود في القاعدة." : "Not sent: the upload archive " + archive + " is not in the database.";
                        return res;
                    }
                    // COL_LENGTH is null for a missing column. These flags decide which optional
                    // columns RecordAsync writes and whether a return's note is read.
                    hasTp = !(r[1] is DBNull);
                    hasQr = !(r[2] is DBNull);
                    hasNote = !(r[3] is DBNull);
                }
                // Stays "" for sales and when the Note column is missing; Ubl then uses its
                // default reason for a return.
                string note = "";
                if (raw.Tp == 23 && hasNote)
                    using (var cmd = new SqlCommand("SELECT ISNULL(CONVERT(nvarchar(1000), Note), '') FROM dbo.tblSaleInvoice WHERE IID = @id AND IType = 23", cn))
                    {
                        cmd.Parameters.AddWithValue("@id", iid);
                        note = Convert.ToString(await cmd.ExecuteScalarAsync().ConfigureAwait(false), Inv);
                    }
                // icv is the archive's next Id, so an empty archive gives 1. pih is the hash of
                // the canonical form of the last stored signed XML, which is stored as base64 and
                // decoded by Unbase. With no rows, pih is the hash of the single character "0".
                long icv; string pih;
                using (var cmd = new SqlCommand("SELECT ISNULL(MAX(Id), 0) + 1, (SELECT TOP 1 CONVERT(varchar(max), InvXmlSign) FROM dbo." + archive + " ORDER BY Id DESC) FROM dbo." + archive, cn))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    await r.ReadAsync().ConfigureAwait(false);
                    icv = Convert.ToInt64(r.GetValue(0), Inv);
                    pih = Hash(r.IsDBNull(1) ? Encoding.UTF8.GetBytes("0") : Canonical(Unbase(r.GetString(1))));
                }
                // The UBL is serialised without indentation and then canonicalised; these exact
                // bytes are both hashed and sent, and are kept as the signed copy unless the
                // authority returns its own.
                byte[] bytes = Canonical(Ubl(raw, p, SellerOf(set), uuid, icv, pih, note).ToString(SaveOptions.DisableFormatting));
                // A standard invoice goes to the clearance endpoint and a simplified one to the
                // reporting endpoint.
                bool standard = p.Form == 1;
                // signed starts as the sent bytes as text. qr stays null unless a cleared copy
                // carrying a QR reference comes back.
                string body, status, signed = Encoding.UTF8.GetString(bytes), qr = null;
                int code;
                try
                {
                    // A 60-second timeout. A timeout surfaces as TaskCanceledException and is
                    // caught below.
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                    using (var req = new HttpRequestMessage(HttpMethod.Post, url + (standard ? "/invoices/clearance/single" : "/invoices/reporting/single")))
                    {
                        // Basic authentication with the certificate token as user and the secret
                        // as password, that is base64 of "cert:secret".
                        req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(cert + ":" + secret)));
                        req.Headers.Add("Accept-Version", "V2");
                        req.Headers.Add("Accept-Language", ar ? "ar" : "en");
                        // Only clearance requests carry Clearance-Status.
                        if (standard) req.Headers.Add("Clearance-Status", "1");
                        // The JSON body holds the base64 SHA-256 of the same canonical bytes, the
                        // invoice UUID, and the bytes themselves as base64.
                        req.Content = new StringContent(new JObject { ["invoiceHash"] = Hash(bytes), ["uuid"] = uuid.ToString(), ["invoice"] = Convert.ToBase64String(bytes) }.ToString(), Encoding.UTF8, "application/json");
                        using (var resp = await http.SendAsync(req).ConfigureAwait(false))
                        {
                            // HttpClient does not throw on 4xx or 5xx, so the code and body are
                            // kept for working out the status.
                            code = (int)resp.StatusCode;
                            body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        }
                    }
                    JObject j = null;
                    // A body that is not JSON leaves j null; the status then comes from the HTTP
                    // code alone.
                    try { j = JObject.Parse(body); } catch (Exception) { }
                    status = (string)j?[standard ? "clearanceStatus" : "reportingStatus"] ?? "";
                    // A 409 with no status in the body is read as already accepted earlier, so
                    // such a retry ends as a success.
                    if (code == 409 && status.Length == 0) status = standard ? "CLEARED_SUCCESSFULLY_EARLIER" : "REPORTED_SUCCESSFULLY_EARLIER";
                    // The cleared copy is base64; Unbase decodes it, or keeps the text as it is
                    // when it is not base64. The QR is then read from that copy.
                    if (j?["clearedInvoice"] != null) { signed = Unbase((string)j["clearedInvoice"]); qr = Qr(signed); }
                    var vr = j?["validationResults"];
                    if (vr != null)
                    {
                        // Each entry's "message" field is used, or the entry's whole JSON text
                        // when that field is absent.
                        res.Errors.AddRange((vr["errorMessages"] ?? new JArray()).Select(m => (string)m["message"] ?? m.ToString()));
                        res.Warnings.AddRange((vr["warningMessages"] ?? new JArray()).Select(m => (string)m["message"] ?? m.ToString()));
                    }
                    // When no status came back, a 2xx code gives "CLEARED" or "REPORTED" by form;
                    // for example a 400 gives "ERROR 400".
                    if (status.Length == 0) status = code >= 200 && code < 300 ? (standard ? "CLEARED" : "REPORTED") : "ERROR " + code.ToString(Inv);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    status = "ERROR"; body = ex.Message;
                    res.Errors.Add(ex.Message);
                }
                // Prefix match, case-insensitive: CLEARED, REPORTED and the *_SUCCESSFULLY_EARLIER
                // statuses all succeed. "ERROR ..." and any status starting otherwise fail.
                res.Ok = status.StartsWith("CLEARED", StringComparison.OrdinalIgnoreCase) || status.StartsWith("REPORTED", StringComparison.OrdinalIgnoreCase);
                res.Status = status;
                // "1" when VatAuditIndex.HeaderCode maps the status to "CLEARED", "2" for any
                // other accepted status, "3" on failure.
                res.ApiNumber = res.Ok ? VatAuditIndex.HeaderCode(status) == "CLEARED" ? "1" : "2" : "3";
                res.VatInvNum = res.Ok ? raw.Num : "";
                // On failure, the first error, if any, follows the status after a dash.
                res.Message = res.Ok ? (ar ? "قبلتها المنصة: " : "Accepted: ") + status
                                     : (ar ? "لم تقبلها المنصة: " : "Not accepted: ") + status + (res.Errors.Count > 0 ? " — " + res.Errors[0] : "");
                // Both accepted and failed attempts are recorded on the same open connection.
                await RecordAsync(cn, archive, simulation, hasTp, hasQr, raw, res, body, signed, qr).ConfigureAwait(false);
            }
            return res;
        }

        /// <summary>Records the attempt in the archive, with the QR of a cleared invoice where the archive has InvQrCode.</summary>
        private static async Task RecordAsync(SqlConnection cn, string archive, bool simulation, bool hasTp, bool hasQr, PreRaw raw, UploadResult res, string body, string signed, string qr)
        {
            // The QR is written only when the archive has the column and a cleared copy carried
            // one.
            bool withQr = hasQr && !string.IsNullOrEmpty(qr);
            // The insert and the update commit together. If the batch throws, the transaction is
            // disposed without Commit and both are rolled back.
            using (var tr = cn.BeginTransaction())
            {
                // One batch: the archive insert, then the invoice update. Simulation writes
                // ApiTest and production ApiNumber; ApiCode and VatInvNum are set only on success.
                // @tp is always bound because the update's WHERE uses it, even when the archive
                // has no InvTp.
                using (var cmd = new SqlCommand("INSERT INTO dbo." + archive + " (InvId, " + (hasTp ? "InvTp, " : "") + "InvSendStatus, InvSendDate, InvMessage, InvSendResult, InvXmlSign" + (withQr ? ", InvQrCode" : "") +
                    ") VALUES (@id, " + (hasTp ? "@tp, " : "") + "@st, GETDATE(), @m, @r, @x" + (withQr ? ", @q" : "") + "); " +
                    "UPDATE dbo.tblSaleInvoice SET " + (simulation ? "ApiTest" : "ApiNumber") + " = @n" + (res.Ok ? ", ApiCode = @c, VatInvNum = @v" : "") + " WHERE IID = @id AND IType = @tp", cn, tr))
                {
                    cmd.Parameters.AddWithValue("@id", raw.Iid);
                    cmd.Parameters.AddWithValue("@tp", raw.Tp);
                    // The status is cut to its first 40 characters.
                    cmd.Parameters.AddWithValue("@st", res.Status.Length > 40 ? res.Status.Substring(0, 40) : res.Status);
                    // Text columns hold base64 of UTF-8, so Arabic messages and raw responses are
                    // stored unchanged; an empty message becomes "-".
                    cmd.Parameters.AddWithValue("@m", Convert.ToBase64String(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(res.Message) ? "-" : res.Message)));
                    cmd.Parameters.AddWithValue("@r", Convert.ToBase64String(Encoding.UTF8.GetBytes(body ?? "")));
                    // The next upload decodes this value with Unbase to compute its PIH, so the
                    // stored form must stay base64 of the XML.
                    cmd.Parameters.AddWithValue("@x", Convert.ToBase64String(Encoding.UTF8.GetBytes(signed)));
                    cmd.Parameters.AddWithValue("@n", res.ApiNumber);
                    // Always bound, though the SQL refers to it only when Ok.
                    cmd.Parameters.AddWithValue("@c", VatAuditIndex.HeaderCode(res.Status));
                    cmd.Parameters.AddWithValue("@v", res.VatInvNum ?? "");
                    if (withQr) cmd.Parameters.AddWithValue("@q", qr);
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                tr.Commit();
            }
        }

        /// <summary>The seller as the pre-upload check reads it: 1 name, 3 VAT number, 7 street, 14 building, 16 district, 17 city, 18 postal code, 19 country.</summary>
        private static PreSeller SellerOf(Dictionary<int, string> d)
        {
            // Missing settings give empty strings; Party fills in only the country, as "SA".
            return new PreSeller { Name = Get(d, 1), Trn = Get(d, 3), Street = Get(d, 7), Building = Get(d, 14), District = Get(d, 16), City = Get(d, 17), Postal = Get(d, 18), Country = Get(d, 19) };
        }

        /// <summary>
        /// Base64 of SHA-256, used both for the request's invoiceHash and for the PIH chain.
        /// </summary>
        internal static string Hash(byte[] data) { using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(data)); }

        /// <summary>
        /// Accepts both stored base64 and plain XML: text that is not base64 is returned unchanged.
        /// </summary>
        private static string Unbase(string s)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(s.Trim())); } catch (FormatException) { return s; }
        }

        static readonly XNamespace Ns = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        static readonly XNamespace Ext = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";

        /// <summary>
        /// Matches a direct child AdditionalDocumentReference whose ID is exactly "QR".
        /// </summary>
        private static bool IsQr(XElement e) { return e.Name == Cac + "AdditionalDocumentReference" && (string)e.Element(Cbc + "ID") == "QR"; }

        /// <summary>
        /// The invoice's canonical form (C14N), the bytes that are hashed and sent, without the parts the
        /// authority adds to a cleared copy (ext:UBLExtensions, cac:Signature and the QR reference).
        /// </summary>
        internal static byte[] Canonical(string xml)
        {
            // Whitespace is preserved because the hash depends on every byte of the canonical
            // output.
            var d = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
            // Only top-level children are removed, so a returned cleared copy is reduced to the
            // same parts as an unsigned invoice before it is hashed for the next PIH.
            d.Root.Elements().Where(e => e.Name == Ext + "UBLExtensions" || e.Name == Cac + "Signature" || IsQr(e)).Remove();
            var x = new XmlDocument { PreserveWhitespace = true };
            // XmlDsigC14NTransform takes an XmlDocument. Its default constructor drops comments,
            // and canonical output has no XML declaration.
            using (var rd = d.CreateReader()) x.Load(rd);
            var c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(x);
            using (var o = (Stream)c14n.GetOutput(typeof(Stream)))
            using (var ms = new MemoryStream()) { o.CopyTo(ms); return ms.ToArray(); }
        }

        /// <summary>The QR that a cleared invoice carries, or null.</summary>
        private static string Qr(string xml)
        {
            // Returns the text of the first EmbeddedDocumentBinaryObject under the first QR
            // reference. It returns null when there is none or when the XML does not parse.
            try { return (string)XDocument.Parse(xml).Root.Elements().FirstOrDefault(IsQr)?.Descendants(Cbc + "EmbeddedDocumentBinaryObject").FirstOrDefault(); }
            catch (XmlException) { return null; }
        }

        private static XElement Category(string name, double rate)
        {
            // A positive rate is category S, otherwise Z. The percent prints with at most two
            // decimals: 15 prints as "15", 2.5 as "2.5" and 0 as "0".
            return new XElement(Cac + name, new XElement(Cbc + "ID", rate > 0 ? "S" : "Z"), new XElement(Cbc + "Percent", rate.ToString("0.##", Inv)),
                new XElement(Cac + "TaxScheme", new XElement(Cbc + "ID", "VAT")));
        }

        /// <summary>
        /// Always two decimals with currency SAR, for example 1234.5 prints as "1234.50".
        /// </summary>
        private static XElement Amount(string name, double v) { return new XElement(Cbc + name, new XAttribute("currencyID", "SAR"), v.ToString("0.00", Inv)); }

        /// <summary>
        /// An empty country becomes "SA"; the customer party is always passed "SA".
        /// </summary>
        private static XElement Party(string role, string name, string trn, string street, string building, string district, string city, string postal, string country)
        {
            return new XElement(Cac + role, new XElement(Cac + "Party",
                new XElement(Cac + "PostalAddress", new XElement(Cbc + "StreetName", street), new XElement(Cbc + "BuildingNumber", building),
                    new XElement(Cbc + "CitySubdivisionName", district), new XElement(Cbc + "CityName", city), new XElement(Cbc + "PostalZone", postal),
                    new XElement(Cac + "Country", new XElement(Cbc + "IdentificationCode", string.IsNullOrEmpty(country) ? "SA" : country))),
                new XElement(Cac + "PartyTaxScheme", new XElement(Cbc + "CompanyID", trn), new XElement(Cac + "TaxScheme", new XElement(Cbc + "ID", "VAT"))),
                new XElement(Cac + "PartyLegalEntity", new XElement(Cbc + "RegistrationName", name))));
        }

        /// <summary>
        /// The invoice as UBL 2.1: a sale is type 388 and a return 381 with its original in the
        /// billing reference; name 0100000 is a standard invoice and 0200000 a simplified one. The
        /// lines are read as the pre-upload check reads them, so the totals are its own. A return
        /// carries the reason for its issue: its note, else "Return of goods".
        /// </summary>
        internal static XDocument Ubl(PreRaw r, PreInvoice p, PreSeller s, Guid uuid, long icv, string pih, string note)
        {
            // Prices are VAT-inclusive when that reading's tax is the closer to the booked tax.
            double boot = 0, disc = 0;
            // The price less both percentage discounts: price 100 with Dis 10 and Dis2 5 gives 85.
            // A sum of discounts that is not positive leaves the price as it is.
            Func<PreLine, double> after = l => l.Price - (l.Dis + l.Dis2 > 0 ? l.Price * (l.Dis + l.Dis2) / 100.0 : 0);
            // boot is the tax if prices exclude VAT, and disc is the tax contained in prices that
            // include it. For one line at 115, quantity 1 and rate 15, boot is 17.25 and disc is
            // 15.
            foreach (var l in r.Lines) { boot += after(l) * l.Quant * l.Rate / 100.0; disc += after(l) * l.Quant * l.Rate / (100.0 + l.Rate); }
            // With a booked tax of 15, disc is closer and prices are read as inclusive; a tie
            // reads them as exclusive.
            bool incl = Math.Abs(disc - r.HeaderTax) < Math.Abs(boot - r.HeaderTax);
            var rows = r.Lines.Select(l =>
            {
                // Inclusive prices are brought back to net: 115 / 1.15 gives 100.
                double unit = incl ? after(l) / (1.0 + l.Rate / 100.0) : after(l);
                // The net is rounded half away from zero, and the tax is taken from that rounded
                // net: net 100 at rate 15 gives tax 15.
                double net = Math.Round(l.Quant * unit, 2, MidpointRounding.AwayFromZero);
                return new { l, unit, net, tax = Math.Round(net * l.Rate / 100.0, 2, MidpointRounding.AwayFromZero) };
            }).ToList();
            // Line IDs start at 1. The quantity keeps up to six decimals, RoundingAmount is net
            // plus tax, and the unit price is rounded to two decimals.
            var lines = rows.Select((x, i) => new XElement(Cac + "InvoiceLine", new XElement(Cbc + "ID", i + 1),
                    new XElement(Cbc + "InvoicedQuantity", new XAttribute("unitCode", "PCE"), x.l.Quant.ToString("0.######", Inv)),
                    Amount("LineExtensionAmount", x.net),
                    new XElement(Cac + "TaxTotal", Amount("TaxAmount", x.tax), Amount("RoundingAmount", x.net + x.tax)),
                    new XElement(Cac + "Item", new XElement(Cbc + "Name", x.l.Name), Category("ClassifiedTaxCategory", x.l.Rate)),
                    new XElement(Cac + "Price", Amount("PriceAmount", Math.Round(x.unit, 2, MidpointRounding.AwayFromZero))))).ToList();
            // The VAT breakdown: one subtotal per rate of the lines, its tax worked out from its
            // taxable amount, as the pre-upload check works out the tax that goes up.
            var breakdown = rows.GroupBy(x => x.l.Rate).Select(g => new XElement(Cac + "TaxSubtotal", Amount("TaxableAmount", g.Sum(x => x.net)),
                Amount("TaxAmount", Math.Round(g.Sum(x => x.net) * g.Key / 100.0, 2, MidpointRounding.AwayFromZero)), Category("TaxCategory", g.Key))).ToList();
            // The header totals come from the pre-upload check's upload figures, while the lines
            // and the breakdown are computed here.
            double net0 = (double)p.UploadNet, vat0 = (double)p.UploadTax;
            // Null children, the billing reference and the payment means of a sale, are skipped by
            // XElement. The issue time falls back to 00:00:00 when TryTime cannot read it.
            var doc = new XElement(Ns + "Invoice", new XAttribute(XNamespace.Xmlns + "cac", Cac), new XAttribute(XNamespace.Xmlns + "cbc", Cbc),
                new XElement(Cbc + "ProfileID", "reporting:1.0"),
                new XElement(Cbc + "ID", r.Num),
                new XElement(Cbc + "UUID", uuid.ToString()),
                new XElement(Cbc + "IssueDate", r.Date.ToString("yyyy-MM-dd", Inv)),
                new XElement(Cbc + "IssueTime", VatPreCheck.TryTime(r.Time, out var t) ? t.ToString("hh\\:mm\\:ss", Inv) : "00:00:00"),
                new XElement(Cbc + "InvoiceTypeCode", new XAttribute("name", p.Form == 1 ? "0100000" : "0200000"), r.Tp == 23 ? "381" : "388"),
                new XElement(Cbc + "DocumentCurrencyCode", "SAR"),
                new XElement(Cbc + "TaxCurrencyCode", "SAR"),
                r.Tp == 23 && r.Orig != null ? new XElement(Cac + "BillingReference", new XElement(Cac + "InvoiceDocumentReference", new XElement(Cbc + "ID", r.Orig.Num))) : null,
                new XElement(Cac + "AdditionalDocumentReference", new XElement(Cbc + "ID", "ICV"), new XElement(Cbc + "UUID", icv.ToString(Inv))),
                new XElement(Cac + "AdditionalDocumentReference", new XElement(Cbc + "ID", "PIH"),
                    new XElement(Cac + "Attachment", new XElement(Cbc + "EmbeddedDocumentBinaryObject", new XAttribute("mimeCode", "text/plain"), pih))),
                Party("AccountingSupplierParty", s.Name, s.Trn, s.Street, s.Building, s.District, s.City, s.Postal, s.Country),
                Party("AccountingCustomerParty", r.CsName, r.CsTaxNum, r.VStreet, r.VBuildNo, r.VDistrict, r.VCity, r.VPoBox, "SA"),
                r.Tp == 23 ? new XElement(Cac + "PaymentMeans", new XElement(Cbc + "PaymentMeansCode", "1"),
                    new XElement(Cbc + "InstructionNote", string.IsNullOrWhiteSpace(note) ? "Return of goods" : note.Trim())) : null,
                new XElement(Cac + "TaxTotal", Amount("TaxAmount", vat0), breakdown),
                new XElement(Cac + "LegalMonetaryTotal", Amount("LineExtensionAmount", net0), Amount("TaxExclusiveAmount", net0),
                    Amount("TaxInclusiveAmount", net0 + vat0), Amount("PayableAmount", net0 + vat0)),
                lines);
            // The declaration does not reach the sent bytes: ToString omits it and
            // canonicalisation drops it.
            return new XDocument(new XDeclaration("1.0", "UTF-8", null), doc);
        }
    }
}
