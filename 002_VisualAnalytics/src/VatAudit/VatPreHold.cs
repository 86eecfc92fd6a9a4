using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace Visual.Analytics.VatAudit {
  /// <summary>Hold a failed invoice before it is uploaded, so VatHub never sends it.
  /// <para>The engine keeps its holds in its own table and marks the held invoices as pending, so
  /// VatHub leaves them alone until they are released. Every function that needs the new tables goes
  /// through <see cref="Ensure"/> or checks for them first, so a database that has never been audited
  /// reports empty instead of failing; <see cref="Ensure"/> is tolerant when two servers run it at the
  /// same moment.</para></summary>
  public static class VatPreHold {
    public const string Table = "tblVatHold";
    public const string CfgTable = "tblVatHoldCfg";

    // Why a hold was ended.
    public const int WhyClean    = 1;
    public const int WhyOutside  = 2;
    public const int WhyDeleted  = 3;
    public const int WhyAdmin    = 4;
    public const int WhyUploaded = 5;

    /// <summary>Prefix for a query: it answers 0 while either of the hold tables is missing.</summary>
    private const string NoTables = "IF OBJECT_ID(N'dbo.tblVatHoldCfg', N'U') IS NULL OR OBJECT_ID(N'dbo.tblVatHold', N'U') IS NULL SELECT 0 ELSE ";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static string L(bool ar, string a, string e) { return ar ? a : e; }
    private static string Cut(string s, int max) { s = (s ?? "").Trim(); return s.Length <= max ? s : s.Substring(0, max); }

    // ============================ schema =============================

    private static void Exec(SqlConnection cn, string sql, SqlTransaction tx = null) {
      using (var c = new SqlCommand(sql, cn, tx) { CommandTimeout = 60 }) c.ExecuteNonQuery();
    }

    private static bool TableExists(SqlConnection cn, string table, SqlTransaction tx = null) {
      using (var c = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo." + table + "', N'U') IS NULL THEN 0 ELSE 1 END", cn, tx))
        return Convert.ToInt32(c.ExecuteScalar(), Inv) == 1;
    }

    private static string S(IDataRecord r, string col) { var i = r.GetOrdinal(col); return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), Inv).Trim(); }
    private static int I(IDataRecord r, string col) { var i = r.GetOrdinal(col); return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i), Inv); }
    private static string When(IDataRecord r, string col) { var i = r.GetOrdinal(col); return r.IsDBNull(i) ? "" : Convert.ToDateTime(r.GetValue(i), Inv).ToString("yyyy-MM-dd HH:mm", Inv); }

    /// <summary>Create the engine's tables the first time they are needed; cheap to call on every
    /// request, and tolerant of a racing duplicate when two servers start it together.</summary>
    public static void Ensure(SqlConnection cn) {
      // The IF OBJECT_ID inside the batch and Guarded both cover a second server creating the
      // table between this check and the CREATE.
      if (!TableExists(cn, Table))
        Guarded(cn, "IF OBJECT_ID(N'dbo.tblVatHold', N'U') IS NULL " +
          "CREATE TABLE dbo.tblVatHold (" +
          "Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_tblVatHold PRIMARY KEY, " +
          "IID int NOT NULL, IType int NOT NULL, " +
          "INum nvarchar(60) NULL, IDate date NULL, " +
          "Codes varchar(400) NULL, Reason nvarchar(1000) NULL, " +
          "HeldAt datetime NOT NULL CONSTRAINT DF_tblVatHold_HeldAt DEFAULT (GETDATE()), " +
          "HeldBy nvarchar(100) NULL, Via varchar(10) NULL, " +
          "Active bit NOT NULL CONSTRAINT DF_tblVatHold_Active DEFAULT (1), " +
          "ReleasedAt datetime NULL, ReleasedBy nvarchar(100) NULL, ReleaseWhy tinyint NULL)");
      // Runs on every call and not only after the table is created, so a table that exists without
      // the index still gets it.
      Guarded(cn, "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_tblVatHold_Key' AND object_id = OBJECT_ID(N'dbo.tblVatHold')) " +
        "CREATE INDEX IX_tblVatHold_Key ON dbo.tblVatHold (IType, IID, Active)");
      // The switch is its own one-row table.
      if (!TableExists(cn, CfgTable))
        Guarded(cn, "IF OBJECT_ID(N'dbo.tblVatHoldCfg', N'U') IS NULL " +
          "CREATE TABLE dbo.tblVatHoldCfg (" +
          "Id tinyint NOT NULL CONSTRAINT PK_tblVatHoldCfg PRIMARY KEY, " +
          "Enabled bit NOT NULL, Tol decimal(9,2) NOT NULL, " +
          "ChangedBy nvarchar(100) NULL, ChangedAt datetime NULL)");
      if (!TableExists(cn, "tblVatAuditLog"))
        Guarded(cn, @"
IF OBJECT_ID(N'dbo.tblVatAuditLog', N'U') IS NULL
CREATE TABLE dbo.tblVatAuditLog(
    Id        int IDENTITY(1,1) NOT NULL CONSTRAINT PK_tblVatAuditLog PRIMARY KEY,
    At        datetime       NOT NULL CONSTRAINT DF_tblVatAuditLog_At DEFAULT GETDATE(),
    UserName  nvarchar(100)  NULL,
    Source    nvarchar(20)   NULL,
    Action    nvarchar(40)   NOT NULL,
    IID       int            NULL,
    IType     int            NULL,
    INum      nvarchar(60)   NULL,
    Before    nvarchar(600)  NULL,
    After     nvarchar(600)  NULL);");
    }

    private static void Guarded(SqlConnection cn, string sql) {
      try { Exec(cn, sql); }
      catch (SqlException x) when (x.Number == 2714 || x.Number == 1913 || x.Number == 2627) {
        // Object, index or key already exists: another server created it first. Fine; carry on.
      }
    }

    private static void Log(SqlConnection cn, SqlTransaction tx, string user, string via, string action,
                            int iid, int tp, string num, string before, string after) {
      using (var c = new SqlCommand("INSERT INTO dbo.tblVatAuditLog (UserName, Source, Action, IID, IType, INum, Before, After) " +
          "VALUES (@u, @s, @a, @i, @t, @n, @b, @f)", cn, tx)) {
        // Each text is trimmed and cut to its column width, so a long value is shortened and never
        // fails the insert. Action is passed as given.
        c.Parameters.AddWithValue("@u", (object)Cut(user, 100));
        c.Parameters.AddWithValue("@s", (object)Cut(via, 20));
        c.Parameters.AddWithValue("@a", action);
        // A zero id or type is stored as NULL. SetCfg logs with 0, 0.
        c.Parameters.AddWithValue("@i", iid > 0 ? (object)iid : DBNull.Value);
        c.Parameters.AddWithValue("@t", tp > 0 ? (object)tp : DBNull.Value);
        c.Parameters.AddWithValue("@n", (object)Cut(num, 60));
        c.Parameters.AddWithValue("@b", (object)Cut(before, 600));
        c.Parameters.AddWithValue("@f", (object)Cut(after, 600));
        c.ExecuteNonQuery();
      }
    }

    // ============================ the switch =============================

    public static HoldCfg ReadCfg(SqlConnection cn) {
      // The defaults apply while the table or its row Id = 1 is missing: off, with a tolerance of
      // 0.05.
      var c = new HoldCfg { Enabled = false, Tol = 0.05m, ChangedBy = "", ChangedAt = "" };
      if (!TableExists(cn, CfgTable)) return c;
      using (var cmd = new SqlCommand("SELECT Enabled, Tol, ChangedBy, ChangedAt FROM dbo." + CfgTable + " WHERE Id = 1", cn))
      using (var r = cmd.ExecuteReader()) if (r.Read()) {
        c.Enabled = !r.IsDBNull(0) && Convert.ToBoolean(r.GetValue(0), Inv);
        c.Tol = r.IsDBNull(1) ? 0.05m : Convert.ToDecimal(r.GetValue(1), Inv);
        c.ChangedBy = S(r, "ChangedBy");
        c.ChangedAt = When(r, "ChangedAt");
      }
      return c;
    }

    public static HoldCfg ReadCfg(string cs) { using (var cn = new SqlConnection(cs)) { cn.Open(); return ReadCfg(cn); } }

    /// <summary>Switch the hold before upload on or off and set its tolerance; the change is logged.</summary>
    public static HoldCfg SetCfg(string cs, bool enabled, decimal tol, string user, string via) {
      // The tolerance must lie between 0 and 5 inclusive.
      if (tol < 0 || tol > 5) throw new ArgumentOutOfRangeException("tol");
      using (var cn = new SqlConnection(cs)) {
        cn.Open();
        // Ensure runs first, so the first switch on a database that has never been audited creates
        // the tables.
        Ensure(cn);
        var before = ReadCfg(cn);
        using (var tx = cn.BeginTransaction()) {
          // One batch under a range lock, so the update-then-insert cannot race with a second server's own pair.
          using (var c = new SqlCommand("UPDATE dbo." + CfgTable + " WITH (UPDLOCK, HOLDLOCK) " +
              "SET Enabled = @e, Tol = @t, ChangedBy = @u, ChangedAt = GETDATE() WHERE Id = 1; " +
              "IF @@ROWCOUNT = 0 INSERT dbo." + CfgTable + " (Id, Enabled, Tol, ChangedBy, ChangedAt) " +
              "VALUES (1, @e, @t, @u, GETDATE());", cn, tx)) {
            c.Parameters.AddWithValue("@e", enabled);
            c.Parameters.AddWithValue("@t", tol);
            c.Parameters.AddWithValue("@u", (object)Cut(user, 100));
            c.ExecuteNonQuery();
          }
          // The log row is in the same transaction, so the switch change and its record commit or
          // roll back together.
          Log(cn, tx, user, via, "PreSwitch", 0, 0, "",
            (before.Enabled ? "on" : "off") + " tol=" + before.Tol.ToString("0.00", Inv),
            (enabled     ? "on" : "off") + " tol=" + tol.ToString("0.00", Inv));
          tx.Commit();
        }
        // Read back after commit so the caller sees the server's ChangedAt.
        return ReadCfg(cn);
      }
    }

    // ============================ the holds =============================

    public static List<HoldRow> Active(SqlConnection cn) {
      var list = new List<HoldRow>();
      if (!TableExists(cn, Table)) return list;   // a database that has never been audited: none held
      // Oldest first. Id breaks ties between holds stamped in the same minute or second.
      using (var cmd = new SqlCommand("SELECT Id, IID, IType, INum, IDate, Codes, Reason, HeldAt, HeldBy, Via " +
          "FROM dbo." + Table + " WHERE Active = 1 ORDER BY HeldAt, Id", cn))
      using (var r = cmd.ExecuteReader()) while (r.Read())
        list.Add(new HoldRow {
          Id = I(r, "Id"), Iid = I(r, "IID"), Tp = I(r, "IType"), Num = S(r, "INum"),
          Date = r.IsDBNull(r.GetOrdinal("IDate")) ? "" : Convert.ToDateTime(r["IDate"], Inv).ToString("yyyy-MM-dd", Inv),
          Codes = S(r, "Codes"), Reason = S(r, "Reason"), HeldAt = When(r, "HeldAt"), HeldBy = S(r, "HeldBy"), Via = S(r, "Via"),
        });
      return list;
    }

    /// <summary>The number of held invoices dated in a period and their VAT total, credit notes
    /// counted negative.</summary>
    public static Tuple<int, decimal> HeldIn(string cs, DateTime from, DateTime toExclusive) {
      using (var cn = new SqlConnection(cs)) {
        cn.Open();
        if (!TableExists(cn, Table)) return Tuple.Create(0, 0m);
        using (var cmd = new SqlCommand("SELECT COUNT(*), ISNULL(SUM(CASE WHEN i.IType = 23 THEN -1 ELSE 1 END * " +
            "ROUND(ISNULL(i.TaxTotal, 0), 2)), 0) " +
            "FROM dbo." + Table + " h JOIN dbo.tblSaleInvoice i ON i.IID = h.IID AND i.IType = h.IType " +
            "WHERE h.Active = 1 AND ISNULL(i.IsDelete, 0) = 0 AND ISNULL(i.IsPending, 0) = 1 " +
            "AND i.IDate >= @f AND i.IDate < @t", cn)) {
          // Both bounds are cut to midnight. A toExclusive at 10:00 therefore excludes that whole
          // day.
          cmd.Parameters.AddWithValue("@f", from.Date);
          cmd.Parameters.AddWithValue("@t", toExclusive.Date);
          // COUNT always returns one row, so Read is not checked.
          using (var r = cmd.ExecuteReader()) { r.Read(); return Tuple.Create(Convert.ToInt32(r.GetValue(0), Inv), Math.Round(Convert.ToDecimal(r.GetValue(1), Inv), 2)); }
        }
      }
    }

    // ============================ applying the hold =============================

    /// <summary>The SQL condition, on alias i, for an invoice that was accepted or reported: such an
    /// invoice is never held. It is used inside the hold's own update, so it takes effect together
    /// with that update.</summary>
    private static string UploadedSql(SqlConnection cn) {
      var w = new List<string>();
      // Added only when the column exists, so the same code runs on databases without it.
      if (VatAuditStats.HasColumn(cn, "tblSaleInvoice", "ApiNumber")) w.Add("ISNULL(LTRIM(RTRIM(i.ApiNumber)), '') IN ('1', '2')");
      if (TableExists(cn, "tblVatInfo"))
        w.Add("EXISTS (SELECT 1 FROM dbo.tblVatInfo v WHERE v.InvId = i.IID AND v.InvTp = i.IType" +
          (VatAuditStats.HasColumn(cn, "tblVatInfo", "ApiTest") ? " AND ISNULL(v.ApiTest, 0) = 0" : "") +
          " AND v.InvSendStatus IN ('CLEARED', 'REPORTED'))");
      // With neither source present the condition is never true, so "NOT uploaded" holds for every
      // invoice.
      return w.Count == 0 ? "0 = 1" : "(" + string.Join(" OR ", w) + ")";
    }

    /// <summary>The invoices a set of holds concerns, in their current state: deleted, pending,
    /// uploaded, and the number. Read in batches of 500 so a query stays small.</summary>
    private static Dictionary<long, InvState> States(SqlConnection cn, IEnumerable<KeyValuePair<int, int>> keys) {
      var map = new Dictionary<long, InvState>();
      string uploaded = UploadedSql(cn);
      var all = keys.Distinct().ToList();
      for (int at = 0; at < all.Count; at += 500) {
        // Grouping by type gives one IN list per type. The values are ints, so they are written
        // into the SQL text directly.
        var clause = all.GetRange(at, Math.Min(500, all.Count - at)).GroupBy(x => x.Key)
          .Select(g => "(i.IType = " + g.Key.ToString() + " AND i.IID IN (" + string.Join(",", g.Select(x => x.Value.ToString(Inv))) + "))");
        using (var cmd = new SqlCommand("SELECT i.IID, i.IType, i.INum, ISNULL(i.IsDelete, 0) AS Del, " +
            "ISNULL(i.IsPending, 0) AS Pend, CASE WHEN " + uploaded + " THEN 1 ELSE 0 END AS Up " +
            "FROM dbo.tblSaleInvoice i WHERE " + string.Join(" OR ", clause), cn)) {
          cmd.CommandTimeout = 120;
          // An invoice with no row in tblSaleInvoice is absent from the map; callers treat that as
          // deleted. If a key appears twice, the first row wins.
          using (var r = cmd.ExecuteReader()) while (r.Read()) {
            long key = Key(I(r, "IType"), I(r, "IID"));
            if (!map.ContainsKey(key)) map[key] = new InvState {
              Deleted = I(r, "Del") != 0, Pending = I(r, "Pend") != 0, Uploaded = I(r, "Up") != 0,
              Num = S(r, "INum"),
            };
          }
        }
      }
      return map;
    }

    /// <summary>
    /// Packs type into the high 32 bits and the id into the low 32, e.g. tp 22, iid 5 gives 22 ×
    /// 4294967296 + 5 = 94489280517. The uint cast stops a negative iid from sign-extending over
    /// the type bits.
    /// </summary>
    private static long Key(int tp, int iid) { return ((long)tp << 32) | (uint)iid; }

    /// <summary>
    /// Only severity-1 issues count as errors. Duplicate codes are dropped and the list is cut to
    /// the Codes column width of 400.
    /// </summary>
    private static string CodesOf(PreInvoice x) { return Cut(string.Join(",", x.Issues.Where(i => i.Sev == 1).Select(i => i.Code).Distinct()), 400); }

    /// <summary>The texts of the invoice's errors, joined into one reason.</summary>
    private static string ReasonOf(PreInvoice x) { return Cut(string.Join(" · ", x.Issues.Where(i => i.Sev == 1).Select(i => i.Text).Distinct()), 1000); }

    /// <summary>Record one invoice as held and switch VatHub off for it, in one transaction. The
    /// update carries its own guard, so two threads racing write only one hold row; the
    /// return value is the new hold's Id, or 0 when the invoice is no longer un-held.</summary>
    private static int Hold(SqlConnection cn, string uploaded, PreInvoice x, string user, string via, out string heldAt) {
      heldAt = "";
      using (var tx = cn.BeginTransaction()) {
        int n;
        // The guard is part of the update itself. The invoice must not be deleted, already pending
        // or uploaded, and must have neither an active hold nor an administrator release. The
        // range lock on the hold table makes a second thread's update for the same key wait until
        // this transaction ends.
        using (var c = new SqlCommand("UPDATE i SET IsPending = 1 FROM dbo.tblSaleInvoice i " +
            "WHERE i.IID = @i AND i.IType = @t AND ISNULL(i.IsDelete, 0) = 0 " +
            "AND ISNULL(i.IsPending, 0) = 0 AND NOT " + uploaded + " " +
            "AND NOT EXISTS (SELECT 1 FROM dbo." + Table + " h WITH (UPDLOCK, HOLDLOCK) " +
            "WHERE h.IID = @i AND h.IType = @t AND (h.Active = 1 OR h.ReleaseWhy = " + WhyAdmin + "))", cn, tx)) {
          // An invoice an administrator released is not held again.
          c.Parameters.AddWithValue("@i", x.Iid);
          c.Parameters.AddWithValue("@t", x.Tp);
          n = c.ExecuteNonQuery();
        }
        // Zero rows means another thread held it first, or the invoice changed state. Nothing is
        // written and the caller gets 0.
        if (n != 1) { tx.Rollback(); return 0; }
        int id;
        using (var c = new SqlCommand("INSERT dbo." + Table + " (IID, IType, INum, IDate, Codes, Reason, HeldBy, Via) " +
            "OUTPUT INSERTED.Id, INSERTED.HeldAt VALUES (@i, @t, @n, @d, @c, @r, @u, @v)", cn, tx)) {
          c.Parameters.AddWithValue("@i", x.Iid);
          c.Parameters.AddWithValue("@t", x.Tp);
          c.Parameters.AddWithValue("@n", (object)Cut(x.Num, 60));
          DateTime dd;
          // A date not in yyyy-MM-dd form is stored as NULL and not rejected.
          c.Parameters.AddWithValue("@d", DateTime.TryParseExact(x.Date, "yyyy-MM-dd", Inv, DateTimeStyles.None, out dd) ? (object)dd : DBNull.Value);
          c.Parameters.AddWithValue("@c", CodesOf(x));
          c.Parameters.AddWithValue("@r", ReasonOf(x));
          c.Parameters.AddWithValue("@u", (object)Cut(user, 100));
          c.Parameters.AddWithValue("@v", (object)Cut(via, 10));
          using (var r = c.ExecuteReader()) { r.Read(); id = r.GetInt32(0); heldAt = r.GetDateTime(1).ToString("yyyy-MM-dd HH:mm", Inv); }
        }
        Log(cn, tx, user, via, "PreHold", x.Iid, x.Tp, x.Num, "IsPending=0", "IsPending=1 " + CodesOf(x));
        tx.Commit();
        return id;
      }
    }

    /// <summary>End a hold. The update refuses a hold that has already ended, so two threads end a
    /// hold between them exactly once. A hold ended because the invoice passed, was uploaded or was
    /// released by an administrator also takes the invoice out of pending, so VatHub sends it again.</summary>
    private static bool End(SqlConnection cn, HoldRow h, int why, string user, string via) {
      using (var tx = cn.BeginTransaction()) {
        int n;
        using (var c = new SqlCommand("UPDATE dbo." + Table + " SET Active = 0, ReleasedAt = GETDATE(), " +
            "ReleasedBy = @u, ReleaseWhy = @w WHERE Id = @id AND Active = 1", cn, tx)) {
          c.Parameters.AddWithValue("@u", (object)Cut(user, 100));
          c.Parameters.AddWithValue("@w", why);
          c.Parameters.AddWithValue("@id", h.Id);
          n = c.ExecuteNonQuery();
        }
        if (n != 1) { tx.Rollback(); return false; }
        // Only these three reasons clear IsPending. A hold ended as deleted or outside leaves the
        // invoice's pending flag as it is. The update may touch no row, and that is not checked.
        if (why == WhyClean || why == WhyAdmin || why == WhyUploaded) {
          using (var c = new SqlCommand("UPDATE dbo.tblSaleInvoice SET IsPending = 0 " +
              "WHERE IID = @i AND IType = @t AND ISNULL(IsDelete, 0) = 0 AND IsPending = 1", cn, tx)) {
            c.Parameters.AddWithValue("@i", h.Iid);
            c.Parameters.AddWithValue("@t", h.Tp);
            c.ExecuteNonQuery();
          }
        }
        Log(cn, tx, user, via, why == WhyClean || why == WhyAdmin || why == WhyUploaded ? "PreRelease" : "PreHoldEnd",
          h.Iid, h.Tp, h.Num, "IsPending=1 " + h.Codes, "why=" + why.ToString(Inv));
        tx.Commit();
        return true;
      }
    }

    /// <summary>Keep the held reason in step with the invoice: the reason shown is always what the
    /// invoice fails today. Refuses a hold that has already ended.</summary>
    private static void Refresh(SqlConnection cn, HoldRow h, PreInvoice x) {
      string codes = CodesOf(x);
      // Only a change in the error codes triggers the update. A change in the error texts alone
      // keeps the stored reason.
      if (codes == h.Codes) return;
      using (var c = new SqlCommand("UPDATE dbo." + Table + " SET Codes = @c, Reason = @r " +
          "WHERE Id = @id AND Active = 1", cn)) {
        c.Parameters.AddWithValue("@c", codes);
        c.Parameters.AddWithValue("@r", ReasonOf(x));
        c.Parameters.AddWithValue("@id", h.Id);
        c.ExecuteNonQuery();
      }
      h.Codes = codes; h.Reason = ReasonOf(x);
    }

    /// <summary>Re-test every held invoice, wherever its date is. A hold whose invoice still fails is
    /// kept, with its reason refreshed and the live check attached; every other hold is ended with
    /// the reason why (passed, uploaded, deleted, or no longer pending).</summary>
    private static List<HoldRow> RecheckAll(SqlConnection cn, string cs, decimal tol, DateTime now,
                                            string user, string via, bool ar, HoldApplied applied) {
      var all = Active(cn);
      if (all.Count == 0) return all;
      var states = States(cn, all.Select(h => new KeyValuePair<int, int>(h.Tp, h.Iid)));
      // Only holds whose invoice is still pending, not deleted and not uploaded are re-run through
      // the check. The rest are ended below without one.
      var keys = all.Where(h => { InvState s; return states.TryGetValue(Key(h.Tp, h.Iid), out s) && !s.Deleted && !s.Uploaded && s.Pending; })
        .Select(h => new KeyValuePair<int, int>(h.Tp, h.Iid));
      var now_i = VatPreCheck.RunKeys(cs, keys, tol, now, ar).ToDictionary(x => Key(x.Tp, x.Iid));
      var kept = new List<HoldRow>();
      foreach (var h in all) {
        InvState s; PreInvoice x;
        long k = Key(h.Tp, h.Iid);
        int why;
        if (!states.TryGetValue(k, out s) || s.Deleted) why = WhyDeleted;
        else if (s.Uploaded)                            why = WhyUploaded;
        else if (!s.Pending)                            why = WhyOutside;
        else if (!now_i.TryGetValue(k, out x))          why = WhyDeleted;
        else if (x.Errors == 0)                         why = WhyClean;
        else { Refresh(cn, h, x); x.HoldId = h.Id; x.HeldAt = h.HeldAt; h.Now = x; kept.Add(h); continue; }
        // End returns false when another thread ended the hold first; such a hold is counted in
        // neither Released nor Closed.
        if (End(cn, h, why, user, via)) { if (why == WhyClean) applied.Released++; else applied.Closed++; }
      }
      return kept;
    }

    /// <summary>Everything the audit screens show, with the live check attached to each held row
    /// so the 'held' state wins over the ordinary give-up and waiting counts.</summary>
    public static HoldView Look(string cs, PreResult period, decimal tol, DateTime now, bool ar) {
      using (var cn = new SqlConnection(cs)) {
        cn.Open();
        var v = new HoldView { Cfg = ReadCfg(cn), Holds = Active(cn) };
        // The same override is applied in Apply and Recheck. With the switch off, the caller's
        // tolerance is used.
        if (v.Cfg.Enabled) tol = v.Cfg.Tol;   // the switch's tolerance applies whenever the switch is on
        // Read only: this shows the live check for each hold but never ends a hold. A hold whose
        // invoice the check does not return keeps Now null.
        if (v.Holds.Count > 0) {
          var keys = v.Holds.Select(h => new KeyValuePair<int, int>(h.Tp, h.Iid));
          var now_i = VatPreCheck.RunKeys(cs, keys, tol, now, ar).ToDictionary(x => Key(x.Tp, x.Iid));
          foreach (var h in v.Holds) { PreInvoice x; if (now_i.TryGetValue(Key(h.Tp, h.Iid), out x)) { x.HoldId = h.Id; x.HeldAt = h.HeldAt; h.Now = x; } }
        }
        Mark(period, v.Holds);
        return v;
      }
    }

    /// <summary>Re-test the existing holds, check the period, then hold whatever still fails there
    /// (when the switch is on), and attach the held state to the period's rows.</summary>
    public static HoldView Apply(string cs, DateTime from, DateTime toExclusive, decimal tol, DateTime now,
                                 string user, string via, bool ar, out PreResult period) {
      using (var cn = new SqlConnection(cs)) {
        cn.Open();
        var cfg = ReadCfg(cn);
        if (cfg.Enabled) tol = cfg.Tol;
        var applied = new HoldApplied();
        // Must run before the period check. Clean holds are ended here and their invoices leave
        // pending, so the period check sees them as ordinary invoices.
        var kept = RecheckAll(cn, cs, tol, now, user, via, ar, applied);   // all dates: clean ones come off
        period = VatPreCheck.Run(cs, from, toExclusive, tol, now, ar);
        // Marking the kept holds first gives already-held rows a non-zero HoldId, so the filter
        // below never holds them twice.
        Mark(period, kept);
        if (cfg.Enabled) {
          // With NoUploads nothing is held; the flag only records whether something would have
          // been.
          if (period.NoUploads) applied.SkippedNoUploads = period.Items.Any(x => x.Errors > 0);
          else {
            var fail = period.Items.Where(x => x.Errors > 0 && x.HoldId == 0 &&
              (x.Status == 0 || x.Status == 2)).ToList();
            if (fail.Count > 0) {
              // Ensure runs only when there is something to hold.
              Ensure(cn);
              string uploaded = UploadedSql(cn);
              foreach (var x in fail) {
                string heldAt;
                int id = Hold(cn, uploaded, x, user, via, out heldAt);
                // 0 means another thread got there first or the invoice is no longer eligible; it
                // is skipped without counting.
                if (id == 0) continue;
                applied.Held++;
                // Keep the period counters in step with what is shown: the invoice moves to held.
                var pc = x.Form == 1 ? period.Standard : period.Simplified;
                // Status 2 rows are counted under Failed and status 0 under Waiting. The move to
                // status 3 shifts one from that counter to Pending so the totals still add up.
                if (x.Status == 2) pc.Failed -= 1; else pc.Waiting -= 1;
                pc.Pending += 1;
                x.Status = 3; x.HoldId = id; x.HeldAt = heldAt;
                kept.Add(new HoldRow { Id = id, Iid = x.Iid, Tp = x.Tp, Num = x.Num, Date = x.Date,
                  Codes = CodesOf(x), Reason = ReasonOf(x), HeldAt = heldAt, HeldBy = Cut(user, 100), Via = Cut(via, 10), Now = x });
              }
            }
          }
        }
        return new HoldView { Cfg = cfg, Holds = kept, Applied = applied };
      }
    }

    /// <summary>Point each row of a period check at the hold that covers it. Only the hold's Id and
    /// time are set; the check's own columns are left as they are.</summary>
    private static void Mark(PreResult period, List<HoldRow> holds) {
      if (period == null || holds.Count == 0) return;
      // If a key has more than one hold, the first one wins. Active returns holds oldest first.
      var by = holds.GroupBy(h => Key(h.Tp, h.Iid)).ToDictionary(g => g.Key, g => g.First());
      foreach (var x in period.Items) { HoldRow h; if (by.TryGetValue(Key(x.Tp, x.Iid), out h)) { x.HoldId = h.Id; x.HeldAt = h.HeldAt; } }
    }

    /// <summary>The invoice-save hook: hold if it fails, release if it now passes, and tell the
    /// caller what happened. <paramref name="saved"/> says the invoice was just saved, so a held
    /// invoice the save took out of pending is put back into pending instead of being released.</summary>
    public static HoldCheck Recheck(string cs, int iid, int tp, decimal tol, DateTime now,
                                    string user, string via, bool ar, bool saved = false) {
      var key = new KeyValuePair<int, int>(tp, iid);
      using (var cn = new SqlConnection(cs)) {
        cn.Open();
        var r = new HoldCheck();
        var cfg = ReadCfg(cn);
        if (cfg.Enabled) tol = cfg.Tol;
        var held = Active(cn).FirstOrDefault(h => h.Iid == iid && h.Tp == tp);
        var states = States(cn, new[] { key }); InvState s; states.TryGetValue(Key(tp, iid), out s);
        // The check runs only for an invoice that exists and is not deleted.
        var now_i = s != null && !s.Deleted ? VatPreCheck.RunKeys(cs, new[] { key }, tol, now, ar).FirstOrDefault() : null;
        if (held != null) {
          // The order matters: a missing or deleted invoice, or one the check no longer returns,
          // ends as deleted before anything else. Uploaded beats not-pending. With saved set, a
          // non-pending invoice falls through to the error test instead of ending as outside.
          int why = s == null || s.Deleted || now_i == null ? WhyDeleted
            : s.Uploaded ? WhyUploaded
            : (!s.Pending && !saved ? WhyOutside
            : (now_i.Errors == 0 ? WhyClean : 0));
          if (why == 0) {
            // Only reached with saved set. If the invoice cannot be put back into pending, the
            // hold ends as outside and the invoice is not held again on this call.
            if (!s.Pending && !Repend(cn, held, user, via)) {
              End(cn, held, WhyOutside, user, via);
              r.Why = WhyOutside;
              r.Invoice = VatPreCheck.RunKeys(cs, new[] { key }, tol, now, ar).FirstOrDefault();
              return r;
            }
            Refresh(cn, held, now_i); now_i.Status = 3;
            now_i.HoldId = held.Id; now_i.HeldAt = held.HeldAt; r.Held = true; r.Invoice = now_i; return r; }
          End(cn, held, why, user, via);
          r.Why = why; r.Released = why == WhyClean;
          // A deleted invoice returns no invoice, so Note returns null for it.
          r.Invoice = why == WhyDeleted ? null
            : VatPreCheck.RunKeys(cs, new[] { key }, tol, now, ar).FirstOrDefault();
          // Only a hold ended as outside goes on, with a fresh check, to the hold test below, so
          // an invoice a save took out of pending can be held again when it still fails.
          if (why != WhyOutside) return r;
          now_i = r.Invoice;
        }
        r.Invoice = now_i;
        // Only rows in status 0 or 2 are held, and only while the switch is on.
        if (now_i != null && now_i.Errors > 0 && (now_i.Status == 0 || now_i.Status == 2) && cfg.Enabled) {
          Ensure(cn);
          string heldAt; int id = Hold(cn, UploadedSql(cn), now_i, user, via, out heldAt);
          // Hold's guard refused the invoice; the result goes back without the held flags set.
          if (id <= 0) return r;
          now_i.Status = 3; now_i.HoldId = id; now_i.HeldAt = heldAt;
          r.Held = r.NewlyHeld = true;
        }
        return r;
      }
    }

    /// <summary>Put a held invoice that a save took out of pending back into pending, returning
    /// whether that worked. Only while the invoice is not deleted, not uploaded, and its hold is
    /// still active.</summary>
    private static bool Repend(SqlConnection cn, HoldRow h, string user, string via) {
      string uploaded = UploadedSql(cn);
      using (var tx = cn.BeginTransaction()) {
        int n;
        // Same guard as Hold, but it requires this particular hold to still be active instead of
        // requiring no hold at all.
        using (var c = new SqlCommand("UPDATE i SET IsPending = 1 FROM dbo.tblSaleInvoice i " +
            "WHERE i.IID = @i AND i.IType = @t AND ISNULL(i.IsDelete, 0) = 0 " +
            "AND ISNULL(i.IsPending, 0) = 0 AND NOT " + uploaded + " " +
            "AND EXISTS (SELECT 1 FROM dbo." + Table + " h WITH (UPDLOCK, HOLDLOCK) " +
            "WHERE h.Id = @id AND h.Active = 1)", cn, tx)) {
          c.Parameters.AddWithValue("@i", h.Iid);
          c.Parameters.AddWithValue("@t", h.Tp);
          c.Parameters.AddWithValue("@id", h.Id);
          n = c.ExecuteNonQuery();
        }
        if (n != 1) { tx.Rollback(); return false; }
        Log(cn, tx, user, via, "PreHold", h.Iid, h.Tp, h.Num, "IsPending=0 (saved)", "IsPending=1 " + h.Codes);
        tx.Commit();
        return true;
      }
    }

    private static bool Ask(string cs, string sql, int iid, int tp) {
      using (var cn = new SqlConnection(cs))
      using (var c = new SqlCommand(NoTables + sql, cn)) {
        cn.Open(); c.Parameters.AddWithValue("@i", iid); c.Parameters.AddWithValue("@t", tp);
        return Convert.ToInt32(c.ExecuteScalar(), Inv) == 1;
      }
    }

    /// <summary>Whether this invoice is held right now (its hold row is active); false on any error.</summary>
    public static bool HeldNow(string cs, int iid, int tp) {
      // Only types 22 and 23 are looked up; any other type, a non-positive id or any exception
      // gives false.
      if (iid <= 0 || (tp != 22 && tp != 23)) return false;
      try {
        return Ask(cs, "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo." + Table + " WHERE IID = @i AND IType = @t AND Active = 1)" +
          " THEN 1 ELSE 0 END", iid, tp);
      } catch (Exception) { return false; }
    }

    /// <summary>Whether AfterSave would have anything to say about this invoice, without running a
    /// check first: the switch is on, or the invoice already carries a hold.</summary>
    public static bool Relevant(string cs, int iid, int tp) {
      if (iid <= 0 || (tp != 22 && tp != 23)) return false;
      // No try here. An error reaches AfterSave, which turns it into null.
      return Ask(cs, "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo." + CfgTable + " WHERE Id = 1 AND Enabled = 1) " +
        "OR EXISTS (SELECT 1 FROM dbo." + Table + " WHERE IID = @i AND IType = @t AND Active = 1) THEN 1 ELSE 0 END", iid, tp);
    }

    /// <summary>The invoice form's one-line telling of whatever this save did, or null.
    /// <paramref name="heldBefore"/> is passed on as the save flag of <see cref="Recheck"/>.</summary>
    public static string AfterSave(string cs, int iid, int tp, DateTime now, string user, string via, bool ar,
                                   bool heldBefore = false) {
      try {
        if (!Relevant(cs, iid, tp)) return null;
        // 0.05 is only the fallback. Recheck replaces it with the switch's tolerance whenever the
        // switch is on.
        return Note(Recheck(cs, iid, tp, 0.05m, now, user, via, ar, heldBefore), ar);
      } catch (Exception) { return null; }
    }

    public static string Note(HoldCheck r, bool ar) {
      if (r == null || r.Invoice == null) return null;
      string msg = string.Join(" · ", r.Invoice.Issues.Where(i => i.Sev == 1).Select(i => i.Text).Distinct());
      if (r.Held)
        return (r.NewlyHeld
          ? L(ar, "حُجزت الفاتورة قبل الرفع («بالانتظار») فلن يرفعها VatHub حتى تُصحَّح، وهي خارج الإقرار حتى تُفكّ: ",
                  "The invoice was held before upload (on hold): VatHub will not upload it until it is corrected, and it is out of the VAT return until released: ")
          : L(ar, "الفاتورة ما تزال محجوزة قبل الرفع حتى تُصحَّح: ", "The invoice is still held before upload until corrected: ")) + msg;
      if (r.Released)
        return L(ar, "سلمت الفاتورة ففُكّ حجزها قبل الرفع، وسيرفعها VatHub.",
                     "The invoice passed, so it was released and VatHub will upload it.");
      // An end as deleted, outside or uploaded produces no note.
      return null;
    }

    public static int ReleaseManual(string cs, int id, string user, string via) {
      using (var cn = new SqlConnection(cs)) {
        cn.Open();
        int n = 0;
        // An id of 0 releases every active hold. Hold refuses any invoice an administrator
        // released, so such an invoice is never held again.
        foreach (var h in Active(cn).Where(r => id == 0 || r.Id == id))
          if (End(cn, h, WhyAdmin, user, via)) n++;
        return n;
      }
    }

    // ============================ the buyer's data =============================

    /// <summary>Read an invoice's buyer data for the hold panel, with the customer card it came from,
    /// its hold, and whether it may be edited: not when it is deleted, in a locked month, uploaded,
    /// or carries no customer data.</summary>
    public static BuyerForm ReadBuyer(string cs, int iid, int tp, bool ar) {
      using (var cn = new SqlConnection(cs)) {
        cn.Open();
        var sh = Shape.Of(cn);
        var h = ReadHeader(cn, null, sh, iid, tp, false);
        string why = NotEditable(h, ar, MonthLock.LockedKeys(cn, null));
        var f = new BuyerForm { Iid = iid, Tp = tp, Num = h != null ? h.Num : "", Date = h != null ? h.Date : "",
          Editable = why.Length == 0, Why = why };
        if (h == null) return f;
        f.Invoice = h.Inv;
        var card = ReadCard(cn, null, sh, h.Aid, h.CsTax);
        if (card != null) {
          f.CardAid = card.Aid;
          // Falls back to the English name when the Arabic name is empty.
          f.CardName = card.ANa.Length > 0 ? card.ANa : card.ENa;
          f.Card = card.Data;
        }
        var row = Active(cn).FirstOrDefault(r => r.Iid == iid && r.Tp == tp);
        f.HoldId = row != null ? row.Id : 0;
        return f;
      }
    }

    /// <summary>Validate, write the invoice's own columns, the ZATCA snapshot and, when asked, the
    /// customer card, all in one transaction, and log the before and after values. Returns null on
    /// success or the error message; <paramref name="field"/> names the field that failed, if any.</summary>
    public static string SaveBuyer(string cs, int iid, int tp, BuyerData data, bool toCard, string user, string via,
                                   bool ar, out string field) {
      field = "";
      // Validation runs before any connection is opened, so a bad value never touches the
      // database.
      var bad = Validate(data, ar);
      if (bad != null) { field = bad.Item1; return bad.Item2; }
      var d = data.Trimmed();
      using (var cn = new SqlConnection(cs)) {
        cn.Open();
        VatPreHold.Ensure(cn);
        var sh = Shape.Of(cn);
        using (var tx = cn.BeginTransaction()) {
          // The invoice row is read under UPDLOCK inside the transaction, so the editable test
          // below holds until commit.
          var h = ReadHeader(cn, tx, sh, iid, tp, true);
          string why = NotEditable(h, ar, MonthLock.LockedKeys(cn, tx));
          if (why.Length > 0) { tx.Rollback(); return why; }
          // The invoice's own columns and the ZATCA snapshot, under their real names and lengths.
          var vals = d.Values();
          var sets = new List<string>();
          var pars = new SqlCommand { Connection = cn, Transaction = tx };
          for (int i = 0; i < InvCols.Length; i++) {
            if (InvCols[i] == null) continue;
            int max = sh.Max("tblSaleInvoice", InvCols[i]);
            if (max == -2) continue;                  // the column is not in this database: skip it
            // -1 means unlimited and passes. -2 was skipped above as a missing column.
            if (max > 0 && vals[i].Length > max) { tx.Rollback(); field = BuyerData.Keys[i]; return Toolong(field, max, ar); }
            sets.Add(InvCols[i] + " = @p" + i);
            pars.Parameters.AddWithValue("@p" + i, vals[i]);
          }
          // The tblInfoInvoice lengths are checked before any update runs, so a value that is too
          // long leaves nothing written.
          foreach (int i in new[] { 0, 1 }) {
            int max = sh.Max("tblInfoInvoice", i == 0 ? "CSName" : "CSTaxNum");
            if (max > 0 && vals[i].Length > max) { tx.Rollback(); field = BuyerData.Keys[i]; return Toolong(field, max, ar); }
          }
          if (sets.Count > 0) {
            pars.CommandText = "UPDATE dbo.tblSaleInvoice SET " + string.Join(", ", sets) + " WHERE IID = @i AND IType = @t";
            pars.Parameters.AddWithValue("@i", iid);
            pars.Parameters.AddWithValue("@t", tp);
            pars.ExecuteNonQuery();
          }
          // Name and VAT number are always written, so a blank here empties them on the invoice,
          // unlike on the card.
          using (var c = new SqlCommand("UPDATE dbo.tblInfoInvoice SET CSName = @n, CSTaxNum = @v WHERE IID = @i AND IType = @t", cn, tx)) {
            c.Parameters.AddWithValue("@n", d.Name);
            c.Parameters.AddWithValue("@v", d.Vat);
            c.Parameters.AddWithValue("@i", iid);
            c.Parameters.AddWithValue("@t", tp);
            c.ExecuteNonQuery();
          }
          Log(cn, tx, user, via, "PreBuyer", iid, tp, h.Num, h.Inv.Text(), d.Text());
          if (toCard) {
            // h.CsTax was read before this transaction's updates, so the card is found by the VAT
            // number the invoice carried before this save, not the one just typed.
            var card = ReadCard(cn, tx, sh, h.Aid, h.CsTax);
            if (card == null) { tx.Rollback(); field = "card"; return L(ar, "لا بطاقة زبون لهذه الفاتورة.", "This invoice has no customer card."); }
            var cs2 = new List<string>();
            var pp = new SqlCommand { Connection = cn, Transaction = tx };
            for (int i = 0; i < CardCols.Length; i++) {
              if (CardCols[i] == null || vals[i].Length == 0) continue;   // a blank never erases a stored value
              int max = sh.Max("tblCustSupp", CardCols[i]);
              if (max == -2) continue;
              if (max > 0 && vals[i].Length > max) { tx.Rollback(); field = BuyerData.Keys[i]; return Toolong(field, max, ar); }
              cs2.Add(CardCols[i] + " = @c" + i);
              pp.Parameters.AddWithValue("@c" + i, vals[i]);
            }
            // A card without an English name takes the buyer name, when it fits.
            int cmax = sh.Max("tblCustSupp", "ENa");
            // A card that already has an English name keeps it. An empty name or one that does not
            // fit is skipped silently.
            if (card.ENa.Length == 0 && d.Name.Length > 0 && cmax != -2 && (cmax < 0 || d.Name.Length <= cmax)) {
              cs2.Add("ENa = @ena"); pp.Parameters.AddWithValue("@ena", d.Name);
            }
            if (cs2.Count > 0) {
              // MID is used as the key when the table has it, AID otherwise.
              pp.CommandText = "UPDATE dbo.tblCustSupp SET " + string.Join(", ", cs2) +
                (card.HasMid ? " WHERE MID = @id" : " WHERE AID = @id");
              pp.Parameters.AddWithValue("@id", card.HasMid ? card.Mid : card.Aid);
              pp.ExecuteNonQuery();
              Log(cn, tx, user, via, "PreCard", iid, tp, h.Num, "aid=" + card.Aid.ToString(Inv) + "; " + card.Data.Text(), d.Text());
            }
          }
          tx.Commit();
        }
        return null;
      }
    }

    /// <summary>Check what the buyer typed: the failing field and its message, or null when it can be saved.</summary>
    public static Tuple<string, string> Validate(BuyerData d, bool ar) {
      d = (d ?? new BuyerData()).Trimmed();
      // An empty value passes. Otherwise exactly n characters, all ASCII digits.
      Func<string, int, bool> num = (s, n) => s.Length == 0 || (s.Length == n && s.All(c => c >= '0' && c <= '9'));
      // ValidTrn alone is not relied on; the digits-only test runs as well.
      if (d.Vat.Length > 0 && (!VatPreCheck.ValidTrn(d.Vat) || !d.Vat.All(c => c >= '0' && c <= '9')))
        return Tuple.Create("vat", L(ar, "الرقم الضريبي 15 رقماً يبدأ وينتهي بـ 3، أو اتركه فارغاً.", "The VAT number is 15 digits starting and ending with 3, or leave it empty."));
      if (!num(d.Building, 4)) return Tuple.Create("building", L(ar, "رقم المبنى 4 أرقام.", "The building number is 4 digits."));
      if (!num(d.AddNo, 4))    return Tuple.Create("addNo", L(ar, "الرقم الإضافي 4 أرقام.", "The additional number is 4 digits."));
      if (!num(d.Postal, 5))   return Tuple.Create("postal", L(ar, "الرمز البريدي 5 أرقام.", "The postal code is 5 digits."));
      // Only upper-case A to Z; "crn" is rejected.
      if (d.IdType.Length > 0 && (d.IdType.Length != 3 || !d.IdType.All(c => c >= 'A' && c <= 'Z')))
        return Tuple.Create("idType", L(ar, "نوع السجل 3 أحرف لاتينية (مثل CRN).", "The identity type is 3 Latin letters (e.g. CRN)."));
      // The limit is counted after trimming.
      if (d.Name.Length > 150) return Tuple.Create("name", L(ar, "اسم المشتري أطول من 150 حرفاً.", "The buyer name is over 150 characters."));
      return null;
    }

    // The buyer's columns by the index of BuyerData.Values(); null where the table has no such
    // column (name and VAT number of the invoice live in tblInfoInvoice).
    private static readonly string[] InvCols = new string[] {
      null, null, "VatIdentityNumber", "VatCRN", "VatStreetName", "VatBuildNo", "VatBuildAddNo",
      "VatPoBox", "VatCityName", "VatDistrictName" };
    private static readonly string[] CardCols = new string[] {
      null, "TaxNum", "IdentityNumber", "IdentityType", "StreetName", "BuildingNumber",
      "AddStreetNumber", "PostalCode", "CityName", "DistrictName" };

    private sealed class InvState { public bool Deleted, Pending, Uploaded; public string Num = ""; }

    /// <summary>The column lengths of the buyer tables (-1 unlimited, -2 missing column), and the
    /// uploaded condition for this database.</summary>
    private sealed class Shape {
      private readonly Dictionary<string, int> _len = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      /// <summary>
      /// The default is never true, matching UploadedSql when neither source exists.
      /// </summary>
      public string Uploaded = "0 = 1";
      public bool Has(string table, string col) { return _len.ContainsKey(table + "." + col); }
      /// <summary>
      /// -2 means the column is absent from the database.
      /// </summary>
      public int Max(string table, string col) { int n; return _len.TryGetValue(table + "." + col, out n) ? n : -2; }
      public static Shape Of(SqlConnection cn) {
        var sh = new Shape { Uploaded = UploadedSql(cn) };
        // ISNULL turns both max-length types and non-character columns into -1, so both count as
        // unlimited.
        using (var c = new SqlCommand("SELECT TABLE_NAME, COLUMN_NAME, ISNULL(CHARACTER_MAXIMUM_LENGTH, -1) " +
            "FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME IN ('tblSaleInvoice', 'tblInfoInvoice', 'tblCustSupp')", cn))
        using (var r = c.ExecuteReader()) while (r.Read()) sh._len[r.GetString(0) + "." + r.GetString(1)] = Convert.ToInt32(r.GetValue(2), Inv);
        return sh;
      }
    }
    private sealed class Header { public int Aid; public bool Deleted, Uploaded, HasInfo; public DateTime? Dt; public BuyerData Inv;
      public string Num = "", Date = "", CsTax = ""; }
    private sealed class CardRow { public int Aid, Mid; public bool HasMid; public BuyerData Data; public string ANa = "", ENa = ""; }

    private static Header ReadHeader(SqlConnection cn, SqlTransaction tx, Shape sh, int iid, int tp, bool lockRow) {
      // A missing column is selected as NULL under its own name, so S() reads it as "" and the
      // reader never lacks the column.
      Func<string, string> col = c => sh.Has("tblSaleInvoice", c) ? "i." + c : "NULL";
      string sql = "SELECT TOP 1 i.INum, i.IDate, ISNULL(i.IsDelete, 0) AS Del, CASE WHEN " + sh.Uploaded + " THEN 1 ELSE 0 END AS Up, " +
        "CASE WHEN i.IType = 22 THEN i.AIDdebt ELSE i.AIDcredit END AS Aid, " +
        string.Join(", ", InvCols.Where(c => c != null).Select(c => col(c) + " AS " + c)) +
        " FROM dbo.tblSaleInvoice i" + (lockRow ? " WITH (UPDLOCK)" : "") + " WHERE i.IID = @i AND i.IType = @t";
      using (var c = new SqlCommand(sql, cn, tx)) {
        c.Parameters.AddWithValue("@i", iid);
        c.Parameters.AddWithValue("@t", tp);
        using (var r = c.ExecuteReader()) {
          if (!r.Read()) return null;
          var h = new Header { Num = S(r, "INum"),
            Date = r.IsDBNull(r.GetOrdinal("IDate")) ? "" : Convert.ToDateTime(r["IDate"], Inv).ToString("yyyy-MM-dd", Inv),
            Dt = r.IsDBNull(r.GetOrdinal("IDate")) ? (DateTime?)null : Convert.ToDateTime(r["IDate"], Inv),
            Deleted = I(r, "Del") != 0, Uploaded = I(r, "Up") != 0, Aid = I(r, "Aid"),
            Inv = new BuyerData { IdNo = S(r, "VatIdentityNumber"), IdType = S(r, "VatCRN"), Street = S(r, "VatStreetName"),
              Building = S(r, "VatBuildNo"), AddNo = S(r, "VatBuildAddNo"), Postal = S(r, "VatPoBox"),
              City = S(r, "VatCityName"), District = S(r, "VatDistrictName") } };
          // SqlClient allows one open reader per connection unless MARS is on, so the first reader
          // must close before the second query.
          r.Close();
          using (var c2 = new SqlCommand("SELECT TOP 1 CSName, CSTaxNum FROM dbo.tblInfoInvoice WHERE IID = @i AND IType = @t", cn, tx)) {
            c2.Parameters.AddWithValue("@i", iid);
            c2.Parameters.AddWithValue("@t", tp);
            using (var r2 = c2.ExecuteReader()) if (r2.Read()) {
              // HasInfo stays false without a tblInfoInvoice row. CsTax is then empty, and the
              // card can only be found by account.
              h.HasInfo = true; h.Inv.Name = S(r2, "CSName"); h.Inv.Vat = S(r2, "CSTaxNum"); h.CsTax = h.Inv.Vat;
            }
          }
          h.Inv.Name = h.Inv.Name ?? ""; h.Inv.Vat = h.Inv.Vat ?? "";
          return h;
        }
      }
    }

    /// <summary>The customer card an invoice's buyer is taken from, by the invoice's account and,
    /// failing that, by the VAT number the ZATCA snapshot carries. Nothing is matched by name.</summary>
    private static CardRow ReadCard(SqlConnection cn, SqlTransaction tx, Shape sh, int aid, string tax) {
      // Without a TaxNum column no card is read at all.
      if (!sh.Has("tblCustSupp", "TaxNum")) return null;
      Func<string, string> col = c => sh.Has("tblCustSupp", c) ? "c." + c : "NULL";
      bool hasMid = sh.Has("tblCustSupp", "MID");
      string sql = "SELECT TOP 1 c.AID, " + (hasMid ? "c.MID" : "0") + " AS MID, c.ANa, c.ENa, " +
        string.Join(", ", CardCols.Where(c => c != null).Select(c => col(c) + " AS " + c)) +
        " FROM dbo.tblCustSupp c WHERE ";
      foreach (bool byAid in new[] { true, false }) {
        // The account is tried first and the VAT number second. An empty key skips that step, and
        // TOP 1 picks any one match when several cards share it.
        if (byAid ? aid <= 0 : string.IsNullOrEmpty((tax ?? "").Trim())) continue;
        using (var c = new SqlCommand(sql + (byAid ? "c.AID = @v" : "ISNULL(c.TaxNum, '') <> '' AND c.TaxNum = @v"), cn, tx)) {
          c.Parameters.AddWithValue("@v", byAid ? (object)aid : tax.Trim());
          using (var r = c.ExecuteReader()) if (r.Read())
            return new CardRow { Aid = I(r, "AID"), Mid = I(r, "MID"), HasMid = hasMid, ANa = S(r, "ANa"), ENa = S(r, "ENa"),
              Data = new BuyerData { Name = S(r, "ENa"), Vat = S(r, "TaxNum"), IdNo = S(r, "IdentityNumber"), IdType = S(r, "IdentityType"),
                Street = S(r, "StreetName"), Building = S(r, "BuildingNumber"), AddNo = S(r, "AddStreetNumber"), Postal = S(r, "PostalCode"),
                City = S(r, "CityName"), District = S(r, "DistrictName") } };
        }
      }
      return null;
    }

    /// <summary>
    /// The order fixes which message is shown: missing or deleted first, then a locked month, then
    /// uploaded, then no customer data. "" means editable.
    /// </summary>
    private static string NotEditable(Header h, bool ar, HashSet<int> locked) {
      if (h == null || h.Deleted) return L(ar, "الفاتورة غير موجودة أو محذوفة.", "The invoice does not exist or was deleted.");
      if (h.Dt.HasValue && MonthLock.IsLocked(locked, h.Dt.Value)) return MonthLock.Message(ar, h.Dt.Value);
      if (h.Uploaded) return L(ar, "الفاتورة مرفوعة للهيئة فلا تُعدَّل؛ تُصحَّح بإشعار دائن أو مدين.",
                                   "The invoice was uploaded to ZATCA, so it is not edited; it is corrected by a credit or debit note.");
      if (!h.HasInfo) return L(ar, "لا بيانات زبون على هذه الفاتورة؛ عدّلها من البرنامج.",
                                   "This invoice carries no customer data; edit it in the program.");
      return "";
    }

    private static string Toolong(string field, int max, bool ar) {
      return L(ar, "القيمة أطول مما يتسع له الحقل في هذه القاعدة (" + max.ToString(Inv) + " حرفاً).",
                   "The value is longer than this database's field allows (" + max.ToString(Inv) + " characters).");
    }
  }
}
