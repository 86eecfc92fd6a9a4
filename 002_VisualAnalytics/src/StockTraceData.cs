/*
 * Builds a read-only trace for one item (MID) from SQL Server. The trace covers either one serial
 * number's life or the movements of a lot keyed by sub-code and expiry date. TraceAsync validates
 * the request, opens one connection and reads the item header and the warehouse-name map. It then
 * passes the shared connection, map and result to SerialAsync or LotAsync, which fill Facts, Moves
 * and, for lots, Stocks. Both paths first ask ColsAsync which columns exist and build SQL only
 * from those, so schemas lacking optional columns still query. Each move is classed as in or out
 * by the InK and OutK type-code sets and summed into a running balance in query order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

// اقتفاء أثر المخزون: متابعة الصنف من الدخول للخروج
// (السيريال والوصول والتاريخ ودورة الحياة) + اقتفاء أثر اللوت مع
// صلاحيته وعلى أي مستودع هو وكمية كل مستودع.
//
// كل شيء للقراءة فقط.
namespace Visual.Analytics
{
    /// <summary>
    /// Holds no mutable state; the two type-code sets are only read, so concurrent traces share
    /// nothing else. A type code in neither set, such as 31 or 36, yields In=0 and Out=0.
    /// </summary>
    public static class StockTraceData
    {
        // قبولات: تزيد المخزون.
        static readonly HashSet<int> InK = new HashSet<int> { 20, 23, 42, 32, 38, 120 };
        // صرفيات: تطرح من المخزون.
        static readonly HashSet<int> OutK = new HashSet<int> { 21, 22, 43, 33, 39, 122 };

        /// <summary>
        /// Bad input does not throw. A null request, a Mid of zero or less, or a Kind other than
        /// serial or lot gives Ok=false with a message and no database access. SQL errors from the
        /// item, serial or lot queries propagate to the caller. Only the warehouse and party
        /// lookups swallow them.
        /// </summary>
        public static async Task<StkTraceResult> TraceAsync(StkTraceRequest req, bool ar, string connStr)
        {
            // Kind is lower-cased before the check, so "Serial" or "LOT" are accepted. A null
            // request leaves Kind as an empty string rather than null.
            var res = new StkTraceResult { Kind = (req == null ? "" : req.Kind ?? "").ToLowerInvariant() };
            if (req == null || req.Mid <= 0 || (res.Kind != "serial" && res.Kind != "lot"))
            { res.Message = L(ar, "طلب غير صالح", "Invalid request"); return res; }
            using (var conn = new SqlConnection(connStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                // An unknown Mid is not an error: ItemNo and ItemName simply stay unset and the
                // trace still runs.
                using (var cmd = new SqlCommand("SELECT ISNULL(MNo,''), ISNULL(ANa,''), ISNULL(ENa,'') FROM tblMats WHERE MID=@m", conn))
                {
                    cmd.Parameters.AddWithValue("@m", req.Mid);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        if (await r.ReadAsync().ConfigureAwait(false))
                        { res.ItemNo = Convert.ToString(r.GetValue(0)); res.ItemName = Nm(Convert.ToString(r.GetValue(1)), Convert.ToString(r.GetValue(2)), ar); }
                }
                // The warehouse map is loaded once and passed down, so every move and stock line
                // resolves names from the same snapshot.
                var stocks = await StocksAsync(conn, ar).ConfigureAwait(false);
                if (res.Kind == "serial") await SerialAsync(conn, req, ar, stocks, res).ConfigureAwait(false);
                else await LotAsync(conn, req, ar, stocks, res).ConfigureAwait(false);
            }
            res.Ok = true; // كقائمة الحركات: تقرير خالٍ نجاح لا خطأ
            return res;
        }

        // ----- السيريال -----
        static async Task SerialAsync(SqlConnection conn, StkTraceRequest req, bool ar, Dictionary<int, string> stocks, StkTraceResult res)
        {
            // Works in two independent parts. The first is a summary from the current tblMatSerial
            // row, the second the movement history from tblMatMovesSerial. A part is skipped when
            // its table reports no columns. A blank key returns after setting the title, leaving
            // Facts and Moves empty.
            var key = (req.Key ?? "").Trim();
            res.Title = L(ar, "السيريال ", "Serial ") + key;
            if (key == "") return;
            var se = await ColsAsync(conn, "tblMatSerial").ConfigureAwait(false);
            var ms = await ColsAsync(conn, "tblMatMovesSerial").ConfigureAwait(false);
            if (se.Count > 0)
            {
                // The deletion filter is added only when the column exists; on tables without it
                // every row counts.
                var dele = se.Contains("IsDelete") ? " AND ISNULL(IsDelete,0)=0" : "";
                // الصف الحالي: المحذوف لا يمثّل حالة قائمة
                var sql = "SELECT TOP 1 * FROM tblMatSerial WHERE Serial=@s AND MID=@m" + dele +
                          " ORDER BY " + (se.Contains("SDate1") ? "SDate1 DESC" : "Serial");
                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@s", key); cmd.Parameters.AddWithValue("@m", req.Mid);
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        if (await r.ReadAsync().ConfigureAwait(false))
                        {
                            // A serial is out only when an exit id IID2 is positive and, if
                            // IsDelete2 exists, that exit is not flagged deleted. hasIn excludes
                            // hasOut, so at most one holds. Example: IID=15, IID2=40, IsDelete2=1
                            // gives hasOut false and hasIn true.
                            var hasOut = se.Contains("IID2") && I(r, "IID2") > 0 && (!se.Contains("IsDelete2") || I(r, "IsDelete2") == 0);
                            var hasIn = I(r, "IID") > 0 && !hasOut;
                            var blk = se.Contains("Blocked") && I(r, "Blocked") != 0;
                            var status = hasOut ? L(ar, "مُباع / خرج", "Sold / out")
                                : hasIn ? (blk ? L(ar, "في المخزون (محجوز)", "In stock (reserved)") : L(ar, "في المخزون", "In stock"))
                                : L(ar, "بلا مستند إدخال", "No entry document");
                            // Out gets a neutral tone, in stock gets good, and a row with neither
                            // entry nor exit document gets bad. Blocked only changes the in-stock
                            // wording.
                            res.Facts.Add(new StkTraceFact { Label = L(ar, "الحالة", "Status"), Value = status, Tone = hasOut ? "" : (hasIn ? "good" : "bad") });
                            var w = se.Contains("WID") ? I(r, "WID") : 0;
                            // St returns an empty string for ids of zero or less and "#id" for ids
                            // missing from the map.
                            if (w > 0) res.Facts.Add(new StkTraceFact { Label = L(ar, "المستودع", "Warehouse"), Value = St(stocks, w) });
                            DateTime? ind = se.Contains("SDate1") ? Dt(r, "SDate1") : null;
                            if (ind.HasValue)
                            {
                                res.Facts.Add(new StkTraceFact { Label = L(ar, "تاريخ الدخول", "Entry date"), Value = Iso(ind.Value) });
                                if (!hasOut)
                                {
                                    // Whole calendar days from entry to today, shown only while
                                    // the serial is still in stock. 181 days shows warn, while 180
                                    // stays neutral.
                                    var age = (DateTime.Today - ind.Value.Date).Days;
                                    res.Facts.Add(new StkTraceFact { Label = L(ar, "العمر بالأيام", "Age (days)"), Value = age.ToString(CultureInfo.InvariantCulture), Tone = age > 180 ? "warn" : "" });
                                }
                            }
                            // The entry document is shown as the type name followed by the number,
                            // or the bare number when there is no IType column.
                            if (se.Contains("INum") && S(r, "INum") != "") res.Facts.Add(new StkTraceFact { Label = L(ar, "مستند الدخول", "Entry document"),
                                Value = (se.Contains("IType") ? TypeName(I(r, "IType"), ar) + " " : "") + S(r, "INum") });
                            if (hasOut)
                            {
                                DateTime? outd = se.Contains("SDate2") ? Dt(r, "SDate2") : null;
                                if (outd.HasValue) res.Facts.Add(new StkTraceFact { Label = L(ar, "تاريخ الخروج", "Exit date"), Value = Iso(outd.Value) });
                                if (se.Contains("INum2") && S(r, "INum2") != "") res.Facts.Add(new StkTraceFact { Label = L(ar, "مستند الخروج", "Exit document"),
                                    Value = (se.Contains("IType2") ? TypeName(I(r, "IType2"), ar) + " " : "") + S(r, "INum2") });
                                // Uses date parts only, so times of day do not shift the count. An
                                // exit recorded before the entry gives a negative number.
                                if (ind.HasValue && outd.HasValue) res.Facts.Add(new StkTraceFact { Label = L(ar, "مدة البقاء بالأيام", "Days in stock"),
                                    Value = (outd.Value.Date - ind.Value.Date).Days.ToString(CultureInfo.InvariantCulture) });
                            }
                            if (se.Contains("Note") && S(r, "Note") != "") res.Facts.Add(new StkTraceFact { Label = L(ar, "ملاحظات", "Notes"), Value = S(r, "Note") });
                        }
                }
            }
            if (ms.Count == 0) return;
            // Missing optional columns become SQL literals (NULL, 0, '') under the same aliases.
            // The reader below can then always read IID, D, WID2 and Note by name. Rows sort by
            // date and then Id, or by Id alone without a Date column. SQL Server puts NULL dates
            // first.
            var dcol = ms.Contains("Date") ? "s.Date" : "NULL";
            var iid = ms.Contains("IId") ? "s.IId" : "0";
            var sql2 = "SELECT s.Id, s.IType, " + iid + " AS IID, ISNULL(s.INum,'') AS INum, ISNULL(s.PropID,0) AS PropID, " +
                       "ISNULL(s.Quant,1) AS Q, " + dcol + " AS D, ISNULL(s.WID,0) AS WID, " +
                       (ms.Contains("Wid2") ? "ISNULL(s.Wid2,0)" : "0") + " AS WID2, " +
                       (ms.Contains("Note") ? "ISNULL(s.Note,'')" : "''") + " AS Note " +
                       "FROM tblMatMovesSerial s WHERE s.Serial=@s AND s.MID=@m" +
                       (ms.Contains("IsDelete") ? " AND ISNULL(s.IsDelete,0)=0" : "") +
                       " ORDER BY " + (ms.Contains("Date") ? "s.Date, " : "") + "s.Id";
            // Warehouse ids ride beside each move because names and balances are set only after
            // PartiesAsync has filled the moves.
            var raw = new List<(StkTraceMove mv, int wid, int wid2)>();
            using (var cmd = new SqlCommand(sql2, conn) { CommandTimeout = 120 })
            {
                cmd.Parameters.AddWithValue("@s", key); cmd.Parameters.AddWithValue("@m", req.Mid);
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        var tp = I(r, "IType");
                        // Quantity is taken as absolute and a near-zero value becomes 1, since
                        // each serial row counts as one unit. The direction comes only from the
                        // type code.
                        var q = Math.Abs(F(r, "Q")); if (q < 0.0001) q = 1;
                        DateTime? dd = Dt(r, "D");
                        raw.Add((new StkTraceMove
                        {
                            Tp = tp, TypeName = TypeName(tp, ar), Iid = I(r, "IID"), PropId = I(r, "PropID"),
                            DocNo = S(r, "INum"), Date = dd.HasValue ? Iso(dd.Value) : "",
                            In = InK.Contains(tp) ? q : 0, Out = OutK.Contains(tp) ? q : 0, Note = S(r, "Note")
                        }, I(r, "WID"), I(r, "WID2")));
                    }
            }
            // Parties are attached before the balance pass. PartiesAsync may also fill an empty
            // Date from the invoice header.
            await PartiesAsync(conn, raw.Select(x => x.mv).ToList(), ar).ConfigureAwait(false);
            double bal = 0;
            foreach (var x in raw)
            {
                // When a second warehouse differs from the first, Stock reads "first ← second".
                x.mv.Stock = St(stocks, x.wid) + (x.wid2 > 0 && x.wid2 != x.wid ? " ← " + St(stocks, x.wid2) : "");
                // Running balance in query order: an in, an out, then an in give balances 1, 0, 1.
                bal += x.mv.In - x.mv.Out; x.mv.Balance = bal;
                res.Moves.Add(x.mv);
            }
            // The movement count is added whenever the history table exists, even when it is zero.
            res.Facts.Add(new StkTraceFact { Label = L(ar, "عدد الحركات", "Movements"), Value = res.Moves.Count.ToString(CultureInfo.InvariantCulture) });
        }

        // ----- اللوت -----
        static async Task LotAsync(SqlConnection conn, StkTraceRequest req, bool ar, Dictionary<int, string> stocks, StkTraceResult res)
        {
            // A lot is the pair of SubCode text and expiry date. Without a SubCode column the
            // compared value is always '', so only a blank lot number matches, and then every row
            // of the item matches it.
            var lot = (req.Key ?? "").Trim();
            DateTime exp;
            // ExpDate is parsed with the invariant culture. A null or unparsable value means no
            // expiry, and the query then matches only rows whose ExpDate is NULL, not all rows.
            var hasExp = DateTime.TryParse(req.ExpDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out exp);
            res.Title = L(ar, "اللوت ", "Lot ") + (lot == "" ? L(ar, "(بلا رقم)", "(no number)") : lot) + (hasExp ? L(ar, " · انتهاء ", " · expiry ") + Iso(exp) : "");
            var ex = await ColsAsync(conn, "tblMatMovesExpiry").ConfigureAwait(false);
            if (ex.Count == 0) return;
            var codeExpr = ex.Contains("SubCode") ? "ISNULL(CONVERT(nvarchar(100), e.SubCode),'')" : "''";
            // شركة الأب بلا مفتاح مركّب في الجداول القديمة: أول رأس تتطابق
            // معه الحركة بمعرّفه أو رقمه.
            Func<string, string, string> ja = (table, kinds) =>
                "OUTER APPLY (SELECT TOP 1 h.IID, h.IDate, h.CSAid, ISNULL(h.IsDelete,0) AS Del FROM " + table + " h " +
                "WHERE e.IType IN (" + kinds + ") AND h.IType = e.IType AND (h.IID = e.IID OR (h.INum = e.INum AND ISNULL(h.PropID,0) = ISNULL(e.PropID,0))) " +
                "ORDER BY CASE WHEN h.IID = e.IID THEN 0 ELSE 1 END) ";
            // Each row joins at most one header: purchase invoices for types 20, 21 and 42, sale
            // invoices for 22, 23 and 43, and tblMatTransfer for 32 and 33. COALESCE picks
            // whichever matched, giving header id HID, date D and deletion flag HDel. The party
            // comes from the invoice's CSAid account, so transfers and other types have none.
            var sql = "SELECT e.Id, e.IType, ISNULL(e.IID,0) AS IID, ISNULL(e.INum,'') AS INum, ISNULL(e.PropID,0) AS PropID, " +
                      "ISNULL(e.Quant,0) AS Q, ISNULL(e.WID,0) AS WID, " + (ex.Contains("Note") ? "ISNULL(e.Note,'')" : "''") + " AS Note, " +
                      "COALESCE(b.IID, si.IID, t.RID) AS HID, COALESCE(b.IDate, si.IDate, t.Rdate) AS D, COALESCE(b.Del, si.Del, ISNULL(t.IsDelete,0)) AS HDel, " +
                      "ISNULL(a.ANa,'') AS PA, ISNULL(a.ENa,'') AS PE " +
                      "FROM tblMatMovesExpiry e " +
                      ja("tblBayInvoice", "20,21,42") + "b " + ja("tblSaleInvoice", "22,23,43") + "si " +
                      "LEFT JOIN tblMatTransfer t ON e.IType IN (32,33) AND t.RID = e.IID " +
                      "LEFT JOIN tblAccounts a ON a.AID = COALESCE(b.CSAid, si.CSAid) " +
                      "WHERE e.MID=@m AND " + codeExpr + " = @lot" +
                      (hasExp ? " AND e.ExpDate = @e" : " AND e.ExpDate IS NULL") +
                      (ex.Contains("IsDelete") ? " AND ISNULL(e.IsDelete,0)=0" : "") + " ORDER BY e.Id";
            var raw = new List<(StkTraceMove mv, int wid)>();
            var missing = 0;
            using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 })
            {
                cmd.Parameters.AddWithValue("@m", req.Mid); cmd.Parameters.AddWithValue("@lot", lot);
                // Only the date part is sent, so a time of day in the request does not affect the
                // match.
                if (hasExp) cmd.Parameters.AddWithValue("@e", exp.Date);
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        var tp = I(r, "IType");
                        // Unlike serial rows, a zero quantity stays zero here.
                        var q = Math.Abs(F(r, "Q"));
                        DateTime? dd = Dt(r, "D");
                        // Only types that join a header can be missing. Other types keep their own
                        // IID, and their HDel falls to 0 through ISNULL, so they are never
                        // counted. A header flagged deleted is counted, but its id is kept on the
                        // move.
                        var hasHdr = tp == 20 || tp == 21 || tp == 42 || tp == 22 || tp == 23 || tp == 43 || tp == 32 || tp == 33;
                        var hid = hasHdr ? I(r, "HID") : I(r, "IID"); var hMissing = hasHdr && hid <= 0; var hGone = I(r, "HDel") != 0;
                        if (hMissing || hGone) missing++;
                        var note = S(r, "Note");
                        // The marker goes before any existing note, and Trim removes the trailing
                        // space when the note is empty.
                        if (hMissing) note = (L(ar, "المستند غير موجود", "Document not found") + " " + note).Trim();
                        else if (hGone) note = (L(ar, "المستند محذوف", "Document deleted") + " " + note).Trim();
                        raw.Add((new StkTraceMove
                        {
                            Tp = tp, TypeName = TypeName(tp, ar), Iid = hMissing ? 0 : hid, PropId = I(r, "PropID"),
                            DocNo = S(r, "INum"), Date = dd.HasValue ? Iso(dd.Value) : "",
                            Party = Nm(S(r, "PA"), S(r, "PE"), ar), In = InK.Contains(tp) ? q : 0, Out = OutK.Contains(tp) ? q : 0, Note = note
                        }, I(r, "WID")));
                    }
            }
            // byWid holds the net quantity per warehouse. The stock list keeps warehouses whose
            // net exceeds 0.0001 in size, plus the requested Wid even at zero. It is ordered
            // largest first, with Current marking the requested warehouse.
            double bal = 0; var byWid = new Dictionary<int, double>();
            foreach (var x in raw)
            {
                x.mv.Stock = St(stocks, x.wid);
                bal += x.mv.In - x.mv.Out; x.mv.Balance = bal;
                double acc; byWid.TryGetValue(x.wid, out acc);
                byWid[x.wid] = acc + x.mv.In - x.mv.Out;
                res.Moves.Add(x.mv);
            }
            // توزيع المخزون الحالي على المستودعات
            foreach (var k in byWid.Where(k => Math.Abs(k.Value) > 0.0001 || k.Key == req.Wid).OrderByDescending(k => k.Value))
                res.Stocks.Add(new StkTraceStock { Stock = St(stocks, k.Key), Qty = Math.Round(k.Value, 3), Current = k.Key == req.Wid });
            if (hasExp)
            {
                // Days until expiry from today. An expired lot or one with 30 days or fewer left
                // is bad, up to 90 is warn, and beyond that is good. Example: 45 shows "Days left
                // 45" as warn, and -3 shows "Expired for 3" as bad.
                var days = (exp.Date - DateTime.Today).Days;
                res.Facts.Add(new StkTraceFact { Label = L(ar, "تاريخ الانتهاء", "Expiry date"), Value = Iso(exp) });
                res.Facts.Add(new StkTraceFact
                {
                    Label = days < 0 ? L(ar, "منتهٍ منذ (يوم)", "Expired for (days)") : L(ar, "الأيام المتبقية", "Days left"),
                    Value = Math.Abs(days).ToString(CultureInfo.InvariantCulture),
                    Tone = days < 0 ? "bad" : (days <= 30 ? "bad" : (days <= 90 ? "warn" : "good"))
                });
            }
            // The first in-move in query order, which is by Id, is taken; it need not have the
            // earliest date.
            var first = res.Moves.FirstOrDefault(m => m.In > 0);
            if (first != null)
            {
                res.Facts.Add(new StkTraceFact { Label = L(ar, "أول دخول", "First entry"), Value = (first.Date + " " + first.TypeName + " " + first.DocNo).Trim() });
                if (!string.IsNullOrEmpty(first.Party)) res.Facts.Add(new StkTraceFact { Label = L(ar, "المصدر", "Source"), Value = first.Party });
            }
            // Totals sum every listed move, including those whose document is missing or deleted.
            res.Facts.Add(new StkTraceFact { Label = L(ar, "إجمالي الداخل", "Total in"), Value = Q(res.Moves.Sum(m => m.In)) });
            res.Facts.Add(new StkTraceFact { Label = L(ar, "إجمالي الخارج", "Total out"), Value = Q(res.Moves.Sum(m => m.Out)) });
            // A balance below -0.0001 is flagged bad, since more left than entered for this lot.
            res.Facts.Add(new StkTraceFact { Label = L(ar, "الرصيد حسب حركات اللوت", "Balance by lot movements"), Value = Q(bal), Tone = bal < -0.0001 ? "bad" : "" });
            if (missing > 0) res.Facts.Add(new StkTraceFact { Label = L(ar, "حركات بلا مستند قائم", "Movements without an existing document"), Value = missing.ToString(CultureInfo.InvariantCulture), Tone = "warn" });
            // Sale outs minus sale-return ins; the fact appears only when this is positive.
            var net = res.Moves.Where(m => m.Tp == 22).Sum(m => m.Out) - res.Moves.Where(m => m.Tp == 23).Sum(m => m.In);
            if (net > 0.0001) res.Facts.Add(new StkTraceFact { Label = L(ar, "صافي المبيع", "Net sold"), Value = Q(net) });
        }

        // طرف كل حركة: العميل أو المورد (والتاريخ الأصلي عند غيابه التام)
        static async Task PartiesAsync(SqlConnection conn, List<StkTraceMove> moves, bool ar)
        {
            // Distinct header ids are gathered per invoice table. Moves with no id (zero) are left
            // out and keep no party.
            var bay = moves.Where(m => (m.Tp == 20 || m.Tp == 21 || m.Tp == 42) && m.Iid > 0).Select(m => m.Iid).Distinct().ToList();
            var sale = moves.Where(m => (m.Tp == 22 || m.Tp == 23 || m.Tp == 43) && m.Iid > 0).Select(m => m.Iid).Distinct().ToList();
            // Keys carry a table tag, so the same IID in the purchase and sale tables cannot
            // overwrite each other.
            var map = new Dictionary<string, (string p, DateTime? d)>();
            Func<string, List<int>, string, Task> load = async (table, ids, tag) =>
            {
                // Ids go into IN lists in batches of 500 to keep each statement bounded.
                for (var i = 0; i < ids.Count; i += 500)
                {
                    var chunk = ids.Skip(i).Take(500);
                    var sql = "SELECT h.IID, h.IDate, ISNULL(a.ANa,''), ISNULL(a.ENa,'') FROM " + table + " h " +
                              "LEFT JOIN tblAccounts a ON a.AID = h.CSAid WHERE h.IID IN (" + string.Join(",", chunk) + ")";
                    using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 })
                    using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await r.ReadAsync().ConfigureAwait(false))
                            map[tag + Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture).ToString()] =
                                (Nm(Convert.ToString(r.GetValue(2)), Convert.ToString(r.GetValue(3)), ar),
                                 r.IsDBNull(1) ? (DateTime?)null : Convert.ToDateTime(r.GetValue(1), CultureInfo.InvariantCulture));
                }
            };
            // A SqlException in either table returns before the apply loop, so no move gets a
            // party or date from this call.
            try
            {
                if (bay.Count > 0) await load("tblBayInvoice", bay, "b").ConfigureAwait(false);
                if (sale.Count > 0) await load("tblSaleInvoice", sale, "s").ConfigureAwait(false);
            }
            catch (SqlException) { return; }
            foreach (var m in moves)
            {
                // Only invoice types look up a party; transfers, production and settlements are
                // skipped.
                var tag = (m.Tp == 20 || m.Tp == 21 || m.Tp == 42) ? "b" : ((m.Tp == 22 || m.Tp == 23 || m.Tp == 43) ? "s" : null);
                if (tag == null) continue;
                (string p, DateTime? d) v;
                if (map.TryGetValue(tag + m.Iid.ToString(), out v))
                {
                    m.Party = v.p;
                    // A header date fills only an empty Date and never replaces one read from the
                    // move row.
                    if (string.IsNullOrEmpty(m.Date) && v.d.HasValue) m.Date = Iso(v.d.Value);
                }
            }
        }

        // ----- مشتركات -----
        static async Task<HashSet<string>> ColsAsync(SqlConnection conn, string table)
        {
            // Names compare case-insensitively. A table that OBJECT_ID cannot find yields an empty
            // set, which callers treat as the table being absent.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqlCommand("SELECT c.name FROM sys.columns c WHERE c.object_id = OBJECT_ID(@t)", conn))
            {
                cmd.Parameters.AddWithValue("@t", table);
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false)) set.Add(Convert.ToString(r.GetValue(0)));
            }
            return set;
        }

        static async Task<Dictionary<int, string>> StocksAsync(SqlConnection conn, bool ar)
        {
            // Errors are swallowed and give an empty map; St then shows each warehouse as "#id".
            var d = new Dictionary<int, string>();
            try
            {
                using (var cmd = new SqlCommand("SELECT WID, ISNULL(ANa,''), ISNULL(ENa,'') FROM tblStocks", conn))
                using (var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await r.ReadAsync().ConfigureAwait(false))
                        d[Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture)] = Nm(Convert.ToString(r.GetValue(1)), Convert.ToString(r.GetValue(2)), ar);
            }
            catch (SqlException) { }
            return d;
        }

        /// <summary>
        /// Codes not listed return the number itself as text, so unknown types still display.
        /// </summary>
        public static string TypeName(int t, bool ar)
        {
            switch (t)
            {
                case 20: return L(ar, "مشتريات", "Purchase");
                case 21: return L(ar, "مرتجع شراء", "Purchase return");
                case 22: return L(ar, "مبيعات", "Sale");
                case 23: return L(ar, "مرتجع مبيعات", "Sale return");
                case 31: return L(ar, "مناقلة", "Transfer");
                case 32: return L(ar, "مناقلة إدخال", "Transfer in");
                case 33: return L(ar, "مناقلة إخراج", "Transfer out");
                case 36: return L(ar, "طلب شراء", "Buy order");
                case 37: return L(ar, "طلب بيع", "Sale order");
                case 38: return L(ar, "إدخال تصنيع", "Production in");
                case 39: return L(ar, "إخراج تصنيع", "Production out");
                case 42: return L(ar, "إشعار استلام", "Receipt note");
                case 43: return L(ar, "إشعار تسليم", "Delivery note");
                case 120: return L(ar, "تسوية إدخال", "Settlement in");
                case 122: return L(ar, "تسوية إخراج", "Settlement out");
                default: return t.ToString(CultureInfo.InvariantCulture);
            }
        }

        static string L(bool ar, string a, string e) { return ar ? a : e; }
        /// <summary>
        /// Uses the preferred-language name and falls back to the other when it is blank. If both
        /// are blank the result is an empty string.
        /// </summary>
        static string Nm(string a, string e, bool ar) { var v = ar ? a : e; if (string.IsNullOrWhiteSpace(v)) v = ar ? e : a; return (v ?? "").Trim(); }
        /// <summary>
        /// An id of zero or less maps to an empty string, so moves without a warehouse show
        /// nothing.
        /// </summary>
        static string St(Dictionary<int, string> s, int w) { string v; return w <= 0 ? "" : (s.TryGetValue(w, out v) ? v : "#" + w); }
        static string Iso(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Rounds to three decimals with thousands separators and drops trailing zeros, so 1234.5
        /// gives "1,234.5" and 2.0 gives "2".
        /// </summary>
        static string Q(double v) { return Math.Round(v, 3).ToString("#,0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// A NULL value reads as 0, or as an empty string in S. The column name must exist in the
        /// result, which the aliases and ColsAsync checks ensure.
        /// </summary>
        static int I(IDataRecord r, string c) { var v = r[c]; return (v == null || v == DBNull.Value) ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture); }
        static double F(IDataRecord r, string c) { var v = r[c]; return (v == null || v == DBNull.Value) ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture); }
        static string S(IDataRecord r, string c) { var v = r[c]; return (v == null || v == DBNull.Value) ? "" : Convert.ToString(v, CultureInfo.InvariantCulture).Trim(); }
        /// <summary>
        /// A value that cannot convert gives null instead of an exception, so a bad date just
        /// leaves the field blank.
        /// </summary>
        static DateTime? Dt(IDataRecord r, string c) { var v = r[c]; if (v == null || v == DBNull.Value) return null; try { return Convert.ToDateTime(v, CultureInfo.InvariantCulture); } catch { return null; } }
    }
}
