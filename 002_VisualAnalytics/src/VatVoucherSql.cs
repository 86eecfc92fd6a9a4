/*
 * Builds SQL text for journal and voucher queries and for taking VAT out of tax-inclusive amounts.
 * VatVoucherSql unions journal lines and heads with receipt and payment voucher rows, tagging each
 * row's origin in VSrc. VatInclSql rewrites or wraps column expressions. VatIncl packs the sale,
 * buy and entry flags into an int.
 */
using System;
using System.Globalization;

namespace Visual.Analytics
{
    public static class VatVoucherSql
    {
        const string JournalLines = "SELECT d.EDID, d.EID, d.Etype, d.EDtype, d.Edate, d.Ltotal, d.Total, d.Dis, d.TaxID, d.TermTax, d.BranchID, d.Note, d.PropID, d.AIDDebt, d.AIDCredit, 0 AS VSrc "
            + "FROM tblEntryDetails d WHERE ISNULL(d.Etype,0) NOT IN (7,8)";
        /// <summary>
        /// For Etype 7 or 8, EDtype becomes 2 for 7 and 1 for 8, the accounts swap, VSrc takes the
        /// Etype, and Dis becomes Dis*100/Total: Dis 15 on Total 300 gives 5, and Total 0 gives 0.
        /// </summary>
        const string TakePayLines = "SELECT d.EDID, d.EID, d.Etype, CASE WHEN d.Etype = 7 THEN 2 ELSE 1 END AS EDtype, d.Edate, d.Ltotal, d.Total, "
            + "CASE WHEN ISNULL(d.Total,0) <> 0 THEN ISNULL(d.Dis,0) * 100 / d.Total ELSE 0 END AS Dis, d.TaxID, d.TermTax, d.BranchID, d.Note, d.PropID, d.AIDCredit AS AIDDebt, d.AIDDebt AS AIDCredit, d.Etype AS VSrc "
            + "FROM tblEntryDetails d WHERE d.Etype IN (7,8)";
        const string JournalHeads = "SELECT e.EID, e.BranchID, CAST(e.Enum AS nvarchar(50)) AS Enum, e.IsDelete, e.PropID, 0 AS VSrc FROM tblEntry e";
        /// <summary>
        /// Both head selects cast the number to nvarchar(50) so the union has one column type;
        /// voucher heads drop deleted rows here, while journal heads pass IsDelete on.
        /// </summary>
        const string TakePayHeads = "SELECT p.PID AS EID, p.BranchID, CAST(p.Pnum AS nvarchar(50)) AS Enum, p.IsDelete, p.PropID, p.Ptype AS VSrc "
            + "FROM tblTakePayment p WHERE p.Ptype IN (7,8) AND ISNULL(p.IsDelete,0) = 0";
        public const string Lines = "(" + JournalLines + " UNION ALL " + TakePayLines + ")";
        public const string Heads = "(" + JournalHeads + " UNION ALL " + TakePayHeads + ")";
        /// <summary>
        /// A line's amount, with the lines aliased d: Ltotal, or Total where Ltotal is empty.
        /// </summary>
        public const string LineAmount = "(CASE WHEN ISNULL(d.Ltotal,0) = 0 THEN ISNULL(d.Total,0) ELSE d.Ltotal END)";
        /// <summary>
        /// Matching on VSrc as well as EID keeps a journal and a voucher with the same EID apart;
        /// it expects the subqueries aliased tblEntryDetails and tblEntry.
        /// </summary>
        public const string On = "tblEntryDetails.EID = tblEntry.EID AND tblEntryDetails.VSrc = tblEntry.VSrc";

        /// <summary>
        /// Without vouchers only the journal select is used, which still leaves out Etype 7 and 8
        /// lines.
        /// </summary>
        public static string LinesFor(bool takePay) { return takePay ? Lines : "(" + JournalLines + ")"; }
        public static string HeadsFor(bool takePay) { return takePay ? Heads : "(" + JournalHeads + ")"; }

        public static string KindName(int etype, bool ar) { return etype == 7 ? (ar ? "سند قبض" : "Receipt voucher") : (etype == 8 ? (ar ? "سند صرف" : "Payment voucher") : ""); }
    }

    public static class VatInclSql
    {
        public const string LinePrice = "tblMatMoves.LPrice";
        /// <summary>
        /// LPrice 115 at TaxRateLn 15 gives 100; a zero or null rate keeps LPrice.
        /// </summary>
        public const string LinePriceNet = "(CASE WHEN ISNULL(tblMatMoves.TaxRateLn,0) > 0 THEN tblMatMoves.LPrice * 100 / (100 + tblMatMoves.TaxRateLn) ELSE tblMatMoves.LPrice END)";
        public const string EntryAmount = "tblEntryDetails.Ltotal";
        public const string EntryAmountNet = "(CASE WHEN tblEntryDetails.VSrc = 0 AND ISNULL(tblMatClass.AddPCent,0) > 0 THEN tblEntryDetails.Ltotal * 100 / (100 + tblMatClass.AddPCent) ELSE tblEntryDetails.Ltotal END)";

        /// <summary>
        /// Replace swaps the exact column text wherever it appears; Ent's result also needs
        /// tblMatClass joined.
        /// </summary>
        public static string Inv(string sql, bool incl) { return incl ? sql.Replace(LinePrice, LinePriceNet) : sql; }
        public static string Ent(string sql, bool incl) { return incl ? sql.Replace(EntryAmount, EntryAmountNet) : sql; }

        public static string HeadJoin(string head, int itype) { return HeadJoin(head, itype.ToString(CultureInfo.InvariantCulture), false); }
        /// <summary>
        /// Joins, per IID and IType, the discounted line value G and its included tax Ti: 2 at 57.5
        /// with rate 15 adds 115 to G and 15 to Ti, and Dis 10 plus Dis2 5 scales both by 0.85.
        /// </summary>
        public static string HeadJoin(string head, string itypes, bool skipIgnored)
        {
            // skipIgnored drops the IIgnore lines before the sum.
            return " LEFT JOIN (SELECT IID, IType, SUM(Quant * LPrice * (1 - (ISNULL(Dis,0) + ISNULL(Dis2,0)) / 100.0)) AS G, "
                + "SUM(CASE WHEN ISNULL(TaxRateLn,0) > 0 THEN Quant * LPrice * (1 - (ISNULL(Dis,0) + ISNULL(Dis2,0)) / 100.0) * TaxRateLn / (100 + TaxRateLn) ELSE 0 END) AS Ti "
                + "FROM tblMatMoves WHERE IType IN (" + itypes + ")" + (skipIgnored ? " AND ISNULL(IIgnore,0) = 0" : "") + " GROUP BY IID, IType) mmIncl ON mmIncl.IID = " + head + ".IID AND mmIncl.IType = " + head + ".IType";
        }

        public static string HeadVat(string gross, string stored)
        {
            // Needs HeadJoin in the same query: gross 230 with Ti 15 and G 115 gives 30, and a
            // null or zero G falls back to stored.
            return "(CASE WHEN ISNULL(mmIncl.G,0) <> 0 THEN (" + gross + ") * mmIncl.Ti / mmIncl.G ELSE " + stored + " END)";
        }

        public static string EntryVat(string amount, string rate, string d, bool incl)
        {
            if (!incl)
                return amount + " * " + rate + " / 100";
            // With incl, only VSrc 0 rows are treated as inclusive: 115 at rate 15 gives 15 there
            // and 17.25 for voucher rows.
            return "(CASE WHEN " + d + ".VSrc = 0 THEN " + amount + " * " + rate + " / (100 + " + rate + ") ELSE " + amount + " * " + rate + " / 100 END)";
        }

        public static string EntryNet(string amount, string rate, string d, bool incl)
        {
            if (!incl)
                return amount;
            return "(CASE WHEN " + d + ".VSrc = 0 AND " + rate + " > 0 THEN " + amount + " * 100 / (100 + " + rate + ") ELSE " + amount + " END)";
        }

        // Strip a gross back to net.
        public static decimal Net(decimal n, decimal rate)
        {
            // 115 at rate 15 gives 100.
            return rate > 0 ? n * 100 / (100 + rate) : n;
        }
    }

    public struct VatIncl
    {
        public bool Sale, Buy, Ent;

        /// <summary>
        /// Entries follow the buy flag here.
        /// </summary>
        public VatIncl(bool sale, bool buy) : this(sale, buy, buy) { }
        public VatIncl(bool sale, bool buy, bool ent)
        {
            Sale = sale;
            Buy = buy;
            Ent = ent;
        }

        public bool Any { get { return Sale || Buy || Ent; } }

        // bit 0 = sale, bit 1 = buy, bit 2 = entry (set only when it differs from
        // buy), bit 3 = entry differs from buy.
        public int Bits { get { int b = (Sale ? 1 : 0) | (Buy ? 2 : 0); return Ent != Buy ? b | 8 | (Ent ? 4 : 0) : b; } }

        /// <summary>
        /// 13 gives Sale and Ent true with Buy false; without bit 3, Ent copies Buy and bit 2 is
        /// ignored.
        /// </summary>
        public static VatIncl FromBits(int bits) { bool bb = (bits & 2) != 0; return new VatIncl((bits & 1) != 0, bb, (bits & 8) != 0 ? (bits & 4) != 0 : bb); }

        /// <summary>
        /// Ent is never consulted here.
        /// </summary>
        public bool For(bool sale) { return sale ? Sale : Buy; }
    }
}
