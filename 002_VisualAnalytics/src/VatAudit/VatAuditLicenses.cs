/*
 * Keeps an auditor-licence registry in a master SQL Server database and decides whether a caller
 * may use the VAT audit module for the VAT number found in a data database. Ensure creates or
 * extends the licence and device tables. Probe finds which later-added columns exist, so Find,
 * ForTenant and ForOwner build a SELECT whose column positions match Read. Evaluate passes the
 * result of ReadTrns, which picks a primary VAT number from settings and the invoice archive, to
 * Judge, which checks the licences, the owner, the status, the dates and the device seats through
 * RefuseDevice. Activate and PendingFor work from an owner's bound VAT number, Request records or
 * updates a pending subscription request, and LocalOnly grants access with no licence lookup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Visual.Analytics.VatAudit
{
    /// <summary>
    /// Holds no mutable state. Most public methods open their own connections from the connection
    /// strings they receive, while SettingsTrn and PrimaryTrn use a connection the caller has
    /// already opened.
    /// </summary>
    public static class VatAuditLicenses
    {
        /// <summary>
        /// Name of the licence table. The SQL text in this class spells dbo.VatAuditLicenses out
        /// directly instead of using this constant.
        /// </summary>
        public const string Table = "VatAuditLicenses";

        /// <summary>
        /// Schema script that can run again and again: each CREATE, ADD COLUMN and index step is
        /// guarded, so a run changes only a database that lacks that piece. It drops any unique
        /// constraint on VatNumber and creates a plain index in its place, so several rows may
        /// share one VAT number, one per owner. Device rows are deleted with their licence, and
        /// each DeviceId may appear once per licence.
        /// </summary>
        public const string Ddl = @"
IF OBJECT_ID(N'dbo.VatAuditLicenses', N'U') IS NULL
CREATE TABLE dbo.VatAuditLicenses(
    Id           int IDENTITY(1,1) NOT NULL CONSTRAINT PK_VatAuditLicenses PRIMARY KEY,
    VatNumber    varchar(20)    NOT NULL,
    Company      nvarchar(200)  NULL,
    TenantSlug   nvarchar(100)  NULL,
    StartDate    date           NULL,
    ExpiryDate   date           NULL,
    IsActive     bit            NOT NULL CONSTRAINT DF_VatAuditLicenses_Active DEFAULT 1,
    Source       tinyint        NOT NULL CONSTRAINT DF_VatAuditLicenses_Source DEFAULT 1,
    Note         nvarchar(400)  NULL,
    CreatedAt    datetime       NOT NULL CONSTRAINT DF_VatAuditLicenses_Created DEFAULT GETUTCDATE(),
    CreatedBy    nvarchar(100)  NULL,
    UpdatedAt    datetime       NULL,
    UpdatedBy    nvarchar(100)  NULL,
    LastSeenAt   datetime       NULL,
    LastSeenFrom nvarchar(200)  NULL);
IF COL_LENGTH(N'dbo.VatAuditLicenses', N'DeskKey') IS NULL
    ALTER TABLE dbo.VatAuditLicenses ADD DeskKey nvarchar(100) NULL;
IF COL_LENGTH(N'dbo.VatAuditLicenses', N'Trial') IS NULL
    ALTER TABLE dbo.VatAuditLicenses ADD Trial int NULL;
IF COL_LENGTH(N'dbo.VatAuditLicenses', N'PlanKind') IS NULL
    ALTER TABLE dbo.VatAuditLicenses ADD PlanKind tinyint NULL;
IF COL_LENGTH(N'dbo.VatAuditLicenses', N'ReturnFrom') IS NULL
    ALTER TABLE dbo.VatAuditLicenses ADD ReturnFrom date NULL;
IF COL_LENGTH(N'dbo.VatAuditLicenses', N'ReturnTo') IS NULL
    ALTER TABLE dbo.VatAuditLicenses ADD ReturnTo date NULL;
IF COL_LENGTH(N'dbo.VatAuditLicenses', N'Stages') IS NULL
    ALTER TABLE dbo.VatAuditLicenses ADD Stages int NULL;
IF COL_LENGTH(N'dbo.VatAuditLicenses', N'ReqName') IS NULL
    ALTER TABLE dbo.VatAuditLicenses ADD ReqName nvarchar(150) NULL;
IF COL_LENGTH(N'dbo.VatAuditLicenses', N'ReqPhone') IS NULL
    ALTER TABLE dbo.VatAuditLicenses ADD ReqPhone varchar(30) NULL;
IF EXISTS (SELECT 1 FROM sys.key_constraints WHERE name = N'UQ_VatAuditLicenses_Vat' AND parent_object_id = OBJECT_ID(N'dbo.VatAuditLicenses'))
    ALTER TABLE dbo.VatAuditLicenses DROP CONSTRAINT UQ_VatAuditLicenses_Vat;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VatAuditLicenses_Vat' AND object_id = OBJECT_ID(N'dbo.VatAuditLicenses'))
    CREATE INDEX IX_VatAuditLicenses_Vat ON dbo.VatAuditLicenses(VatNumber);
IF COL_LENGTH(N'dbo.VatAuditLicenses', N'MaxDevices') IS NULL
    ALTER TABLE dbo.VatAuditLicenses ADD MaxDevices int NULL;
IF OBJECT_ID(N'dbo.VatAuditDevices', N'U') IS NULL
CREATE TABLE dbo.VatAuditDevices(
    Id           int IDENTITY(1,1) NOT NULL CONSTRAINT PK_VatAuditDevices PRIMARY KEY,
    LicenseId    int            NOT NULL CONSTRAINT FK_VatAuditDevices_License REFERENCES dbo.VatAuditLicenses(Id) ON DELETE CASCADE,
    DeviceId     nvarchar(100)  NOT NULL,
    Platform     varchar(20)    NULL,
    DeviceName   nvarchar(150)  NULL,
    IsActive     bit            NOT NULL CONSTRAINT DF_VatAuditDevices_Active DEFAULT 1,
    CreatedAt    datetime       NOT NULL CONSTRAINT DF_VatAuditDevices_Created DEFAULT GETUTCDATE(),
    LastSeenAt   datetime       NULL,
    LastSeenFrom nvarchar(200)  NULL,
    CONSTRAINT UQ_VatAuditDevices_Device UNIQUE (LicenseId, DeviceId));";

        /// <summary>
        /// Source value that Request writes on the rows it inserts, and that it requires when it
        /// updates an existing pending row.
        /// </summary>
        public const int SourceRequest = 4;

        public const int SourceRequestDone = 5;

        /// <summary>
        /// The eleven base columns, in the order Read expects for ordinals 0 to 10. Late appends
        /// ordinals 11 to 17 after them, so reordering either list breaks Read.
        /// </summary>
        const string Cols =
            "Id, VatNumber, Company, TenantSlug, StartDate, ExpiryDate, "
            + "IsActive, Source, Note, LastSeenAt, LastSeenFrom";

        /// <summary>
        /// Status codes that DeviceSql returns in its first column, which must stay equal to the
        /// literals in that script. The stored IsActive bit gives 0 (inactive) or 1 (active), the
        /// insert branch sets 2 and the full branch sets 3.
        /// </summary>
        const int DevStopped = 0;

        const int DevActive = 1;

        const int DevNew = 2;

        /// <summary>
        /// Seat limit reached: the device was not registered, so RefuseDevice refuses it.
        /// </summary>
        const int DevFull = 3;

        const string DeviceSql = @"
SET XACT_ABORT ON;
BEGIN TRAN;
DECLARE @st int = NULL, @n int = 0;
SELECT @st = CAST(IsActive AS int) FROM dbo.VatAuditDevices WITH (UPDLOCK, HOLDLOCK) WHERE LicenseId = @l AND DeviceId = @d;
IF @st IS NULL
BEGIN
    SELECT @n = COUNT(*) FROM dbo.VatAuditDevices WITH (UPDLOCK, HOLDLOCK) WHERE LicenseId = @l AND IsActive = 1;
    IF @max IS NULL OR @n < @max
    BEGIN
        INSERT dbo.VatAuditDevices (LicenseId, DeviceId, Platform, DeviceName, LastSeenAt, LastSeenFrom) VALUES (@l, @d, @p, @nm, GETUTCDATE(), @f);
        SELECT @st = 2, @n = @n + 1;
    END
    ELSE SET @st = 3;
END
ELSE
BEGIN
    IF @st = 1
        UPDATE dbo.VatAuditDevices SET LastSeenAt = GETUTCDATE(), LastSeenFrom = @f, Platform = ISNULL(@p, Platform), DeviceName = ISNULL(@nm, DeviceName)
         WHERE LicenseId = @l AND DeviceId = @d
           AND (LastSeenAt IS NULL OR LastSeenAt < DATEADD(HOUR, -1, GETUTCDATE()) OR ISNULL(LastSeenFrom, N'') <> ISNULL(@f, N'') OR ISNULL(DeviceName, N'') <> ISNULL(@nm, N''));
    SELECT @n = COUNT(*) FROM dbo.VatAuditDevices WHERE LicenseId = @l AND IsActive = 1;
END
COMMIT;
SELECT @st, @n;";

        /// <summary>
        /// Marks the result as waiting for an administrator and sets both messages. It does not set
        /// Allowed itself, so the caller's value stands.
        /// </summary>
        static VatLicenseCheck RefusePending(VatLicenseCheck res, string vat)
        {
            res.Pending = true;
            res.ReasonAr = "طلب اشتراك المدقق للرقم الضريبي " + vat + " مُرسل، وبانتظار تفعيله من الإدارة. بعد التفعيل يعمل التطبيق.";
            res.ReasonEn = "The auditor subscription request for VAT number " + vat + " was sent and is waiting for the administration to activate it. Once activated, the app works.";
            return res;
        }

        /// <summary>
        /// Builds the tail of the SELECT list so that ordinals 11 to 17 always exist: a missing
        /// column is replaced by a typed NULL alias. Example: with only DeskKey and Trial present,
        /// the text adds DeskKey, Trial and then five NULL casts, so Read sees null for PlanKind
        /// through MaxDevices.
        /// </summary>
        static string Late(bool desk, bool trial, bool plan, bool stages, bool devices)
            => (desk ? ", DeskKey" : ", CAST(NULL AS nvarchar(100)) AS DeskKey")
             + (trial ? ", Trial" : ", CAST(NULL AS int) AS Trial")
             + (plan ? ", PlanKind, ReturnFrom, ReturnTo" : ", CAST(NULL AS tinyint) AS PlanKind, CAST(NULL AS date) AS ReturnFrom, CAST(NULL AS date) AS ReturnTo")
             + (stages ? ", Stages" : ", CAST(NULL AS int) AS Stages")
             + (devices ? ", MaxDevices" : ", CAST(NULL AS int) AS MaxDevices");

        /// <summary>
        /// Can be called repeatedly, because every step in Ddl checks before it changes anything.
        /// Request calls it before each write, and RefuseDevice calls it when the device table is
        /// missing.
        /// </summary>
        public static void Ensure(string masterCs)
        {
            using (var cn = new SqlConnection(masterCs))
            {
                cn.Open();
                using (var cmd = new SqlCommand(Ddl, cn)) { cmd.CommandTimeout = 60; cmd.ExecuteNonQuery(); }
            }
        }

        /// <summary>
        /// Maps one row of Cols plus Late by ordinal. A NULL VatNumber becomes an empty string, a
        /// NULL IsActive becomes false and a NULL Source becomes 1. The FieldCount checks let a
        /// reader with fewer than 18 columns still map, leaving the late fields null.
        /// Convert.ToInt32 handles the tinyint columns, which the reader returns as byte.
        /// </summary>
        static VatLicense Read(SqlDataReader r) => new VatLicense
        {
            Id           = r.GetInt32(0),
            VatNumber    = r.IsDBNull(1) ? "" : r.GetString(1),
            Company      = r.IsDBNull(2) ? null : r.GetString(2),
            TenantSlug   = r.IsDBNull(3) ? null : r.GetString(3),
            StartDate    = r.IsDBNull(4) ? (DateTime?)null : r.GetDateTime(4),
            ExpiryDate   = r.IsDBNull(5) ? (DateTime?)null : r.GetDateTime(5),
            IsActive     = !r.IsDBNull(6) && r.GetBoolean(6),
            Source       = r.IsDBNull(7) ? 1 : Convert.ToInt32(r.GetValue(7)),
            Note         = r.IsDBNull(8) ? null : r.GetString(8),
            LastSeenAt   = r.IsDBNull(9) ? (DateTime?)null : r.GetDateTime(9),
            LastSeenFrom = r.IsDBNull(10) ? null : r.GetString(10),
            DeskKey      = r.FieldCount > 11 && !r.IsDBNull(11) ? r.GetString(11) : null,
            Trial        = r.FieldCount > 12 && !r.IsDBNull(12) ? (int?)Convert.ToInt32(r.GetValue(12)) : null,
            PlanKind     = r.FieldCount > 13 && !r.IsDBNull(13) ? (int?)Convert.ToInt32(r.GetValue(13)) : null,
            ReturnFrom   = r.FieldCount > 14 && !r.IsDBNull(14) ? (DateTime?)r.GetDateTime(14) : null,
            ReturnTo     = r.FieldCount > 15 && !r.IsDBNull(15) ? (DateTime?)r.GetDateTime(15) : null,
            Stages       = r.FieldCount > 16 && !r.IsDBNull(16) ? (int?)Convert.ToInt32(r.GetValue(16)) : null,
            MaxDevices   = r.FieldCount > 17 && !r.IsDBNull(17) ? (int?)Convert.ToInt32(r.GetValue(17)) : null,
        };

        /// <summary>
        /// Makes one round trip that returns OBJECT_ID and COL_LENGTH values, each of which is NULL
        /// when its table or column does not exist.
        /// </summary>
        static void Probe(SqlConnection cn, out bool table, out bool desk, out string late)
        {
            using (var cmd = new SqlCommand(
                @"SELECT OBJECT_ID(N'dbo.VatAuditLicenses', N'U'), COL_LENGTH(N'dbo.VatAuditLicenses', N'DeskKey'), COL_LENGTH(N'dbo.VatAuditLicenses', N'Trial'),
                         COL_LENGTH(N'dbo.VatAuditLicenses', N'PlanKind'), COL_LENGTH(N'dbo.VatAuditLicenses', N'ReturnFrom'), COL_LENGTH(N'dbo.VatAuditLicenses', N'ReturnTo'),
                         COL_LENGTH(N'dbo.VatAuditLicenses', N'Stages'), COL_LENGTH(N'dbo.VatAuditLicenses', N'MaxDevices')", cn))
            { cmd.CommandTimeout = 30;
                using (var r = cmd.ExecuteReader())
                {
                    // table is false when the licence table is missing. Callers then return an
                    // empty list instead of querying it.
                    table = r.Read() && !r.IsDBNull(0);
                    desk = table && !r.IsDBNull(1);
                    // plan needs all three of PlanKind, ReturnFrom and ReturnTo, because Late adds
                    // them as one group. If any of them is missing, all three read as NULL.
                    bool trial = table && !r.IsDBNull(2), plan = table && !r.IsDBNull(3) && !r.IsDBNull(4) && !r.IsDBNull(5), stages = table && !r.IsDBNull(6), devices = table && !r.IsDBNull(7);
                    late = Late(desk, trial, plan, stages, devices);
                }
            }
        }

        /// <summary>
        /// Looks up licence rows for up to 50 distinct normalized VAT numbers, whoever owns them.
        /// </summary>
        public static List<VatLicense> Find(string masterCs, IEnumerable<string> trns)
        {
            var list = new List<VatLicense>();
            // Entries that normalize to an empty string are dropped, and duplicates are removed
            // before Take(50) caps the number of IN parameters. So 60 inputs that normalize to 40
            // distinct values all get through.
            var keys = trns.Select(VatTrn.Normalize).Where(t => t.Length > 0).Distinct().Take(50).ToList();
            // With no usable keys, the method returns before it opens a connection.
            if (keys.Count == 0) return list;

            using (var cn = new SqlConnection(masterCs))
            {
                cn.Open();
                Probe(cn, out bool table, out bool desk, out string late);
                if (!table) return list;

                using (var cmd = new SqlCommand { Connection = cn, CommandTimeout = 30 })
                {
                    var ps = new List<string>();
                    // Each value gets its own parameter (@v0, @v1, and so on), so only parameter
                    // names enter the SQL text.
                    for (int i = 0; i < keys.Count; i++)
                    {
                        ps.Add("@v" + i);
                        cmd.Parameters.AddWithValue("@v" + i, keys[i]);
                    }
                    cmd.CommandText = "SELECT " + Cols + late + " FROM dbo.VatAuditLicenses WHERE VatNumber IN (" + string.Join(",", ps) + ")";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) list.Add(Read(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Returns every licence row whose TenantSlug equals the trimmed slug. A blank slug returns
        /// an empty list without touching the database.
        /// </summary>
        public static List<VatLicense> ForTenant(string masterCs, string slug)
        {
            var list = new List<VatLicense>();
            if (string.IsNullOrWhiteSpace(slug)) return list;
            using (var cn = new SqlConnection(masterCs))
            {
                cn.Open();
                Probe(cn, out bool table, out _, out string late);
                if (!table) return list;
                using (var cmd = new SqlCommand("SELECT " + Cols + late + " FROM dbo.VatAuditLicenses WHERE TenantSlug = @s", cn) { CommandTimeout = 30 })
                {
                    cmd.Parameters.AddWithValue("@s", slug.Trim());
                    using (var r = cmd.ExecuteReader()) while (r.Read()) list.Add(Read(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Cuts an owner key to at most 100 trimmed characters, matching the nvarchar(100) DeskKey
        /// and TenantSlug columns, and turns null into an empty string so that comparisons never
        /// see null.
        /// </summary>
        static string KeyOf(string s) => Cut(s, 100) ?? "";

        /// <summary>
        /// A row with neither a web slug nor a desk key belongs to nobody yet. Judge and Activate
        /// use this to give the message that no owner has been set.
        /// </summary>
        public static bool IsUnowned(VatLicense l) => l != null && string.IsNullOrWhiteSpace(l.TenantSlug) && string.IsNullOrWhiteSpace(l.DeskKey);

        /// <summary>
        /// A web owner matches either through TenantSlug or through a DeskKey of the form C:
        /// followed by the slug, with case ignored. Example: slug shop1 matches TenantSlug SHOP1 or
        /// DeskKey c:shop1.
        /// </summary>
        public static bool OwnedByTenant(VatLicense l, string slug)
        {
            if (l == null || string.IsNullOrWhiteSpace(slug)) return false;
            // wantDesk is cut again after the prefix is added. So a 100-character slug gives a
            // 100-character desk key that lacks the slug's last two characters.
            string wantWeb = KeyOf(slug), wantDesk = KeyOf("C:" + wantWeb);
            return string.Equals(KeyOf(l.TenantSlug), wantWeb, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(l.DeskKey) && string.Equals(KeyOf(l.DeskKey), wantDesk, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A desk owner matches through its DeskKey, or through a TenantSlug when the keys include
        /// C: plus that slug. The keys are looked up with the set's own comparer, so the way the
        /// caller built the set decides case sensitivity.
        /// </summary>
        public static bool OwnedByDesk(VatLicense l, HashSet<string> keys)
        {
            if (l == null || keys == null || keys.Count == 0) return false;
            if (!string.IsNullOrWhiteSpace(l.DeskKey) && keys.Contains(KeyOf(l.DeskKey))) return true;
            return !string.IsNullOrWhiteSpace(l.TenantSlug) && keys.Contains(KeyOf("C:" + l.TenantSlug.Trim()));
        }

        /// <summary>
        /// A null owner owns nothing. Otherwise the owner's IsDesk flag chooses which of the two
        /// matching rules above applies.
        /// </summary>
        public static bool OwnedBy(VatLicense l, VatOwner o)
            => o != null && (o.IsDesk ? OwnedByDesk(l, o.DeskKeys) : OwnedByTenant(l, o.Slug));

        /// <summary>
        /// Picks the single row for this VAT number that the owner holds. It prefers, in turn, a
        /// row valid today, a pending request, an active row and then the highest Id. Example: an
        /// expired active row with Id 9 and a valid row with Id 4 give Id 4. Returns null when no
        /// row matches, and a null rows list counts as empty.
        /// </summary>
        public static VatLicense MineOf(IEnumerable<VatLicense> rows, string vat, VatOwner o, DateTime today)
            => (rows ?? Enumerable.Empty<VatLicense>()).Where(l => l.VatNumber == vat && OwnedBy(l, o))
                .OrderByDescending(l => l.IsValid(today)).ThenByDescending(l => l.IsPendingRequest).ThenByDescending(l => l.IsActive).ThenByDescending(l => l.Id)
                .FirstOrDefault();

        /// <summary>
        /// Finds every licence an owner holds under any VAT number. Judge uses the result to name
        /// the number that a subscription actually covers.
        /// </summary>
        public static List<VatLicense> ForOwner(string masterCs, string tenantSlug, IEnumerable<string> deskKeys)
        {
            var list = new List<VatLicense>();
            // Takes up to 20 distinct non-blank desk keys, each cut to 100 characters, with
            // duplicates removed regardless of case.
            var keys = (deskKeys ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrWhiteSpace(k)).Select(KeyOf).Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToList();
            string slug = KeyOf(tenantSlug);
            // With nothing to search by, the method returns before it opens a connection.
            if (slug.Length == 0 && keys.Count == 0) return list;

            using (var cn = new SqlConnection(masterCs))
            {
                cn.Open();
                Probe(cn, out bool table, out bool desk, out string late);
                if (!table) return list;

                using (var cmd = new SqlCommand { Connection = cn, CommandTimeout = 30 })
                {
                    var ws = new List<string>();
                    if (slug.Length > 0)
                    {
                        ws.Add("TenantSlug = @s"); cmd.Parameters.AddWithValue("@s", slug);
                        // The C: form of the slug is searched in DeskKey only when that column
                        // exists, since naming a missing column would make the query fail.
                        if (desk) { ws.Add("DeskKey = @cs"); cmd.Parameters.AddWithValue("@cs", KeyOf("C:" + slug)); }
                    }
                    if (desk && keys.Count > 0)
                    {
                        var ps = new List<string>();
                        for (int i = 0; i < keys.Count; i++) { ps.Add("@k" + i); cmd.Parameters.AddWithValue("@k" + i, keys[i]); }
                        ws.Add("DeskKey IN (" + string.Join(",", ps) + ")");
                    }
                    // A desk key of the form C:slug points at a web tenant, so its slug part is
                    // also searched in TenantSlug. Example: the key C: shop1 gives the slug shop1.
                    var slugs = keys.Where(k => k.StartsWith("C:", StringComparison.OrdinalIgnoreCase)).Select(k => k.Substring(2).Trim()).Where(v => v.Length > 0).ToList();
                    if (slugs.Count > 0)
                    {
                        var ts = new List<string>();
                        for (int i = 0; i < slugs.Count; i++) { ts.Add("@t" + i); cmd.Parameters.AddWithValue("@t" + i, slugs[i]); }
                        ws.Add("TenantSlug IN (" + string.Join(",", ts) + ")");
                    }
                    // This case arises when only desk keys were given, the DeskKey column is
                    // missing and none of the keys has the C: form.
                    if (ws.Count == 0) return list;
                    // The conditions are joined with OR, so a row that matches several owner forms
                    // is still returned once.
                    cmd.CommandText = "SELECT " + Cols + late + " FROM dbo.VatAuditLicenses WHERE " + string.Join(" OR ", ws);
                    using (var r = cmd.ExecuteReader()) while (r.Read()) list.Add(Read(r));
                }
            }
            return list;
        }

        /// <summary>
        /// Records when and from where a licence was last used. It writes only when the stored time
        /// is over an hour old or the source has changed, which limits writes on frequent checks.
        /// Every error is swallowed, so a failed update never changes the outcome of a check.
        /// </summary>
        public static void Touch(string masterCs, int id, string from)
        {
            try
            {
                using (var cn = new SqlConnection(masterCs))
                {
                    cn.Open();
                    using (var cmd = new SqlCommand(
                        "UPDATE dbo.VatAuditLicenses SET LastSeenAt = GETUTCDATE(), LastSeenFrom = @f "
                        + "WHERE Id = @id AND (LastSeenAt IS NULL OR LastSeenAt < DATEADD(HOUR, -1, GETUTCDATE()) OR ISNULL(LastSeenFrom,'') <> @f)", cn) { CommandTimeout = 15 })
                    { cmd.Parameters.AddWithValue("@f", Cut(from ?? "", 200)); cmd.Parameters.AddWithValue("@id", id); cmd.ExecuteNonQuery(); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies the per-licence device limit. It returns true after it flags the result and
        /// calls refuse, and false when the device may continue. On success it also sets
        /// res.Devices and res.NewDevice from the two values that DeviceSql returns.
        /// </summary>
        static bool RefuseDevice(string masterCs, VatLicense l, VatOwner owner, string seenFrom, VatLicenseCheck res, Func<string, string, VatLicenseCheck> refuse)
        {
            string vat = l.VatNumber;
            // A caller that sends no device id passes only when the licence has no device limit.
            // Otherwise it is refused with a message to update the app.
            if (string.IsNullOrEmpty(owner.Device))
            {
                if (!l.MaxDevices.HasValue) return false;
                res.DeviceRefused = true;
                refuse("اشتراك المدقق للرقم الضريبي " + vat + " محدّد بعدد أجهزة، وهذه النسخة من التطبيق لا ترسل رقم الجهاز. حدّث التطبيق ثم أعد المحاولة.",
                       "The auditor subscription for VAT number " + vat + " is limited to a number of devices, and this copy of the app does not send the device number. Update the app, then try again.");
                return true;
            }
            int status, countOut;
            try
            {
                using (var cn = new SqlConnection(masterCs))
                {
                    cn.Open();
                    // If the device table is missing, Ensure runs the full schema script on its
                    // own connection before DeviceSql uses the table.
                    using (var probe = new SqlCommand("SELECT OBJECT_ID(N'dbo.VatAuditDevices', N'U')", cn) { CommandTimeout = 30 })
                    {
                        var found = probe.ExecuteScalar();
                        if (found == null || found == DBNull.Value) Ensure(masterCs);
                    }
                    // Runs DeviceSql at most twice. A duplicate-key error (2627 or 2601) on the
                    // first try, which a concurrent insert of the same device can cause, is
                    // retried once, and the retry then finds the row as existing. Any other error,
                    // or a second duplicate error, reaches the outer catch.
                    for (int left = 0; ; left++)
                    {
                        try
                        {
                            using (var cmd = new SqlCommand(DeviceSql, cn) { CommandTimeout = 30 })
                            {
                                cmd.Parameters.AddWithValue("@l", l.Id);
                                cmd.Parameters.Add("@d", SqlDbType.NVarChar, 100).Value = owner.Device;
                                cmd.Parameters.Add("@p", SqlDbType.VarChar, 20).Value = (object)owner.DevicePlatform ?? DBNull.Value;
                                cmd.Parameters.Add("@nm", SqlDbType.NVarChar, 150).Value = (object)owner.DeviceName ?? DBNull.Value;
                                cmd.Parameters.Add("@f", SqlDbType.NVarChar, 200).Value = (object)Cut(seenFrom, 200) ?? DBNull.Value;
                                cmd.Parameters.Add("@max", SqlDbType.Int).Value = l.MaxDevices.HasValue ? (object)l.MaxDevices.Value : DBNull.Value;
                                // DeviceSql ends with one SELECT, which returns the status and the
                                // active-device count in its only row.
                                using (var r = cmd.ExecuteReader()) { r.Read(); status = Convert.ToInt32(r.GetValue(0)); countOut = Convert.ToInt32(r.GetValue(1)); }
                            }
                            break;
                        }
                        catch (SqlException e) when ((e.Number == 2627 || e.Number == 2601) && left == 0) { }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure to reach the server or run the device check refuses access and sets
                // MasterError, rather than letting the device through.
                res.MasterError = true;
                refuse("تعذّر الاتصال بخادم التراخيص للتحقق من الجهاز: " + e.Message,
                       "Could not reach the licence server to verify the device: " + e.Message);
                return true;
            }
            // The number of active devices on the licence after this call, counting a device that
            // was just added.
            res.Devices = countOut;
            res.NewDevice = status == DevNew;
            // Status 0 means the device row exists but is marked inactive.
            if (status == DevStopped)
            {
                res.DeviceRefused = true;
                refuse("هذا الجهاز موقوف في اشتراك المدقق للرقم الضريبي " + vat + ". تواصل مع الدعم.",
                       "This device is stopped in the auditor subscription for VAT number " + vat + ". Contact support.");
                return true;
            }
            if (status == DevFull)
            {
                res.DeviceRefused = true;
                refuse("اكتمل عدد الأجهزة في اشتراك المدقق للرقم الضريبي " + vat + " (" + l.MaxDevices + "). لإضافة هذا الجهاز تواصل مع الدعم ليرفع العدد أو يحرّر جهازاً سابقاً.",
                       "The auditor subscription for VAT number " + vat + " already has all its devices (" + l.MaxDevices + "). To add this device, contact support to raise the number or free an earlier device.");
                return true;
            }
            // Status 1 (a known active device) and status 2 (a device just added) both let the
            // caller continue.
            return false;
        }

        /// <summary>
        /// Reads one settings value from the data database and passes it through VatTrn.Normalize.
        /// A missing row, a NULL value or any error gives an empty string.
        /// </summary>
        public static string SettingsTrn(SqlConnection cn)
        {
            using (var cmd = new SqlCommand("SELECT TOP 1 N_Txt1 FROM dbo.tblXXInfo WHERE Face = 208 AND [No] = 3", cn) { CommandTimeout = 30 })
            try { var v = cmd.ExecuteScalar(); return v == null || v == DBNull.Value ? "" : VatTrn.Normalize(Convert.ToString(v)); } catch { return ""; }
        }

        /// <summary>
        /// Makes the same choice as Primary, discarding the settings value, the archive counts and
        /// the mismatch.
        /// </summary>
        public static string PrimaryTrn(SqlConnection cn)
            => Primary(cn, out _, out _, out _);

        /// <summary>
        /// Chooses the VAT number to license. The settings value wins only when the archive is
        /// empty, or when the value is valid and appears among the archive's seller numbers.
        /// Otherwise the valid archive number with the most invoices wins, and a valid settings
        /// value is reported as the mismatch.
        /// </summary>
        static string Primary(SqlConnection cn, out string settings, out Dictionary<string, int> archive, out string mismatch)
        {
            settings = SettingsTrn(cn);
            mismatch = null;
            archive = new Dictionary<string, int>(StringComparer.Ordinal);
            // Archive errors are swallowed and leave the archive empty, in which case the settings
            // value is used as it is.
            try
            {
                archive = VatAuditIndex.SellerTrnCounts(cn);
                // When the counts come back empty, the latest seller number is added with a count
                // of 0, so the archive still offers a candidate.
                if (archive.Count == 0)
                {
                    var latest = VatAuditIndex.LatestSellerTrn(cn);
                    if (latest.Length > 0) archive[latest] = 0;
                }
            }
            catch { }
            var primary = settings;
            // Example: settings S with archive {A: 10, B: 25}, where S is valid but not a key,
            // gives primary B and mismatch S. If S were in the archive, S would be kept.
            if (archive.Count > 0 && (!VatTrn.IsValid(primary) || !archive.ContainsKey(primary)))
            {
                var fromArchive = archive.Where(k => VatTrn.IsValid(k.Key)).OrderByDescending(k => k.Value).Select(k => k.Key).FirstOrDefault();
                if (fromArchive != null) { if (VatTrn.IsValid(primary)) mismatch = primary; primary = fromArchive; }
                else if (primary.Length == 0) primary = archive.OrderByDescending(k => k.Value).First().Key;
            }
            return primary;
        }

        /// <summary>
        /// Reads the VAT numbers from the data database, then checks the licence on the master only
        /// when the primary number is valid. Otherwise the ReadTrns result is returned unchanged,
        /// carrying its reason.
        /// </summary>
        public static VatLicenseCheck Evaluate(string dataCs, string masterCs, VatOwner owner, string seenFrom)
        {
            var res = ReadTrns(dataCs);
            return VatTrn.IsValid(res.PrimaryTrn) ? Judge(res, masterCs, owner, seenFrom) : res;
        }

        /// <summary>
        /// Fills SettingsTrn, ArchiveTrns, PrimaryTrn and MismatchTrn. It sets a reason only for an
        /// empty or invalid primary, and a valid primary leaves the reasons for Judge to decide.
        /// </summary>
        public static VatLicenseCheck ReadTrns(string dataCs)
        {
            var res = new VatLicenseCheck();
            string primary;
            string mismatch;
            using (var cn = new SqlConnection(dataCs))
            {
                cn.Open();
                primary = Primary(cn, out var settings, out var archive, out mismatch);
                res.SettingsTrn = settings;
                res.ArchiveTrns = archive;
            }
            res.PrimaryTrn = primary;
            res.MismatchTrn = mismatch;
            if (primary.Length == 0)
            {
                res.ReasonAr = "لا يوجد رقم ضريبي في إعدادات الفوترة الإلكترونية ولا فواتير مرفوعة للهيئة في هذه القاعدة.";
                res.ReasonEn = "No VAT number in the e-invoicing settings and no invoices uploaded to ZATCA in this database.";
            }
            else if (!VatTrn.IsValid(primary))
            {
                res.ReasonAr = "الرقم الضريبي " + primary + " في إعدادات الفوترة الإلكترونية غير صالح (15 رقماً يبدأ وينتهي بالرقم 3). صحّحه ثم أعد الفتح.";
                res.ReasonEn = "The VAT number " + primary + " in the e-invoicing settings is not valid (15 digits starting and ending with 3). Correct it and reopen.";
            }
            return res;
        }

        /// <summary>
        /// Decides access on the master for a VatLicenseCheck that has already been read. It clears
        /// Allowed and License first, so a reused result cannot keep an earlier grant. It then
        /// refuses at the first failing step: owner, bound VAT, subscription, ownership, pending,
        /// suspended, expired, not started and device. Only when every step passes does it set
        /// Allowed and list the VAT numbers the owner may audit.
        /// </summary>
        public static VatLicenseCheck Judge(VatLicenseCheck res, string masterCs, VatOwner owner, string seenFrom)
        {
            var today = DateTime.Today;
            string primary = res.PrimaryTrn ?? "";
            string mismatch = res.MismatchTrn;
            if (res.ArchiveTrns == null) res.ArchiveTrns = new Dictionary<string, int>(StringComparer.Ordinal);
            res.Allowed = false;
            res.License = null;
            // Judge's refusals, including those raised inside RefuseDevice, go through this
            // helper; the pending message and the connection errors do not. When Primary reported
            // a mismatch, the helper adds a prefix explaining that the number on the invoices, not
            // the settings number, was checked.
            Func<string, string, VatLicenseCheck> refuse = (ar, en) =>
            {
                res.ReasonAr = mismatch == null ? ar : "الفواتير المرفوعة للهيئة في هذه القاعدة بالرقم الضريبي " + primary + "، والرقم " + mismatch + " في إعدادات الفوترة الإلكترونية لا يظهر فيها. الإدارة تتحقق من الرقم الموجود في الفواتير. " + ar;
                res.ReasonEn = mismatch == null ? en : "The invoices uploaded to ZATCA in this database carry VAT number " + primary + "; the number " + mismatch + " in the e-invoicing settings doesn't appear on them. The module checks the number on the invoices. " + en;
                return res;
            };
            // Turns a failure while reading the master into a refusal with MasterError set.
            Func<Exception, VatLicenseCheck> error = ex =>
            {
                res.MasterError = true;
                res.ReasonAr = "تعذّر الاتصال بخادم التراخيص للتحقق من الاشتراك: " + ex.Message;
                res.ReasonEn = "Could not reach the licence server to verify the subscription: " + ex.Message;
                return res;
            };

            // A desk owner with no keys cannot own any row, so the check refuses before it
            // contacts the master.
            if (owner == null || (owner.IsDesk && owner.DeskKeys.Count == 0))
                return refuse("لم يُعرف صاحب اشتراك المدقق لهذا الدخول.", "The owner of the auditor subscription for this sign-in is not known.");

            // A copy bound to a VAT number may audit only a database whose primary number equals
            // that number. A null BoundVat means there is no binding.
            if (owner.BoundVat != null && owner.BoundVat != primary)
                return refuse(
                    "هذه النسخة مفعّلة للرقم الضريبي " + owner.BoundVat + "، وبيانات هذه القاعدة للرقم " + primary + ". التدقيق متاح للرقم المفعّل وحده.",
                    "This copy is activated for VAT number " + owner.BoundVat + ", and this database belongs to " + primary + ". Auditing is available for the activated number only.");

            // The primary comes first and the other archive numbers follow. One Find call
            // therefore also fetches the rows that LicensedTrns is built from at the end.
            var wanted = new List<string> { primary };
            wanted.AddRange(res.ArchiveTrns.Keys.Where(k => k != primary));
            List<VatLicense> lic;
            try { lic = Find(masterCs, wanted); }
            catch (Exception e) { return error(e); }

            var mine = lic.Where(l => l.VatNumber == primary).ToList();
            // With no row for the primary, ForOwner shows whether this owner is subscribed under
            // some other number, so the message can name it.
            if (mine.Count == 0)
            {
                List<VatLicense> own;
                // Only one owner form is searched: the desk keys for a desk owner and the slug for
                // a web owner.
                try { own = ForOwner(masterCs, owner.IsDesk ? null : owner.Slug, owner.IsDesk ? owner.DeskKeys : null); }
                catch (Exception e) { return error(e); }
                if (own.Count > 0)
                {
                    string have = string.Join("، ", own.Select(m => m.VatNumber).Distinct());
                    string haveEn = string.Join(", ", own.Select(m => m.VatNumber).Distinct());
                    return refuse(
                        "اشتراك المدقق مسجّل للرقم الضريبي " + have + "، وبيانات هذه القاعدة للرقم " + primary + ". التدقيق متاح للرقم المشترك فقط؛ لإضافة رقم آخر تواصل مع الدعم.",
                        "The auditor subscription is registered for VAT number " + haveEn + ", and this database belongs to " + primary + ". Auditing is available for the subscribed number only; contact support to add another number.");
                }
                return refuse("الرقم الضريبي " + primary + " غير مشترك في إدارة تحليل ومطابقة الإقرار الضريبي.",
                              "VAT number " + primary + " is not subscribed to the VAT return reconciliation module.");
            }

            // Every row in mine already has the primary number, so MineOf only filters by owner
            // and ranks the rows.
            var main = MineOf(mine, primary, owner, today);
            // An unowned row exists but none belongs to this owner, so support must assign an
            // owner first. This message takes precedence over the one for another owner.
            if (main == null && mine.Any(IsUnowned))
                return refuse("اشتراك المدقق للرقم الضريبي " + primary + " لم يُحدَّد صاحبه بعد (مشترك ويب أو دونجل أو سيريال). يحدّده الدعم في شاشة التراخيص؛ تواصل مع الدعم.",
                              "The auditor subscription for VAT number " + primary + " has no owner yet (a web subscriber, a dongle or a serial). Support sets it on the licences screen; contact support.");
            if (main == null)
                return owner.IsDesk
                    ? refuse("اشتراك المدقق للرقم الضريبي " + primary + " مسجّل لمشترك آخر، ولا يُستعمل من هذا الدونجل أو السيريال.", "The auditor subscription for VAT number " + primary + " belongs to another subscriber and cannot be used from this dongle or serial.")
                    : refuse("اشتراك المدقق للرقم الضريبي " + primary + " مسجّل لحساب مشترك آخر، ولا يُستعمل من هذا الحساب.", "The auditor subscription for VAT number " + primary + " belongs to another subscriber account and cannot be used from this one.");

            // License is set before the status checks, so refused results still carry the matched
            // row.
            res.License = main;
            // Pending comes before IsActive. Request inserts its rows with IsActive 0, so a
            // pending row that reached the IsActive check would be refused as suspended.
            if (main.IsPendingRequest) return RefusePending(res, primary);
            if (!main.IsActive) return refuse("اشتراك المدقق للرقم الضريبي " + primary + " موقوف.", "The auditor subscription for VAT number " + primary + " is suspended.");
            if (main.IsExpired(today)) return refuse("انتهى اشتراك المدقق للرقم الضريبي " + primary + " في " + main.ExpiryDate.Value.ToString("yyyy-MM-dd") + ".", "The auditor subscription for VAT number " + primary + " expired on " + main.ExpiryDate.Value.ToString("yyyy-MM-dd") + ".");
            if (main.NotStarted(today)) return refuse("اشتراك المدقق للرقم الضريبي " + primary + " يبدأ في " + main.StartDate.Value.ToString("yyyy-MM-dd") + ".", "The auditor subscription for VAT number " + primary + " starts on " + main.StartDate.Value.ToString("yyyy-MM-dd") + ".");
            // The device check runs last, so a seat is taken only for a licence that has passed
            // every other test.
            if (RefuseDevice(masterCs, main, owner, seenFrom, res, refuse)) return res;

            res.Allowed = true;
            res.ReasonAr = res.ReasonEn = null;
            // A VAT number is licensed when some row for it is valid today and is either the
            // chosen row or owned by this owner. Example: wanted [P, A, B], with a valid owned row
            // for A and only another owner's row for B, gives [P, A] if P's row is valid, and
            // ExcludedTrns becomes [B].
            res.LicensedTrns = wanted.Distinct().Where(t => lic.Any(l => l.VatNumber == t && l.IsValid(today) && (ReferenceEquals(l, main) || OwnedBy(l, owner)))).ToList();
            res.ExcludedTrns = res.ArchiveTrns.Keys.Where(k => !res.LicensedTrns.Contains(k)).ToList();
            // Usage is recorded only after access has been granted.
            Touch(masterCs, main.Id, seenFrom);
            return res;
        }

        /// <summary>
        /// Checks the licence for the owner's bound VAT number alone, without reading a data
        /// database. The steps follow Judge, but no archive numbers are involved, and LicensedTrns
        /// holds only that number.
        /// </summary>
        public static VatLicenseCheck Activate(string masterCs, VatOwner owner, string seenFrom)
        {
            var res = new VatLicenseCheck();
            string vat = owner == null ? null : owner.BoundVat;
            res.PrimaryTrn = vat ?? "";
            Func<string, string, VatLicenseCheck> refuse = (ar, en) => { res.ReasonAr = ar; res.ReasonEn = en; return res; };

            if (!VatTrn.IsValid(vat))
                return refuse("الرقم الضريبي يجب أن يكون 15 رقماً يبدأ وينتهي بالرقم 3.", "The VAT number must be 15 digits starting and ending with 3.");
            if (owner.IsDesk && owner.DeskKeys.Count == 0)
                return refuse("لم يُعرف الدونجل أو السيريال.", "The dongle or serial is not known.");

            List<VatLicense> lic;
            try { lic = Find(masterCs, new[] { vat }); }
            catch (Exception e) { res.MasterError = true; return refuse("تعذّر الاتصال بخادم التراخيص: " + e.Message, "Could not reach the licence server: " + e.Message); }

            // MineOf runs before the empty check. With no rows it simply returns null.
            var mine = MineOf(lic, vat, owner, DateTime.Today);
            if (lic.Count == 0)
                return refuse("الرقم الضريبي " + vat + " غير مشترك في إدارة تحليل ومطابقة الإقرار الضريبي. تأكد من الرقم، أو تواصل مع الدعم للاشتراك.",
                              "VAT number " + vat + " is not subscribed to the VAT return reconciliation module. Check the number, or contact support to subscribe.");
            if (mine == null && lic.Any(IsUnowned))
                return refuse("اشتراك المدقق للرقم الضريبي " + vat + " لم يُحدَّد صاحبه بعد (مشترك ويب أو دونجل أو سيريال). يحدّده الدعم في شاشة التراخيص؛ تواصل مع الدعم.",
                              "The auditor subscription for VAT number " + vat + " has no owner yet (a web subscriber, a dongle or a serial). Support sets it on the licences screen; contact support.");
            if (mine == null)
                return owner.IsDesk
                    ? refuse("الرقم الضريبي " + vat + " غير مسجّل لهذا الدونجل أو السيريال في اشتراك المدقق.", "VAT number " + vat + " is not registered to this dongle or serial in the auditor subscription.")
                    : refuse("الرقم الضريبي " + vat + " غير مسجّل لهذا المشترك في اشتراك المدقق.", "VAT number " + vat + " is not registered to this subscriber in the auditor subscription.");
            res.License = mine;
            if (mine.IsPendingRequest)
                return RefusePending(res, vat);
            if (!mine.IsActive) return refuse("اشتراك المدقق للرقم الضريبي " + vat + " موقوف.", "The auditor subscription for VAT number " + vat + " is suspended.");
            if (mine.IsExpired(DateTime.Today)) return refuse("انتهى اشتراك المدقق للرقم الضريبي " + vat + " في " + mine.ExpiryDate.Value.ToString("yyyy-MM-dd") + ".", "The auditor subscription for VAT number " + vat + " expired on " + mine.ExpiryDate.Value.ToString("yyyy-MM-dd") + ".");
            if (mine.NotStarted(DateTime.Today)) return refuse("اشتراك المدقق للرقم الضريبي " + vat + " يبدأ في " + mine.StartDate.Value.ToString("yyyy-MM-dd") + ".", "The auditor subscription for VAT number " + vat + " starts on " + mine.StartDate.Value.ToString("yyyy-MM-dd") + ".");
            // On success, RefuseDevice's device count and new-device flag stay on res for the
            // caller.
            if (RefuseDevice(masterCs, mine, owner, seenFrom, res, refuse)) return res;

            res.Allowed = true;
            res.LicensedTrns = new List<string> { vat };
            Touch(masterCs, mine.Id, seenFrom);
            return res;
        }

        /// <summary>
        /// Returns a pending-request result for the owner's bound VAT number. It returns null when
        /// there is no valid bound number, when the owner's best row is not a pending request, or
        /// when the lookup fails.
        /// </summary>
        public static VatLicenseCheck PendingFor(string masterCs, VatOwner owner)
        {
            string vat = owner == null ? null : owner.BoundVat;
            if (!VatTrn.IsValid(vat)) return null;
            try
            {
                var mine = MineOf(Find(masterCs, new[] { vat }), vat, owner, DateTime.Today);
                return mine != null && mine.IsPendingRequest ? RefusePending(new VatLicenseCheck { PrimaryTrn = vat, License = mine }, vat) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Keeps what VatTrn.Normalize returns from the trimmed input, and restores a leading plus
        /// sign when the input had one and something remains.
        /// </summary>
        public static string NormalizePhone(string s)
        {
            s = (s ?? "").Trim();
            string digits = VatTrn.Normalize(s);
            return s.StartsWith("+", StringComparison.Ordinal) && digits.Length > 0 ? "+" + digits : digits;
        }

        /// <summary>
        /// Counts the characters after any leading plus signs. The number passes with 8 to 15
        /// characters, all of them ASCII digits. Example: +12345678 has 8 and passes, while 1234567
        /// has 7 and fails.
        /// </summary>
        public static bool ValidPhone(string phone)
        {
            int n = (phone ?? "").TrimStart('+').Length;
            return n >= 8 && n <= 15 && (phone ?? "").TrimStart('+').All(c => c >= '0' && c <= '9');
        }

        /// <summary>
        /// Validates a subscription request for the owner's bound VAT number. It then either
        /// updates this owner's pending row or inserts a new inactive row with Source 4 and a
        /// one-device limit. Validation failures return before any database call, with Field set to
        /// the input concerned.
        /// </summary>
        public static VatRequestResult Request(string masterCs, VatOwner owner, string deskKey, string company, string name, string phone, int stages, int planKind, string from)
        {
            var res = new VatRequestResult();
            Func<string, string, string, VatRequestResult> fail = (field, ar, en) =>
                { res.Field = field; res.ReasonAr = ar; res.ReasonEn = en; return res; };

            string vat = owner == null ? null : owner.BoundVat;
            if (!VatTrn.IsValid(vat))
                return fail("vat", "الرقم الضريبي يجب أن يكون 15 رقماً يبدأ وينتهي بالرقم 3.", "The VAT number must be 15 digits starting and ending with 3.");
            deskKey = (deskKey ?? "").Trim();
            // A desk owner must name one of its own desk keys, and that key becomes the row's
            // DeskKey.
            if (owner.IsDesk && (deskKey.Length == 0 || !owner.DeskKeys.Contains(deskKey)))
                return fail("id", "لم يُعرف الدونجل أو السيريال.", "The dongle or serial is not known.");
            // Splitting with null separators splits on white space, so runs of spaces, tabs or
            // newlines collapse into single spaces.
            name = string.Join(" ", (name ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            if (name.Length < 2)
                return fail("name", "اكتب اسم مقدّم الطلب.", "Enter the requester's name.");
            if (name.Length > 150) name = name.Substring(0, 150);
            phone = NormalizePhone(phone);
            if (!ValidPhone(phone))
                return fail("phone", "اكتب رقم جوال صحيحاً (8 إلى 15 رقماً) ليتواصل معك الدعم.", "Enter a valid mobile number (8 to 15 digits) so support can contact you.");
            // Only the low five bits are kept. Example: 47 & 31 gives 15, while 32 & 31 gives 0,
            // which is refused.
            stages &= 31;
            if (stages == 0)
                return fail("stages", "اختر مرحلة واحدة على الأقل من مراحل الاشتراك.", "Choose at least one of the subscription's stages.");
            // A plan kind is accepted only when VatPlan.Key returns a non-empty key for it.
            if (string.IsNullOrEmpty(VatPlan.Key(planKind)))
                return fail("plan", "اختر مدة الاشتراك.", "Choose the subscription period.");
            company = (company ?? "").Trim(); if (company.Length > 200) company = company.Substring(0, 200);
            from = (from ?? "").Trim(); if (from.Length > 100) from = from.Substring(0, 100);

            try
            {
                // Ensure runs first, so the later-added request columns exist before the UPDATE or
                // INSERT names them.
                Ensure(masterCs);
                // The owner's existing row for this number, if there is one, decides between the
                // update and the insert.
                var mine = MineOf(Find(masterCs, new[] { vat }), vat, owner, DateTime.Today);

                // The WHERE clause limits the change to a row that is still an inactive request
                // row with Source 4.
                const string upd =
                    "UPDATE dbo.VatAuditLicenses SET Company = @c, PlanKind = @pk, Stages = @st, ReqName = @rn, ReqPhone = @rp, "
                    + "LastSeenAt = GETUTCDATE(), LastSeenFrom = @f WHERE Id = @id AND Source = @src AND IsActive = 0";
                // Inserts only when no row for this VAT number already belongs to the same slug or
                // desk key. UPDLOCK with HOLDLOCK holds that range until the statement ends, so
                // concurrent requests from one owner insert a single row. MaxDevices starts at 1.
                const string ins =
                    "INSERT INTO dbo.VatAuditLicenses "
                    + "(VatNumber, Company, TenantSlug, DeskKey, IsActive, Source, PlanKind, Stages, ReqName, ReqPhone, CreatedBy, MaxDevices) "
                    + "SELECT @v, @c, @s, @dk, 0, @src, @pk, @st, @rn, @rp, @f, 1 "
                    + "WHERE NOT EXISTS (SELECT 1 FROM dbo.VatAuditLicenses WITH (UPDLOCK, HOLDLOCK) WHERE VatNumber = @v "
                    + "AND ((@s IS NOT NULL AND TenantSlug = @s) OR (@dk IS NOT NULL AND DeskKey = @dk)))";

                using (var cn = new SqlConnection(masterCs))
                {
                    cn.Open();
                    if (mine != null)
                    {
                        // An owned row that is not a pending request means the owner is already
                        // subscribed or suspended, so no request is made. Exists, together with
                        // the message, tells the caller which case applies.
                        if (!mine.IsPendingRequest)
                        {
                            res.Exists = true;
                            return fail("vat",
                                mine.IsActive
                                    ? "الرقم الضريبي " + vat + " مشترك فعلاً لهذا المشترك، فلا حاجة لطلب: فعّل النسخة به."
                                    : "اشتراك المدقق للرقم الضريبي " + vat + " موقوف. تواصل مع الدعم.",
                                mine.IsActive
                                    ? "VAT number " + vat + " is already subscribed for this subscriber, so no request is needed: activate the copy with it."
                                    : "The auditor subscription for VAT number " + vat + " is suspended. Contact support.");
                        }
                        using (var cmd = new SqlCommand(upd, cn))
                        {
                            Params(cmd, company, planKind, stages, name, phone, from);
                            cmd.Parameters.AddWithValue("@id", mine.Id);
                            cmd.Parameters.AddWithValue("@src", VatAuditLicenses.SourceRequest);
                            cmd.ExecuteNonQuery();
                        }
                        res.Ok = true; res.Updated = true; return res;
                    }
                    using (var cmd = new SqlCommand(ins, cn))
                    {
                        Params(cmd, company, planKind, stages, name, phone, from);
                        cmd.Parameters.AddWithValue("@v", vat);
                        cmd.Parameters.Add("@s", SqlDbType.NVarChar, 100).Value = owner.IsDesk ? (object)DBNull.Value : owner.Slug;
                        cmd.Parameters.Add("@dk", SqlDbType.NVarChar, 100).Value = owner.IsDesk ? deskKey : (object)DBNull.Value;
                        cmd.Parameters.AddWithValue("@src", VatAuditLicenses.SourceRequest);
                        // Zero rows means the NOT EXISTS check found a matching row that the
                        // earlier lookup did not return, such as one added in between.
                        if (cmd.ExecuteNonQuery() == 0)
                            return fail("vat", "الرقم الضريبي " + vat + " مسجّل للتو في اشتراك المدقق. أعد المحاولة بعد قليل.", "VAT number " + vat + " was just registered in the auditor subscription. Try again shortly.");
                    }
                }
                res.Ok = true;
                return res;
            }
            catch (SqlException dup) when (dup.Number == 2627 || dup.Number == 2601)
            {
                // Unique-key errors (2627 or 2601) get the same try-again message as an insert
                // that affected zero rows.
                return fail("vat", "الرقم الضريبي " + vat + " مسجّل للتو في اشتراك المدقق. أعد المحاولة بعد قليل.", "VAT number " + vat + " was just registered in the auditor subscription. Try again shortly.");
            }
            catch (Exception e)
            {
                // Any other failure is reported as a master-server error with an empty Field.
                res.MasterError = true;
                return fail("", "تعذّر الاتصال بخادم التراخيص: " + e.Message, "Could not reach the licence server: " + e.Message);
            }
        }

        /// <summary>
        /// Binds the values shared by the insert and the update. An empty company or source becomes
        /// NULL, the plan kind is sent as a byte to match the tinyint column, and a stages value of
        /// 15 is stored as NULL.
        /// </summary>
        static void Params(SqlCommand cmd, string company, int planKind, int stages, string name, string phone, string from)
        {
            cmd.Parameters.AddWithValue("@c", (object)(company.Length == 0 ? (object)DBNull.Value : company));
            cmd.Parameters.AddWithValue("@pk", (byte)planKind);
            cmd.Parameters.Add("@st", SqlDbType.Int).Value = stages == 15 ? DBNull.Value : (object)stages;
            cmd.Parameters.AddWithValue("@rn", name);
            cmd.Parameters.AddWithValue("@rp", phone);
            cmd.Parameters.AddWithValue("@f", (object)(from.Length == 0 ? (object)DBNull.Value : from));
        }

        /// <summary>
        /// Grants access without consulting the master. It reads the settings number and the
        /// archive counts as Primary does, but takes the settings number whenever it is non-empty,
        /// valid or not, and licenses it together with every archive number.
        /// </summary>
        public static VatLicenseCheck LocalOnly(string dataCs)
        {
            var tail = new VatLicenseCheck { Allowed = true };
            using (var cn = new SqlConnection(dataCs))
            {
                cn.Open();
                tail.SettingsTrn = SettingsTrn(cn);
                // When the counts are empty, the latest seller number is added with a count of 0,
                // as in Primary.
                try { tail.ArchiveTrns = VatAuditIndex.SellerTrnCounts(cn); if (tail.ArchiveTrns.Count == 0) { var t = VatAuditIndex.LatestSellerTrn(cn); if (t.Length > 0) tail.ArchiveTrns[t] = 0; } }
                catch { }
            }
            tail.PrimaryTrn = tail.SettingsTrn.Length > 0
                ? tail.SettingsTrn
                : tail.ArchiveTrns.OrderByDescending(k => k.Value).Select(k => k.Key).FirstOrDefault() ?? "";
            // Empty strings are dropped and duplicates removed, so an empty primary with an empty
            // archive gives an empty list.
            tail.LicensedTrns = new[] { tail.PrimaryTrn }.Concat(tail.ArchiveTrns.Keys).Where(t => t.Length > 0).Distinct().ToList();
            tail.ReasonAr = "دخول خادم مخصص: الإدارة متاحة بلا فحص ترخيص.";
            tail.ReasonEn = "Dedicated server login: the module is available without a licence check.";
            return tail;
        }

        /// <summary>
        /// Trims and cuts to n characters. Null stays null, and callers turn it into DBNull or an
        /// empty string.
        /// </summary>
        private static string Cut(string s, int n)
        {
            if (s == null) return null;
            s = s.Trim();
            return s.Length > n ? s.Substring(0, n) : s;
        }
    }
}
