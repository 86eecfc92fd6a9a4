/*
 * Keeps a per-branch, per-period record of each skill's findings across runs, so that a run can
 * label its findings as new, ongoing or gone. ApplyAsync reads the recent run log and the stored
 * item rows and picks a baseline run. It then walks each skill's findings to update or create rows
 * and to mark unseen rows gone, and fills in the result counts. Finally it bulk-copies the touched
 * rows into a temp table and, in one transaction, replaces the rows of the skills just run, prunes
 * old and idle rows and logs the run. RunsAsync, ParseSigs, Cut and Iso are the helpers it calls
 * along the way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

// تسجيل الفحوصات لتمييز الجديد عن الموجود.
namespace Visual.Analytics
{
    /// <summary>
    /// Static and stateless: all state lives in tblAiSkillTrack and tblAiSkillRun, which are read
    /// and written on one connection per call.
    /// </summary>
    internal static class AiSkillTrack
    {
        public const int KeepGoneDays = 120;   // مدة الاحتفاظ بالبنود التي زالت
        /// <summary>
        /// Also sizes the idle window: 10 × 18 = 180 days without a run for a branch and period
        /// drops all of its track rows.
        /// </summary>
        public const int HistoryRuns = 10;     // عدد التشغيلات الظاهرة في سجل المستخدم

        /// <summary>
        /// One stored item of a skill, keyed in memory by Skill + "|" + Item. Gone stays null while
        /// the item is still present.
        /// </summary>
        private sealed class Row
        {
            public string Skill, Item, Subject, Code, Sev;
            public DateTime First, Last;
            public double FirstImp, LastImp;
            public DateTime? Gone;
            /// <summary>
            /// 0 when the item first appeared on a run whose skill signature was unchanged and a
            /// baseline existed, else 1. Only rows with 0 can be flagged new.
            /// </summary>
            public byte Origin;
        }

        /// <summary>
        /// One row of tblAiSkillRun as read by RunsAsync. Sigs holds the key=value lines that
        /// ParseSigs splits.
        /// </summary>
        private sealed class RunRow
        {
            public int Id;
            public DateTime Dt;
            public DateTime To;
            public string User, Sigs;
            public int Total, Critical, New, Gone;
            public double Impact;
        }

        // تطبيق التتبع على النتائج بعد فحصها. لا يُخزّن إن كان تاريخ النهاية أقدم من آخر تشغيل للفترة.
        public static async Task ApplyAsync(string connStr, int branch, DateTime from, DateTime to,
            int userId, string userName, Dictionary<string, List<AiSkFinding>> found,
            Dictionary<string, string> sigs, Dictionary<string, AiSkRun> runs, AiSkResult res, bool ar)
        {
            // One timestamp stamps every touched row and the run itself, so all times from one
            // call are equal and compare cleanly with a baseline's Dt.
            DateTime now = DateTime.Now;
            using (var conn = new SqlConnection(connStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // Holds up to HistoryRuns runs, newest first, so its first element is the latest
                // run of this branch and period.
                var hist = await RunsAsync(conn, branch, from,
                    "SELECT TOP " + HistoryRuns + " * FROM dbo.tblAiSkillRun WHERE Branch = @b AND FromDate = @f ORDER BY RunId DESC").ConfigureAwait(false);
                RunRow last = hist.FirstOrDefault();
                // Only an earlier end date is refused; a rerun with the same end date goes on.
                // Example: the latest run ended on day 31 and this one ends on day 30, so nothing
                // is written and only history and a note are returned.
                if (last != null && to.Date < last.To.Date)
                {
                    res.Tracked = false;
                    res.History = hist.Select(h => Log(h)).ToList();
                    res.Notes.Add(ar
                        ? "تاريخ النهاية أقدم من آخر تشغيل لهذه الفترة (" + Iso(last.To) + ")، فهذا التشغيل لا يُسجَّل ولا يُقارن."
                        : "The end date is earlier than the last run of this period (" + Iso(last.To) + "), so this run is not logged or compared.");
                    return;
                }

                // The baseline is the latest run from before today; if there is none, the very
                // first run of the period is used. With no run at all, cmp stays null and the new
                // and gone counts become -1. Runs from today are never chosen while an older run
                // exists, so items first seen on any run today stay new on every rerun the same
                // day.
                var cmp = (await RunsAsync(conn, branch, from,
                        "SELECT TOP 1 * FROM dbo.tblAiSkillRun WHERE Branch = @b AND FromDate = @f AND Dt < @today ORDER BY RunId DESC",
                        now.Date).ConfigureAwait(false)).FirstOrDefault()
                    ?? (await RunsAsync(conn, branch, from,
                        "SELECT TOP 1 * FROM dbo.tblAiSkillRun WHERE Branch = @b AND FromDate = @f ORDER BY RunId").ConfigureAwait(false)).FirstOrDefault();

                // Holds every stored row of the period for all skills, keyed Skill|Item. Later
                // steps update these rows in place and add new ones.
                var rows = new Dictionary<string, Row>(StringComparer.Ordinal);
                using (var cmd = new SqlCommand("SELECT SkillKey, ItemKey, ISNULL(Subject,'') Subject, ISNULL(Code,'') Code, ISNULL(Sev,'') Sev, " +
                    "FirstSeen, LastSeen, ISNULL(FirstImpact,0) FirstImpact, ISNULL(LastImpact,0) LastImpact, GoneDt, Origin " +
                    "FROM dbo.tblAiSkillTrack WHERE Branch = @b AND FromDate = @f", conn) { CommandTimeout = 120 })
                {
                    cmd.Parameters.AddWithValue("@b", branch);
                    cmd.Parameters.Add("@f", SqlDbType.DateTime).Value = from.Date;
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await r.ReadAsync().ConfigureAwait(false))
                        {
                            var x = new Row
                            {
                                Skill = Convert.ToString(r["SkillKey"]), Item = Convert.ToString(r["ItemKey"]),
                                Subject = Convert.ToString(r["Subject"]), Code = Convert.ToString(r["Code"]),
                                Sev = Convert.ToString(r["Sev"]), First = Convert.ToDateTime(r["FirstSeen"]),
                                Last = Convert.ToDateTime(r["LastSeen"]), FirstImp = Convert.ToDouble(r["FirstImpact"]),
                                LastImp = Convert.ToDouble(r["LastImpact"]),
                                Gone = r["GoneDt"] is DBNull ? (DateTime?)null : Convert.ToDateTime(r["GoneDt"]),
                                Origin = Convert.ToByte(r["Origin"])
                            };
                            // If a key repeats, the last row read is kept.
                            rows[x.Skill + "|" + x.Item] = x;
                        }
                }

                // With no last run this is empty, so every skill counts as changed below.
                var lastSigs = ParseSigs(last == null ? null : last.Sigs);
                var upsert = new List<Row>();
                int nNew = 0, nGone = 0, nOn = 0;

                foreach (var kv in found)
                {
                    string sk = kv.Key;
                    string cur, prev;
                    sigs.TryGetValue(sk, out cur);
                    // A skill is changed when there is no previous run, when it was absent from
                    // that run's signatures, or when its signature differs. A skill with no
                    // signature now (cur is null) compares unequal to any stored one.
                    bool changed = last == null || !lastSigs.TryGetValue(sk, out prev) || prev != cur;

                    // runs must hold an entry for every key of found, because the indexer throws
                    // on a missing key.
                    var meta = runs[sk];
                    int newN = 0, goneN = 0;

                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var f in kv.Value)
                    {
                        // Keys are trimmed and cut to 100 characters to match the stored column.
                        // Two keys that differ only past that point count as one, and only the
                        // first is processed.
                        string ik = Cut(f.ItemKey, 100);
                        if (string.IsNullOrEmpty(f.ItemKey) || !seen.Add(ik)) continue;
                        // Impact is stored as a magnitude, so -5 and 5 are recorded alike.
                        double imp = Math.Abs(f.Impact);
                        Row x;
                        // A live row keeps its First and FirstImp and takes only the latest
                        // values.
                        if (rows.TryGetValue(sk + "|" + ik, out x)
                            // إعادة ظهور بند كان معلَّماً "زال" تُحسب جديدة وتُنقل إلى الحالي
                            && !x.Gone.HasValue)
                        {
                            x.Last = now; x.LastImp = imp;
                            x.Sev = f.Sev; x.Subject = f.Subject; x.Code = f.Code;
                        }
                        else
                        {
                            // A new row, or one replacing a gone row, starts with First = now.
                            // Origin 0 needs both an unchanged skill and a baseline. On a first
                            // run, or after the skill's signature changed, Origin is 1, so these
                            // items are not reported as new.
                            x = new Row
                            {
                                Skill = sk, Item = ik, Subject = f.Subject, Code = f.Code, Sev = f.Sev,
                                First = now, Last = now, FirstImp = imp, LastImp = imp,
                                Origin = (byte)(!changed && cmp != null ? 0 : 1)
                            };
                            rows[sk + "|" + ik] = x;
                        }
                        // Every seen item is written back, whether updated or new.
                        upsert.Add(x);
                    }

                    // A second pass stamps each finding with its row's first date and impact,
                    // including the duplicates skipped above.
                    foreach (var f in kv.Value)
                    {
                        Row x;
                        if (!string.IsNullOrEmpty(f.ItemKey) && rows.TryGetValue(sk + "|" + Cut(f.ItemKey, 100), out x))
                        {
                            f.Since = Iso(x.First);
                            f.FirstImpact = Math.Round(x.FirstImp, 2);
                            // Example: the baseline ran yesterday at 09:00 and the row was first
                            // seen today at 10:00 with Origin 0, so it is new. A row with Origin 1
                            // is never new.
                            f.IsNew = cmp != null && x.Origin == 0 && x.First > cmp.Dt;
                        }
                    }
                    // Hidden findings are stamped but left out of the counts.
                    newN = kv.Value.Where(f => !f.Hidden).Count(f => f.IsNew);

                    // ما غاب عن التشغيل صار "زال"، وما مرّ عليه وقت طويل يُحذف
                    foreach (var x in rows.Values.Where(z => z.Skill == sk && !seen.Contains(z.Item)).ToList())
                    {
                        if (!x.Gone.HasValue)
                        {
                            // Skipped rows are not added to upsert, and the later DELETE clears
                            // every stored row of the skills in found, so such rows leave the
                            // table.
                            if (changed) continue; // تغيّر الفحص فغيابه لا يعني أن البند زال
                            x.Gone = now;
                        }
                        // Rows gone longer than KeepGoneDays are likewise left out and so removed.
                        if (x.Gone.Value < now.AddDays(-KeepGoneDays)) continue; // جاوز فترة الاحتفاظ
                        upsert.Add(x);
                        // Gone rows dated after the baseline are reported. A row marked gone on an
                        // earlier rerun today still passes this test and is reported again.
                        if (cmp != null && x.Gone.Value > cmp.Dt)
                        {
                            goneN++;
                            res.Resolved.Add(new AiSkGone { Skill = sk, SkillName = meta.Name, Area = meta.Area,
                                Subject = x.Subject, Code = x.Code, Sev = x.Sev, Impact = Math.Round(x.LastImp, 2),
                                Since = Iso(x.First), GoneDate = Iso(x.Gone.Value) });
                        }
                    }

                    // -1 marks that no baseline existed to compare against.
                    meta.New = cmp == null ? -1 : newN;
                    meta.Gone = cmp == null ? -1 : goneN;
                    nNew += newN; nGone += goneN;
                    nOn += kv.Value.Where(f => !f.Hidden).Count(f => !f.IsNew);
                }

                // Only the 300 gone items with the largest last impact are kept.
                res.Resolved = res.Resolved.OrderByDescending(g => g.Impact).Take(300).ToList();
                res.New = nNew; res.Gone = nGone; res.Ongoing = nOn;
                if (cmp != null)
                    res.Compare = new AiSkCompare
                    {
                        Date = cmp.Dt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), User = cmp.User,
                        // إجمالي وتأثير التشغيل السابق لتقدير مدى التغيّر تقريباً
                        Total = cmp.Total, Impact = cmp.Impact, New = nNew, Gone = nGone, Ongoing = nOn
                    };

                // بصمات التشغيل السابق مع بصمات الفحوصات المُشغَّلة الآن
                var merged = new Dictionary<string, string>(lastSigs, StringComparer.OrdinalIgnoreCase);
                // Skills not run now keep their signature from the last run, so a later run still
                // compares against it. A current value overwrites the old one.
                foreach (var kv in sigs) merged[kv.Key] = kv.Value;

                // السجل وصيانة الجدول في معاملة واحدة: إن سقط تشغيل تبقى الحالة على ما كانت
                var t = new DataTable();
                // Column names must match tblAiSkillTrack, because the bulk copy maps each column
                // by name onto the temp table copied from it.
                t.Columns.Add("Branch", typeof(int)); t.Columns.Add("FromDate", typeof(DateTime));
                t.Columns.Add("SkillKey", typeof(string)); t.Columns.Add("ItemKey", typeof(string));
                t.Columns.Add("Subject", typeof(string)); t.Columns.Add("Code", typeof(string));
                t.Columns.Add("Sev", typeof(string)); t.Columns.Add("FirstSeen", typeof(DateTime));
                t.Columns.Add("LastSeen", typeof(DateTime)); t.Columns.Add("FirstImpact", typeof(double));
                t.Columns.Add("LastImpact", typeof(double)); t.Columns.Add("GoneDt", typeof(DateTime));
                t.Columns.Add("Origin", typeof(byte));
                // Text values are cut to 100, 200, 60 and 5 characters, and a null Gone becomes
                // DBNull.
                foreach (var x in upsert)
                    t.Rows.Add(branch, from.Date, x.Skill, Cut(x.Item, 100), Cut(x.Subject, 200), Cut(x.Code, 60), Cut(x.Sev, 5),
                        x.First, x.Last, x.FirstImp, x.LastImp, x.Gone.HasValue ? (object)x.Gone.Value : DBNull.Value, x.Origin);

                // #ait lives in this connection's session, so the bulk copy and the transaction
                // must use this same connection. Any existing #ait is dropped first so that SELECT
                // INTO does not fail.
                using (var cmd = new SqlCommand("IF OBJECT_ID('tempdb..#ait') IS NOT NULL DROP TABLE #ait; SELECT TOP 0 * INTO #ait FROM dbo.tblAiSkillTrack;", conn))
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                // This load runs before the transaction, so a failure here leaves the stored rows
                // unchanged.
                using (var bc = new SqlBulkCopy(conn) { DestinationTableName = "#ait", BulkCopyTimeout = 300 })
                {
                    foreach (DataColumn c in t.Columns) bc.ColumnMappings.Add(c.ColumnName, c.ColumnName);
                    await bc.WriteToServerAsync(t).ConfigureAwait(false);
                }
                // One parameter name per skill key (@k0, @k1 and so on), filled in the same order
                // below.
                string keys = string.Join(",", found.Keys.Select((k, i) => "@k" + i));
                int runId;
                // The batch runs in this order: clear the rows of the skills just run, reinsert
                // the upserted rows, drop old gone rows, log the run, drop the rows of any branch
                // and period with no run since @idle, and return the new RunId. When found is
                // empty, the first DELETE is left out.
                using (var tx = conn.BeginTransaction())
                using (var cmd = new SqlCommand(
                    (found.Count > 0 ? "DELETE FROM dbo.tblAiSkillTrack WHERE Branch = @b AND FromDate = @f AND SkillKey IN (" + keys + "); " : "") +
                    "INSERT INTO dbo.tblAiSkillTrack SELECT * FROM #ait; DROP TABLE #ait; " +
                    // البنود التي زالت منذ أكثر من فترة الاحتفاظ تُحذف
                    "DELETE FROM dbo.tblAiSkillTrack WHERE Branch = @b AND FromDate = @f AND GoneDt < @old; " +
                    "DECLARE @id int; INSERT INTO dbo.tblAiSkillRun (Dt, UserId, UserName, Branch, FromDate, ToDate, Total, Critical, Impact, NewN, GoneN, Ongoing, Millis, Sigs) " +
                    "VALUES (@now, @u, @un, @b, @f, @t, @tot, @crit, @imp, @nn, @ng, @on, @ms, @sigs); SET @id = CONVERT(int, SCOPE_IDENTITY()); " +
                    "DELETE t FROM dbo.tblAiSkillTrack t WHERE NOT EXISTS (SELECT 1 FROM dbo.tblAiSkillRun r WHERE r.Branch = t.Branch AND r.FromDate = t.FromDate AND r.Dt >= @idle); " +
                    "SELECT @id;", conn, tx) { CommandTimeout = 300 })
                {
                    int i = 0;
                    foreach (string k in found.Keys) cmd.Parameters.AddWithValue("@k" + (i++), k);
                    cmd.Parameters.AddWithValue("@b", branch);
                    cmd.Parameters.Add("@f", SqlDbType.DateTime).Value = from.Date;
                    cmd.Parameters.Add("@t", SqlDbType.DateTime).Value = to.Date;
                    cmd.Parameters.Add("@now", SqlDbType.DateTime).Value = now;
                    cmd.Parameters.Add("@old", SqlDbType.DateTime).Value = now.AddDays(-KeepGoneDays);
                    cmd.Parameters.Add("@idle", SqlDbType.DateTime).Value = now.AddDays(-HistoryRuns * 18);
                    cmd.Parameters.AddWithValue("@u", userId);
                    // Cut keeps a null name as null, and it is then sent as DBNull.
                    cmd.Parameters.AddWithValue("@un", Cut(userName, 100) ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@tot", res.Total);
                    cmd.Parameters.AddWithValue("@crit", res.Critical);
                    cmd.Parameters.AddWithValue("@imp", res.Impact);
                    cmd.Parameters.AddWithValue("@nn", nNew);
                    cmd.Parameters.AddWithValue("@ng", nGone);
                    cmd.Parameters.AddWithValue("@on", nOn);
                    // Millis is clamped so that it fits the int parameter.
                    cmd.Parameters.AddWithValue("@ms", (int)Math.Min(int.MaxValue, res.Millis));
                    // Written as key=value lines joined by newlines, the format that ParseSigs
                    // reads back.
                    cmd.Parameters.AddWithValue("@sigs", string.Join("\n", merged.Select(z => z.Key + "=" + z.Value)));
                    runId = Convert.ToInt32(await cmd.ExecuteScalarAsync().ConfigureAwait(false));
                    // Commit comes only after the scalar returns. An exception disposes the
                    // transaction uncommitted, which rolls back the whole batch.
                    tx.Commit();
                }
                res.Tracked = true;

                // The new run is prepended so that history shows it first, and taking HistoryRuns
                // trims the one extra entry.
                hist.Insert(0, new RunRow { Id = runId, Dt = now, To = to.Date, User = userName, Total = res.Total,
                    Critical = res.Critical, Impact = res.Impact, New = nNew, Gone = nGone });
                res.History = hist.Take(HistoryRuns).Select(h => Log(h)).ToList();
            }
        }

        /// <summary>
        /// Maps a run row to its display entry, using invariant date formats and rounding impact to
        /// 2 places.
        /// </summary>
        private static AiSkRunLog Log(RunRow h)
        {
            return new AiSkRunLog
            {
                Date = h.Dt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), User = h.User ?? "",
                To = Iso(h.To), Total = h.Total, Critical = h.Critical, Impact = Math.Round(h.Impact, 2), New = h.New, Gone = h.Gone
            };
        }

        private static async Task<List<RunRow>> RunsAsync(SqlConnection conn, int branch, DateTime from, string sql, DateTime? today = null)
        {
            var list = new List<RunRow>();
            using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 })
            {
                cmd.Parameters.AddWithValue("@b", branch);
                cmd.Parameters.Add("@f", SqlDbType.DateTime).Value = from.Date;
                if (today.HasValue) cmd.Parameters.Add("@today", SqlDbType.DateTime).Value = today.Value;
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                        list.Add(new RunRow
                        {
                            Id = Convert.ToInt32(r["RunId"]), Dt = Convert.ToDateTime(r["Dt"]), To = Convert.ToDateTime(r["ToDate"]),
                            User = r["UserName"] is DBNull ? "" : Convert.ToString(r["UserName"]),
                            Sigs = r["Sigs"] is DBNull ? "" : Convert.ToString(r["Sigs"]),
                            Total = r["Total"] is DBNull ? 0 : Convert.ToInt32(r["Total"]),
                            Critical = r["Critical"] is DBNull ? 0 : Convert.ToInt32(r["Critical"]),
                            Impact = r["Impact"] is DBNull ? 0 : Convert.ToDouble(r["Impact"]),
                            New = r["NewN"] is DBNull ? 0 : Convert.ToInt32(r["NewN"]),
                            Gone = r["GoneN"] is DBNull ? 0 : Convert.ToInt32(r["GoneN"])
                        });
            }
            return list;
        }

        /// <summary>
        /// Splits lines at the first '=' and trims both sides. Lines with no '=' or starting with
        /// it are skipped, and a later key wins. Example: "a=1\nb=x=y" gives a → 1 and b → x=y.
        /// Keys compare ignoring case, and null input gives an empty map.
        /// </summary>
        private static Dictionary<string, string> ParseSigs(string s)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (s ?? "").Split('\n'))
            {
                int i = part.IndexOf('=');
                if (i > 0) d[part.Substring(0, i).Trim()] = part.Substring(i + 1).Trim();
            }
            return d;
        }

        /// <summary>
        /// Trims, then cuts to n characters; null stays null. Example: Cut("  abcd ", 3) gives
        /// "abc".
        /// </summary>
        private static string Cut(string s, int n) { if (s == null) return null; s = s.Trim(); return s.Length <= n ? s : s.Substring(0, n); }
        /// <summary>
        /// Date only, in the invariant culture, so the output does not depend on the server's
        /// locale.
        /// </summary>
        private static string Iso(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    }
}
