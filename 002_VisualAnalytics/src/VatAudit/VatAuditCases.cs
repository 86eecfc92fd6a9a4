using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace Visual.Analytics.VatAudit {

    /// <summary>
    /// Saved file-recon cases. One row per file the user has built a mapping for, kept so a
    /// reconciliation can be checked again two weeks later without re-picking columns — and so,
    /// when an answer comes back that disputes the reconciliation, the case is already open.
    ///
    /// The file is stored (varbinary) rather than only its numbers, for one reason: the mapping
    /// is the expensive half to build, and it can only ever be achieved again with the file in hand.
    /// Keeping it makes a saved case self-sufficient.
    /// </summary>
    public static class VatAuditCases
    {
        public const string Table = "tblVatAuditCase";

        /// <summary>Big enough for any spreadsheet a company will send us, small enough that a
        /// run-away upload cannot fill the table.</summary>
        public const int MaxBytes = 60 * 1024 * 1024;

        const string Cols =
            "Id, FileName, FileSize, Status, SheetName, Map, Ticket, Company, Contact, Phone, Note, Basis, " +
            "FileRows, CONVERT(varchar(10), DateFrom, 120), CONVERT(varchar(10), DateTo, 120), " +
            "FileAsGiven, OurForFile, MissingFromFile, Counts, Advice, ReconBy, CONVERT(varchar(16), ReconAt, 120), " +
            "CASE WHEN ReplyBody IS NULL THEN 0 ELSE 1 END, ReplyBy, CONVERT(varchar(16), ReplyAt, 120), " +
            "CONVERT(varchar(10), SentOn, 120), CONVERT(varchar(10), ClosedOn, 120), CreatedBy, " +
            "CONVERT(varchar(16), CreatedAt, 120), Via";

        static string S(SqlDataReader r, int i) { return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture); }
        static decimal? Dn(SqlDataReader r, int i) { return r.IsDBNull(i) ? (decimal?)null : Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture); }
        static int I(SqlDataReader r, int i) { return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture); }

        static string Cut(string s, int max)
        {
            s = (s ?? "").Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>Empty string means SQL NULL — a blank box has no business being a stored "".</summary>
        static object Db(string s)
        {
            return string.IsNullOrEmpty(s) ? (object)DBNull.Value : s;
        }

        static bool Exists(SqlConnection cn)
        {
            using (var c = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo." + Table + "', N'U') IS NULL THEN 0 ELSE 1 END", cn))
                return Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>Creates the table if its DDL has not been run.</summary>
        public static void Ensure(SqlConnection cn)
        {
            if (Exists(cn)) return;
            try
            {
                using (var c = new SqlCommand(
                    "IF OBJECT_ID(N'dbo.tblVatAuditCase', N'U') IS NULL " +
                    "CREATE TABLE dbo.tblVatAuditCase (" +
                    "  Id               int IDENTITY(1,1) NOT NULL CONSTRAINT PK_tblVatAuditCase PRIMARY KEY," +
                    "  FileName         nvarchar(260)     NOT NULL," +
                    "  FileSize         int               NOT NULL," +
                    "  FileHash         char(64)          NULL," +
                    "  FileData         varbinary(max)    NOT NULL," +
                    "  Status           tinyint           NOT NULL CONSTRAINT DF_tblVatAuditCase_Status DEFAULT (0)," +
                    "  SheetName        nvarchar(200)     NULL," +
                    "  Map              varchar(100)      NULL," +
                    "  Ticket           nvarchar(100)     NULL," +
                    "  Company          nvarchar(200)     NULL," +
                    "  Contact          nvarchar(200)     NULL," +
                    "  Phone            nvarchar(50)      NULL," +
                    "  Note             nvarchar(1000)    NULL," +
                    "  Basis            varchar(10)       NULL," +
                    "  FileRows         int               NULL," +
                    "  DateFrom         date              NULL," +
                    "  DateTo           date              NULL," +
                    "  FileAsGiven      decimal(19,2)     NULL," +
                    "  OurForFile       decimal(19,2)     NULL," +
                    "  MissingFromFile  decimal(19,2)     NULL," +
                    "  Counts           varchar(120)      NULL," +
                    "  Advice           smallint          NULL," +
                    "  ReconBy          nvarchar(100)     NULL," +
                    "  ReconAt          datetime          NULL," +
                    "  ReplySubject     nvarchar(500)     NULL," +
                    "  ReplyBody        nvarchar(max)     NULL," +
                    "  ReplyBy          nvarchar(100)     NULL," +
                    "  ReplyAt          datetime          NULL," +
                    "  SentOn           date              NULL," +
                    "  ClosedOn         date              NULL," +
                    "  CreatedBy        nvarchar(100)     NULL," +
                    "  CreatedAt        datetime          NOT NULL CONSTRAINT DF_tblVatAuditCase_CreatedAt DEFAULT (GETDATE())," +
                    "  Via              varchar(10)       NULL" +
                    ")", cn) { CommandTimeout = 60 })
                    c.ExecuteNonQuery();
            }
            catch (SqlException e)
            {
                // 2714 = object already there, 2627 / 1913 = raced by another first caller.
                if (e.Number != 2714 && e.Number != 2627 && e.Number != 1913) throw;
            }
        }

        /// <summary>The exact columns a mapping resolved to, by position. The workbook carries the same
        /// information, but a saved case must not depend on opening a file that may be overwritten.</summary>
        public static string MapText(FileMapping m)
        {
            if (m == null) return "";
            int[] v = { m.Sheet, m.HeaderRow, m.Uuid, m.Number, m.Date, m.Type, m.Net, m.Vat, m.Total, m.Status, m.Seller };
            return "v1:" + string.Join(",", v.Select(x => x.ToString(CultureInfo.InvariantCulture)));
        }

        public static FileMapping ParseMap(string s)
        {
            if (string.IsNullOrWhiteSpace(s) || !s.StartsWith("v1:", StringComparison.Ordinal)) return null;
            string[] a = s.Substring(3).Split(',');
            if (a.Length != 11) return null;
            int[] v = new int[11];
            for (int i = 0; i < 11; i++)
                if (!int.TryParse(a[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v[i])) return null;
            return new FileMapping
            {
                Sheet = v[0], HeaderRow = v[1], Uuid = v[2], Number = v[3], Date = v[4],
                Type = v[5], Net = v[6], Vat = v[7], Total = v[8], Status = v[9], Seller = v[10],
            };
        }

        public static string Hash(byte[] data)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(data ?? new byte[0]).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        static ZCase Read(SqlDataReader r)
        {
            var c = new ZCase
            {
                Id = I(r, 0), FileName = S(r, 1), FileSize = I(r, 2), Status = I(r, 3),
                SheetName = S(r, 4), Map = S(r, 5), Ticket = S(r, 6), Company = S(r, 7),
                Contact = S(r, 8), Phone = S(r, 9), Note = S(r, 10), Basis = S(r, 11),
                FileRows = I(r, 12), DateFrom = S(r, 13), DateTo = S(r, 14),
                FileAsGiven = Dn(r, 15), OurForFile = Dn(r, 16), MissingFromFile = Dn(r, 17),
                Advice = r.IsDBNull(19) ? -1 : I(r, 19), ReconBy = S(r, 20), ReconAt = S(r, 21),
                HasReply = I(r, 22) == 1, ReplyBy = S(r, 23), ReplyAt = S(r, 24),
                SentOn = S(r, 25), ClosedOn = S(r, 26), CreatedBy = S(r, 27), CreatedAt = S(r, 28),
                Via = S(r, 29),
            };
            var parts = S(r, 18).Split(',');
            for (int i = 0; i < 10 && i < parts.Length; i++)
            {
                int v;
                if (int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) c.Counts[i] = v;
            }
            return c;
        }

        public static List<ZCase> List(string cs)
        {
            var list = new List<ZCase>();
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!Exists(cn)) return list;
                using (var c = new SqlCommand("SELECT " + Cols + " FROM dbo." + Table + " ORDER BY Id DESC", cn))
                using (var r = c.ExecuteReader())
                    while (r.Read()) list.Add(Read(r));
            }
            return list;
        }

        public static ZCase Get(string cs, int id)
        {
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!Exists(cn)) return null;
                using (var c = new SqlCommand("SELECT " + Cols +
                    ", ReplySubject, ReplyBody FROM dbo." + Table + " WHERE Id = @id", cn))
                {
                    c.Parameters.AddWithValue("@id", id);
                    using (var r = c.ExecuteReader())
                    {
                        if (!r.Read()) return null;
                        var x = Read(r);
                        x.ReplySubject = S(r, 30);
                        x.ReplyBody = S(r, 31);
                        return x;
                    }
                }
            }
        }

        public static byte[] Data(string cs, int id)
        {
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!Exists(cn)) return null;
                using (var c = new SqlCommand("SELECT FileData FROM dbo." + Table + " WHERE Id = @id", cn) { CommandTimeout = 120 })
                {
                    c.Parameters.AddWithValue("@id", id);
                    return c.ExecuteScalar() as byte[];
                }
            }
        }

        /// <summary>Saves a file, or returns the id it was already saved under. The same file re-uploaded
        /// is the same case — the mapping and the replies already attached to it belong with it,
        /// not on a duplicate row nobody will find.</summary>
        public static int Add(string cs, string fileName, byte[] data, string user, string via, out bool existed)
        {
            existed = false;
            string hash = Hash(data);
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                Ensure(cn);
                using (var c = new SqlCommand("SELECT TOP 1 Id FROM dbo." + Table + " WHERE FileHash = @h ORDER BY Id", cn))
                {
                    c.Parameters.AddWithValue("@h", hash);
                    object hit = c.ExecuteScalar();
                    if (hit != null && hit != DBNull.Value) { existed = true; return Convert.ToInt32(hit, CultureInfo.InvariantCulture); }
                }
                using (var c = new SqlCommand("INSERT dbo." + Table +
                    " (FileName, FileSize, FileHash, FileData, CreatedBy, Via) " +
                    "VALUES (@n, @s, @h, @d, @u, @v); SELECT CAST(SCOPE_IDENTITY() AS int)", cn) { CommandTimeout = 300 })
                {
                    c.Parameters.AddWithValue("@n", Cut(fileName, 260).Length > 0 ? Cut(fileName, 260) : "file");
                    c.Parameters.AddWithValue("@s", data == null ? 0 : data.Length);
                    c.Parameters.AddWithValue("@h", hash);
                    c.Parameters.Add("@d", SqlDbType.VarBinary, -1).Value = data ?? new byte[0];
                    c.Parameters.AddWithValue("@u", Cut(user, 100));
                    c.Parameters.AddWithValue("@v", Cut(via, 10));
                    return Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
        }

        public sealed class UploadResult
        {
            public string Error { get; set; }
            public int Id { get; set; }
            /// <summary>How many days a case is kept before an upload drops it.</summary>
            public int Kept { get; set; }
        }

        /// <summary>Stores an uploaded file through Add and drops the other cases older than keepDays. The
        /// detected mapping is not stored: a stored Map marks a reconciled case, and only SaveRecon writes it.</summary>
        public static UploadResult Upload(string cs, string fileName, byte[] data, string via, int keepDays, string user)
        {
            var res = new UploadResult { Kept = keepDays };
            try
            {
                bool existed;
                res.Id = Add(cs, fileName, data, user, via, out existed);
                using (var cn = new SqlConnection(cs))
                {
                    cn.Open();
                    using (var c = new SqlCommand("DELETE dbo." + Table + " WHERE Id <> @id AND CreatedAt < DATEADD(day, -@k, GETDATE())", cn) { CommandTimeout = 120 })
                    {
                        c.Parameters.AddWithValue("@id", res.Id);
                        c.Parameters.AddWithValue("@k", keepDays);
                        c.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException e) { res.Error = e.Message; }
            return res;
        }

        public static bool SaveRecon(string cs, int id, FileMapping m, ReconSummary s, int advice, string user)
        {
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!Exists(cn)) return false;
                using (var c = new SqlCommand("UPDATE dbo." + Table + " SET " +
                    "Map = @m, SheetName = @sh, Basis = @b, FileRows = @rows, DateFrom = @f, DateTo = @t, " +
                    "FileAsGiven = @fa, OurForFile = @of, MissingFromFile = @mf, Counts = @c, " +
                    "Advice = @a, ReconBy = @u, ReconAt = GETDATE(), Status = CASE WHEN Status >= 3 THEN Status ELSE 1 END " +
                    "WHERE Id = @id", cn))
                {
                    c.Parameters.AddWithValue("@id", id);
                    c.Parameters.AddWithValue("@m", MapText(m));
                    c.Parameters.AddWithValue("@sh", Cut(s.SheetName, 200));
                    c.Parameters.AddWithValue("@b", Cut(s.Basis, 10));
                    c.Parameters.AddWithValue("@rows", s.FileRows);
                    c.Parameters.AddWithValue("@f", DateOrNull(s.DateFrom));
                    c.Parameters.AddWithValue("@t", DateOrNull(s.DateTo));
                    c.Parameters.AddWithValue("@fa", Math.Round(s.FileAsGiven, 2));
                    c.Parameters.AddWithValue("@of", Math.Round(s.OurForFile, 2));
                    c.Parameters.AddWithValue("@mf", Math.Round(s.MissingFromFile, 2));
                    c.Parameters.AddWithValue("@c", string.Join(",", (s.Counts ?? new int[10]).Select(x => x.ToString(CultureInfo.InvariantCulture))));
                    c.Parameters.AddWithValue("@a", advice);
                    c.Parameters.AddWithValue("@u", Cut(user, 100));
                    return c.ExecuteNonQuery() > 0;
                }
            }
        }

        static object DateOrNull(string ymd)
        {
            DateTime d;
            return DateTime.TryParseExact(ymd ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out d) ? (object)d : DBNull.Value;
        }

        public static bool SaveReply(string cs, int id, VatAuditReply.Input inp, VatAuditReply.Output o, string user)
        {
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!Exists(cn)) return false;
                using (var c = new SqlCommand("UPDATE dbo." + Table + " SET " +
                    "Ticket = @tk, Company = @co, Contact = @ct, Phone = @ph, " +
                    "ReplySubject = @sj, ReplyBody = @bd, ReplyBy = @u, ReplyAt = GETDATE(), " +
                    "Status = CASE WHEN Status >= 3 THEN Status ELSE 2 END WHERE Id = @id", cn))
                {
                    c.Parameters.AddWithValue("@id", id);
                    c.Parameters.AddWithValue("@tk", Db(Cut(inp.TicketNo, 100)));
                    c.Parameters.AddWithValue("@co", Db(Cut(inp.Company, 200)));
                    c.Parameters.AddWithValue("@ct", Db(Cut(inp.Contact, 200)));
                    c.Parameters.AddWithValue("@ph", Db(Cut(inp.Phone, 50)));
                    c.Parameters.AddWithValue("@sj", Cut(o.Subject, 500));
                    c.Parameters.Add("@bd", SqlDbType.NVarChar, -1).Value = o.Body ?? "";
                    c.Parameters.AddWithValue("@u", Cut(user, 100));
                    return c.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>0 = saved, 1 = no such case, 2 = refused (marked sent without a reply), 3 = status not allowed</summary>
        public static int SetStatus(string cs, int id, int status, DateTime? sentOn, string note)
        {
            if (status != 0 && status != 3 && status != 4) return 3;
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!Exists(cn)) return 1;
                using (var c = new SqlCommand(
                    "DECLARE @has bit = (SELECT CASE WHEN ReplyBody IS NULL THEN 0 ELSE 1 END FROM dbo." + Table + " WHERE Id = @id); " +
                    "IF @has IS NULL SELECT 1 ELSE IF @st = 3 AND @has = 0 SELECT 2 ELSE BEGIN " +
                    "UPDATE dbo." + Table + " SET Note = @note, " +
                    "Status = CASE @st WHEN 0 THEN (CASE WHEN ReplyBody IS NOT NULL THEN 2 WHEN Map IS NOT NULL THEN 1 ELSE 0 END) ELSE @st END, " +
                    "SentOn = CASE @st WHEN 3 THEN ISNULL(@sent, CAST(GETDATE() AS date)) WHEN 0 THEN NULL ELSE SentOn END, " +
                    "ClosedOn = CASE @st WHEN 4 THEN CAST(GETDATE() AS date) ELSE NULL END " +
                    "WHERE Id = @id; SELECT 0 END", cn))
                {
                    c.Parameters.AddWithValue("@id", id);
                    c.Parameters.AddWithValue("@st", status);
                    c.Parameters.AddWithValue("@sent", sentOn.HasValue ? (object)sentOn.Value.Date : DBNull.Value);
                    c.Parameters.AddWithValue("@note", Db(Cut(note, 1000)));
                    return Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
        }

        public static bool Delete(string cs, int id)
        {
            using (var cn = new SqlConnection(cs))
            {
                cn.Open();
                if (!Exists(cn)) return false;
                using (var c = new SqlCommand("DELETE dbo." + Table + " WHERE Id = @id", cn))
                {
                    c.Parameters.AddWithValue("@id", id);
                    return c.ExecuteNonQuery() > 0;
                }
            }
        }
    }
}
