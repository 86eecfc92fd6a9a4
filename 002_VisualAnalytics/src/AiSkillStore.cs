/*
 * Keeps the administrator's choices for the analytics skills in SQL Server: whether each skill is
 * on, its numeric thresholds, rule-defined skills and per-item verdicts. EnsureAsync creates the
 * tables on demand and seeds any catalog skill that has no row yet. Every public write method
 * calls EnsureAsync before touching the database, and success is cached per connection string so
 * later calls skip it. The internal readers take a connection the caller has already opened and
 * return dictionaries or lists for the scan. Verdicts are never updated in place; each one is a
 * new row, and the reader keeps only the highest FID per skill and item.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Visual.Analytics
{
    // ============================================================
    // مخزن المهارات — الجداول والحالة والحكم لكل عنصر.
    //
    // ما يضيفه المدير — تفعيل مهارة، أو ضبط عَتَبها، أو حكماً على عنصر —
    // يُخزَّن هنا ويطبَّق عند الفحص. الكتالوج (AiSkillData) يظل مصدر التعريف.
    // ============================================================
    public static class AiSkillStore
    {
        public const double ReopenPct = 25;

        // بادئة مفتاح المهارة المُعرَّفة، تفرّقها عن كل مفتاح مبني.
        public const string DefinedPrefix = "def.";
        // أقصى عدد للمهارات المُعرَّفة. لا يخصّ المبنيّة في الكتالوج.
        public const int MaxDefined = 30;

        /// <summary>
        /// Returns false at once for a blank connection string. Otherwise it runs every Ddl
        /// statement in array order, then seeds the catalog. Success is cached only after all steps
        /// finish. Any exception returns false and caches nothing, so the next call tries the whole
        /// sequence again.
        /// </summary>
        public static async Task<bool> EnsureAsync(string connStr)
        {
            if (string.IsNullOrWhiteSpace(connStr)) return false;
            bool done;
            // Only a cached true skips the work. Each Ddl statement checks for its table, index or
            // column before creating it, so running the script again after a success changes
            // nothing.
            if (Ready.TryGetValue(connStr, out done) && done) return true;
            try
            {
                using (var conn = new SqlConnection(connStr))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    // The order matters. tblAiSkill must exist before the seed SELECT below. The
                    // feedback index and the ALTER statements are guarded on the feedback table,
                    // which is created one statement earlier.
                    foreach (var sql in Ddl)
                    {
                        using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 })
                            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                    // زرع: مهارة تُضاف في تحديث لاحق لن يراها مدار قاعدة سبق إنشاؤها.
                    var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Existing keys are read once into a case-insensitive set, so the loop sends
                    // inserts only for catalog keys that are missing.
                    using (var cmd = new SqlCommand("SELECT SkillKey FROM dbo.tblAiSkill", conn))
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await r.ReadAsync().ConfigureAwait(false)) have.Add(Convert.ToString(r[0]));
                    // Ord is the catalog position times ten, and it advances for skipped entries
                    // too. For example, the third catalog entry is seeded with Ord 30 even when
                    // the first two rows already existed.
                    int ord = 0;
                    foreach (var m in AiSkillData.Catalog)
                    {
                        ord += 10;
                        if (have.Contains(m.Key)) continue;
                        // The IF NOT EXISTS repeats the set check inside the statement. Seeded
                        // rows are Kind 1, enabled and have NULL Params, so SettingsAsync gives
                        // them an empty parameter map and the scan falls back to the catalog
                        // defaults.
                        using (var cmd = new SqlCommand(
                            "IF NOT EXISTS (SELECT 1 FROM dbo.tblAiSkill WHERE SkillKey = @k) "
                          + "INSERT INTO dbo.tblAiSkill (SkillKey, Area, Kind, ANa, ENa, IsEnabled, Ord) "
                          + "VALUES (@k, @a, 1, @an, @en, 1, @o)", conn))
                        {
                            cmd.Parameters.AddWithValue("@k", m.Key);
                            cmd.Parameters.AddWithValue("@a", m.Area);
                            cmd.Parameters.AddWithValue("@an", m.NameAr);
                            cmd.Parameters.AddWithValue("@en", m.NameEn);
                            cmd.Parameters.AddWithValue("@o", ord);
                            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                        }
                    }
                }
                Ready[connStr] = true;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Holds one tblAiSkill row: its enabled flag and its parsed thresholds, looked up
        /// case-insensitively. SettingsAsync always overwrites the default Enabled value with the
        /// stored one.
        /// </summary>
        internal sealed class Setting {
            public bool Enabled = true;
            public Dictionary<string, double> Params = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Holds the latest feedback row for one skill and item. V is the stored verdict number,
        /// which SaveFeedbackAsync limits to 0 through 3. Dt is DateTime.MinValue when the column
        /// is null.
        /// </summary>
        internal sealed class Verdict { public int V; public double Impact; public string By; public DateTime Dt;
            public string Entity, Group; }

        /// <summary>
        /// Reads every tblAiSkill row, catalog and defined alike, keyed by SkillKey without regard
        /// to case. Params text has the form "name=value;name=value", as SaveSettingAsync writes
        /// it. A pair is dropped when its '=' is missing or comes first, or when the number will
        /// not parse. For example, "a=1.5;=2;b=x" yields only a=1.5. A repeated name keeps its last
        /// value.
        /// </summary>
        internal static async Task<Dictionary<string, Setting>> SettingsAsync(SqlConnection conn)
        {
            var res = new Dictionary<string, Setting>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqlCommand("SELECT SkillKey, IsEnabled, ISNULL(Params,'') AS Params "
                + "FROM dbo.tblAiSkill", conn))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    // A NULL flag reads as disabled, although the column is created NOT NULL with
                    // a default of 1.
                    var p = new Setting { Enabled = !(r["IsEnabled"] is DBNull) && Convert.ToBoolean(r["IsEnabled"]) };
                    foreach (var pair in Convert.ToString(r["Params"]).Split(';'))
                    {
                        int eq = pair.IndexOf('=');
                        double v;
                        // Invariant culture matches the "R" invariant format used when saving.
                        // Under a culture with a comma decimal separator, "0.5" is still read as
                        // one half.
                        if (eq > 0 && double.TryParse(pair.Substring(eq + 1),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                            p.Params[pair.Substring(0, eq).Trim()] = v;
                    }
                    res[Convert.ToString(r["SkillKey"])] = p;
                }
            return res;
        }

        // أحدث حكم لكل (مهارة، عنصر). الكل في استعلام واحد، لا استعلام لكل عنصر.
        internal static async Task<Dictionary<string, Verdict>> VerdictsAsync(SqlConnection conn)
        {
            // The key is "SkillKey|ItemKey" compared ordinally, so case matters here, unlike in
            // the settings map. Callers must build lookup keys with the same case as the stored
            // values.
            var res = new Dictionary<string, Verdict>(StringComparer.Ordinal);
            // The derived table keeps MAX(FID) for each (SkillKey, ItemKey). FID is an identity
            // column, so this is the last row inserted. For example, FID 7 with verdict 1 and FID
            // 12 with verdict 0 for the same pair yield verdict 0. The index on (SkillKey,
            // ItemKey, FID) serves this grouping.
            const string sql =
                "SELECT f.SkillKey, f.ItemKey, f.Verdict, ISNULL(f.Impact,0) AS Impact, "
              + "ISNULL(f.UserName,'') AS UserName, f.Dt, ISNULL(f.EntityKey,'') AS EntityKey, "
              + "ISNULL(f.GroupKey,'') AS GroupKey FROM dbo.tblAiSkillFeedback f "
              + "JOIN (SELECT MAX(FID) AS FID FROM dbo.tblAiSkillFeedback GROUP BY SkillKey, ItemKey) x ON x.FID = f.FID";
            using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 })
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                    res[Convert.ToString(r["SkillKey"]) + "|" + Convert.ToString(r["ItemKey"])] =
                        new Verdict { V = Convert.ToInt32(r["Verdict"]),
                                      Impact = Convert.ToDouble(r["Impact"]),
                                      By = Convert.ToString(r["UserName"]),
                                      Dt = r["Dt"] is DBNull ? DateTime.MinValue : Convert.ToDateTime(r["Dt"]),
                                      Entity = Convert.ToString(r["EntityKey"]),
                                      Group = Convert.ToString(r["GroupKey"]) };
            return res;
        }

        // ---------------------------- مهارات مُعرَّفة: قراءة --------------------------

        // هل هذا المفتاح لمهارة مُعرَّفة؟ يكفي للتمييز من المُصنَّفة.
        public static bool IsDefinedKey(string key)
        {
            // The prefix test ignores case, so "DEF.x" also counts as a defined key.
            return !string.IsNullOrEmpty(key) && key.StartsWith(DefinedPrefix, StringComparison.OrdinalIgnoreCase);
        }

        // كل المُعرَّفة من الجدول، صحيحةٌ تعريفُها فقط. الخطأ صُدّ عند الحفظ،
        // وما يصل هنا تعريفة كُتبت مباشرةً في القاعدة — لا تنهار الدورة لها:
        // يُتجاوز صمتاً.
        internal sealed class DefinedSkill { public string Key; public bool Enabled; public AiRuleSpec Spec; }

        /// <summary>
        /// Only Kind 2 rows are read. A row's enabled flag is returned beside its spec, not
        /// filtered on, so disabled defined skills are listed too. Validate is called with true,
        /// which only picks the message language; only a non-null result matters here.
        /// </summary>
        internal static async Task<List<DefinedSkill>> DefinedAsync(SqlConnection conn)
        {
            var res = new List<DefinedSkill>();
            // Ord is 1000 plus the count of defined rows at insert time, so a deletion can make a
            // later insert repeat an Ord. SkillKey then breaks the tie.
            const string sql = "SELECT SkillKey, IsEnabled, Def FROM dbo.tblAiSkill WHERE Kind = 2 ORDER BY Ord, SkillKey";
            using (var cmd = new SqlCommand(sql, conn))
            using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    var spec = AiRuleSpec.FromJson(r["Def"] is DBNull ? null : Convert.ToString(r["Def"]));
                    if (spec == null || AiRule.Validate(spec, true) != null) continue;
                    res.Add(new DefinedSkill {
                        Key = Convert.ToString(r["SkillKey"]),
                        Enabled = !(r["IsEnabled"] is DBNull) && Convert.ToBoolean(r["IsEnabled"]),
                        Spec = spec });
                }
            return res;
        }

        // حفظ تعريفة جديدة ويعيد مفتاحها، أو سببَ رفضها. الحدّ يُصدّ هنا ويظهر
        // في الواجهة، لا عند الفشل في الإدراج: من يبلغ الحدّ ويرى خطأ
        // SQL لا يدري هل هو حظرٌ قصد به أم عطلٌ في القاعدة.
        public static async Task<Tuple<string, string>> SaveDefinedAsync(AiRuleSpec spec, bool ar, int userId, string connStr)
        {
            string bad = AiRule.Validate(spec, ar);
            if (bad != null) return Tuple.Create((string)null, bad);
            if (!await EnsureAsync(connStr).ConfigureAwait(false)) return Tuple.Create((string)null, ar ? "تعذّر إنشاء جدول المهارات في القاعدة." : "The skills table could not be created.");
            // 10 خانات سِتّ عشريّة بعد البادئة.
            string key = DefinedPrefix + Guid.NewGuid().ToString("N").Substring(0, 10);
            using (var conn = new SqlConnection(connStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // The count covers every Kind 2 row, enabled or not. With 30 rows already stored,
                // the method returns the limit message and inserts nothing.
                using (var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.tblAiSkill WHERE Kind = 2", conn))
                {
                    int have = Convert.ToInt32(await cmd.ExecuteScalarAsync().ConfigureAwait(false));
                    if (have >= MaxDefined)
                        return Tuple.Create((string)null, ar ? "بلغت المهارات المعرّفة حدها (" + MaxDefined + "). احذف مهارة قبل إضافة أخرى."
                                                             : "Defined skills reached their limit (" + MaxDefined + "). Delete one before adding another.");
                }
                // Ord is 1000 plus the current defined count. For example, with 3 defined skills
                // the new one gets 1003, which sorts it after seeded catalog rows whose Ord stays
                // below 1000.
                using (var cmd = new SqlCommand("INSERT INTO dbo.tblAiSkill "
                    + "(SkillKey, Area, Kind, ANa, ENa, IsEnabled, Params, Ord, Def, ModUser, ModDate) "
                    + "VALUES (@k, @a, 2, @an, @en, 0, NULL, 1000 + (SELECT COUNT(*) FROM dbo.tblAiSkill WHERE Kind = 2), @d, @u, GETDATE())", conn))
                {
                    cmd.Parameters.AddWithValue("@k", key);
                    // Only a Source exactly equal to "customers" (ordinal comparison) maps to area
                    // "acc". Any other source, null included, maps to "stock".
                    cmd.Parameters.AddWithValue("@a", spec.Source == "customers" ? "acc" : "stock");
                    cmd.Parameters.AddWithValue("@an", spec.NameAr);
                    cmd.Parameters.AddWithValue("@en", spec.NameEn);
                    cmd.Parameters.AddWithValue("@d", spec.ToJson());
                    cmd.Parameters.AddWithValue("@u", userId);
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            return Tuple.Create(key, (string)null);
        }

        // حذف مهارة مُعرَّفة مع أحكامها ومسارها. لا تُحذف المُصنَّفة من هنا:
        // المفتاح المُعرَّف يكفي ليُصدّها، إذ لا يمكن أن تطابقه مبنيّة.
        public static async Task<bool> DeleteDefinedAsync(string key, string connStr)
        {
            if (!IsDefinedKey(key) || key.Length > 40) return false;
            if (!await EnsureAsync(connStr).ConfigureAwait(false)) return false;
            using (var conn = new SqlConnection(connStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SqlCommand(
                    "DELETE FROM dbo.tblAiSkill WHERE SkillKey = @k AND Kind = 2; "
                  + "DECLARE @n int; SET @n = @@ROWCOUNT; "
                  + "IF @n > 0 BEGIN DELETE FROM dbo.tblAiSkillFeedback WHERE SkillKey = @k; "
                  + "DELETE FROM dbo.tblAiSkillTrack WHERE SkillKey = @k; END; SELECT @n;", conn))
                {
                    cmd.Parameters.AddWithValue("@k", key);
                    return Convert.ToInt32(await cmd.ExecuteScalarAsync().ConfigureAwait(false)) > 0;
                }
            }
        }

        // حفظ حالة مهارة وعَتَبها. المُعرَّفة: الحالة وحدها. المُصنَّفة: كل عتبة
        // تُحصَر بين حدّيها في الكتالوج، والمفقودة تأخذ قيمتها الافتراضية.
        public static async Task<bool> SaveSettingAsync(AiSkSetting s, int userId, string connStr)
        {
            if (s == null || string.IsNullOrWhiteSpace(s.Key)) return false;
            if (IsDefinedKey(s.Key))
            {
                if (!await EnsureAsync(connStr).ConfigureAwait(false)) return false;
                using (var conn = new SqlConnection(connStr))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    using (var cmd = new SqlCommand("UPDATE dbo.tblAiSkill SET IsEnabled = @e, ModUser = @u, ModDate = GETDATE() "
                        + "WHERE SkillKey = @k AND Kind = 2", conn))
                    {
                        cmd.Parameters.AddWithValue("@k", s.Key.Trim());
                        cmd.Parameters.AddWithValue("@e", s.Enabled);
                        cmd.Parameters.AddWithValue("@u", userId);
                        return await cmd.ExecuteNonQueryAsync().ConfigureAwait(false) > 0;
                    }
                }
            }
            var def = AiSkillData.Catalog.FirstOrDefault(d => string.Equals(d.Key, s.Key, StringComparison.OrdinalIgnoreCase));
            if (def == null) return false;
            if (!await EnsureAsync(connStr).ConfigureAwait(false)) return false;
            var parts = new List<string>();
            foreach (var p in def.Params)
            {
                double v;
                // A value that is missing, NaN or infinite takes the catalog default, and the
                // result is then clamped. For example, with Min 1, Max 90 and default 30, an input
                // of 120 is stored as 90 and NaN is stored as 30.
                if (s.Params == null || !s.Params.TryGetValue(p.Key, out v) || double.IsNaN(v) || double.IsInfinity(v))
                    v = p.Def;
                v = Math.Max(p.Min, Math.Min(p.Max, v));
                // The "R" format with invariant culture writes a string that SettingsAsync parses
                // back to the same double.
                parts.Add(p.Key + "=" + v.ToString("R", CultureInfo.InvariantCulture));
            }
            using (var conn = new SqlConnection(connStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // An upsert: update first, insert a Kind 1 row only if no row matched. The cached
                // EnsureAsync result does not seed again, so the insert restores a catalog row
                // removed after seeding. The insert sets no Ord, so that row takes the column
                // default 0.
                using (var cmd = new SqlCommand(
                    "UPDATE dbo.tblAiSkill SET IsEnabled = @e, Params = @p, ModUser = @u, ModDate = GETDATE() WHERE SkillKey = @k; "
                  + "IF @@ROWCOUNT = 0 INSERT INTO dbo.tblAiSkill (SkillKey, Area, Kind, ANa, ENa, IsEnabled, Params, ModUser, ModDate) "
                  + "VALUES (@k, @a, 1, @an, @en, @e, @p, @u, GETDATE())", conn))
                {
                    cmd.Parameters.AddWithValue("@k", def.Key);
                    cmd.Parameters.AddWithValue("@a", def.Area);
                    cmd.Parameters.AddWithValue("@an", def.NameAr);
                    cmd.Parameters.AddWithValue("@en", def.NameEn);
                    cmd.Parameters.AddWithValue("@e", s.Enabled);
                    cmd.Parameters.AddWithValue("@p", string.Join(";", parts));
                    cmd.Parameters.AddWithValue("@u", userId);
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            return true;
        }

        // حكم المدير على عنصر. يُضاف سطراً جديداً، والأحدث هو ما يُقرأ.
        public static async Task<bool> SaveFeedbackAsync(AiSkFeedback f, int userId, string userName, string connStr)
        {
            if (f == null || string.IsNullOrWhiteSpace(f.Skill) || string.IsNullOrWhiteSpace(f.ItemKey)) return false;
            if (f.Verdict < 0 || f.Verdict > 3) return false;
            // A prefixed key of at most 40 characters is accepted without checking that it exists
            // in tblAiSkill. Any other key must name a catalog entry, compared without regard to
            // case.
            if (!IsDefinedKey(f.Skill) || f.Skill.Length > 40)
            {
                if (!AiSkillData.Catalog.Any(d => string.Equals(d.Key, f.Skill, StringComparison.OrdinalIgnoreCase)))
                    return false;
            }
            if (!await EnsureAsync(connStr).ConfigureAwait(false)) return false;
            double imp = double.IsNaN(f.Impact) || double.IsInfinity(f.Impact) ? 0 : f.Impact;
            using (var conn = new SqlConnection(connStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                using (var cmd = new SqlCommand("INSERT INTO dbo.tblAiSkillFeedback "
                    + "(SkillKey, ItemKey, Verdict, Impact, Note, UserId, UserName, EntityKey, GroupKey) "
                    + "VALUES (@s, @i, @v, @m, @n, @u, @un, @e, @g)", conn))
                {
                    cmd.Parameters.AddWithValue("@s", f.Skill.Trim());
                    // ItemKey is non-blank here, so Cut cannot return null. Keys longer than 100
                    // characters are truncated, so two keys that share their first 100 characters
                    // land in the same VerdictsAsync entry.
                    cmd.Parameters.AddWithValue("@i", Cut(f.ItemKey.Trim(), 100));
                    cmd.Parameters.AddWithValue("@v", f.Verdict);
                    cmd.Parameters.AddWithValue("@m", imp);
                    cmd.Parameters.AddWithValue("@n", (object)Cut(f.Note, 400) ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@u", userId);
                    cmd.Parameters.AddWithValue("@un", (object)Cut(userName, 100) ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@e", (object)Cut(f.Entity, 100) ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@g", (object)Cut(f.Group, 150) ?? DBNull.Value);
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            return true;
        }

        /// <summary>
        /// Blank or null input gives null, which callers store as DB NULL. Otherwise the text is
        /// trimmed and then cut to n characters. For example, Cut("  abc  ", 2) gives "ab".
        /// </summary>
        private static string Cut(string s, int n)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            return s.Length <= n ? s : s.Substring(0, n);
        }

        /// <summary>
        /// Shared across the process and keyed by connection string without regard to case. Nothing
        /// in this class removes an entry, so tables dropped while the process runs are not
        /// recreated by EnsureAsync.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> Ready =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each statement creates its table, index or column only when it is missing. The EntityKey
        /// and GroupKey ALTERs bring an older feedback table up to the current shape.
        /// tblAiSkillBase, tblAiSkillRun and tblAiSkillFix are only created in this class.
        /// tblAiSkillTrack is also cleared per key by DeleteDefinedAsync.
        /// </summary>
        private static readonly string[] Ddl =
        {
            "IF OBJECT_ID('dbo.tblAiSkill','U') IS NULL CREATE TABLE dbo.tblAiSkill ( "
          + "SkillKey nvarchar(40) NOT NULL CONSTRAINT PK_tblAiSkill PRIMARY KEY, "
          + "Area nvarchar(10) NOT NULL CONSTRAINT DF_tblAiSkill_Area DEFAULT(N''), "
          + "Kind tinyint NOT NULL CONSTRAINT DF_tblAiSkill_Kind DEFAULT(1), "
          + "ANa nvarchar(150) NULL, ENa nvarchar(150) NULL, "
          + "IsEnabled bit NOT NULL CONSTRAINT DF_tblAiSkill_En DEFAULT(1), "
          + "Params nvarchar(1000) NULL, "
          + "Ord int NOT NULL CONSTRAINT DF_tblAiSkill_Ord DEFAULT(0), "
          + "Def nvarchar(max) NULL, ModUser int NULL, ModDate datetime NULL)",

            "IF OBJECT_ID('dbo.tblAiSkillFeedback','U') IS NULL CREATE TABLE dbo.tblAiSkillFeedback ( "
          + "FID int IDENTITY(1,1) NOT NULL CONSTRAINT PK_tblAiSkillFeedback PRIMARY KEY, "
          + "SkillKey nvarchar(40) NOT NULL, ItemKey nvarchar(100) NOT NULL, Verdict tinyint NOT NULL, "
          + "Impact float NULL, Note nvarchar(400) NULL, UserId int NULL, UserName nvarchar(100) NULL, "
          + "Dt datetime NOT NULL CONSTRAINT DF_tblAiSkillFeedback_Dt DEFAULT(GETDATE()), "
          + "EntityKey nvarchar(100) NULL, GroupKey nvarchar(150) NULL)",

            "IF OBJECT_ID('dbo.tblAiSkillFeedback','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes "
          + "WHERE name = 'IX_tblAiSkillFeedback_Key' AND object_id = OBJECT_ID('dbo.tblAiSkillFeedback')) "
          + "CREATE INDEX IX_tblAiSkillFeedback_Key ON dbo.tblAiSkillFeedback (SkillKey, ItemKey, FID)",

            "IF OBJECT_ID('dbo.tblAiSkillFeedback','U') IS NOT NULL AND COL_LENGTH('dbo.tblAiSkillFeedback','EntityKey') IS NULL "
          + "ALTER TABLE dbo.tblAiSkillFeedback ADD EntityKey nvarchar(100) NULL",

            "IF OBJECT_ID('dbo.tblAiSkillFeedback','U') IS NOT NULL AND COL_LENGTH('dbo.tblAiSkillFeedback','GroupKey') IS NULL "
          + "ALTER TABLE dbo.tblAiSkillFeedback ADD GroupKey nvarchar(150) NULL",

            "IF OBJECT_ID('dbo.tblAiSkillBase','U') IS NULL CREATE TABLE dbo.tblAiSkillBase ( "
          + "Branch int NOT NULL, Kind varchar(4) NOT NULL, RefId int NOT NULL, N int NOT NULL, "
          + "Mean float NULL, Med float NULL, Rsd float NULL, P90 float NULL, V1 float NULL, V2 float NULL, V3 float NULL, "
          + "LastD datetime NULL, AsOf datetime NOT NULL, CalcDate datetime NOT NULL, "
          + "CONSTRAINT PK_tblAiSkillBase PRIMARY KEY (Branch, Kind, RefId))",

            "IF OBJECT_ID('dbo.tblAiSkillRun','U') IS NULL CREATE TABLE dbo.tblAiSkillRun ( "
          + "RunId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_tblAiSkillRun PRIMARY KEY, "
          + "Dt datetime NOT NULL CONSTRAINT DF_tblAiSkillRun_Dt DEFAULT(GETDATE()), "
          + "UserId int NULL, UserName nvarchar(100) NULL, Branch int NOT NULL, "
          + "FromDate datetime NOT NULL, ToDate datetime NOT NULL, Total int NULL, Critical int NULL, "
          + "Impact float NULL, NewN int NULL, GoneN int NULL, Ongoing int NULL, Millis int NULL, Sigs nvarchar(max) NULL)",

            "IF OBJECT_ID('dbo.tblAiSkillRun','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes "
          + "WHERE name = 'IX_tblAiSkillRun_Series' AND object_id = OBJECT_ID('dbo.tblAiSkillRun')) "
          + "CREATE INDEX IX_tblAiSkillRun_Series ON dbo.tblAiSkillRun (Branch, FromDate, RunId)",

            "IF OBJECT_ID('dbo.tblAiSkillTrack','U') IS NULL CREATE TABLE dbo.tblAiSkillTrack ( "
          + "Branch int NOT NULL, FromDate datetime NOT NULL, SkillKey nvarchar(40) NOT NULL, ItemKey nvarchar(100) NOT NULL, "
          + "Subject nvarchar(200) NULL, Code nvarchar(60) NULL, Sev varchar(5) NULL, "
          + "FirstSeen datetime NOT NULL, LastSeen datetime NOT NULL, FirstImpact float NULL, LastImpact float NULL, "
          + "GoneDt datetime NULL, Origin tinyint NOT NULL CONSTRAINT DF_tblAiSkillTrack_Origin DEFAULT(0), "
          + "CONSTRAINT PK_tblAiSkillTrack PRIMARY KEY (Branch, FromDate, SkillKey, ItemKey))",

            "IF OBJECT_ID('dbo.tblAiSkillFix','U') IS NULL CREATE TABLE dbo.tblAiSkillFix ( "
          + "FixId int IDENTITY(1,1) NOT NULL CONSTRAINT PK_tblAiSkillFix PRIMARY KEY, "
          + "Dt datetime NOT NULL CONSTRAINT DF_tblAiSkillFix_Dt DEFAULT(GETDATE()), "
          + "UserId int NULL, UserName nvarchar(100) NULL, SkillKey nvarchar(40) NOT NULL, ItemKey nvarchar(100) NULL, "
          + "Kind varchar(10) NOT NULL, AID int NOT NULL, Summary nvarchar(2000) NULL, RowsN int NULL, "
          + "OldVals nvarchar(max) NULL, NewVals nvarchar(max) NULL)"
        };
    }
}
