/*
 * Declares plain data classes with public get/set properties and no logic: a request carrying Aid,
 * From, To and Branch, and several result shapes. SupMvResult is the root of a tree holding lists
 * of SupMvItem, SupMvInv, SupMvPriceItem and SupMvSaleItem. Each SupMvPriceItem in turn holds
 * SupMvPriceRow entries, and each SupMvSaleItem holds SupMvMonth entries. SupMvLinesResult and
 * SupRateResult are separate roots, the latter pairing SupRateMetric and SupRateRow lists. Nothing
 * here computes, checks or clamps a value, so every total, ratio and flag is exactly what the code
 * that builds the object assigns.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Visual.Analytics
{
	/// <summary>
	/// Query input whose fields reappear on SupMvResult and SupRateResult. From and To are strings,
	/// so neither their format nor their order is checked here. Branch is an int and is 0 when left
	/// unset.
	/// </summary>
	public sealed class SupMvRequest
	{
		public int Aid { get; set; }
		public string From { get; set; }
		public string To { get; set; }
		public int Branch { get; set; }
	}

	/// <summary>
	/// Repeats Aid, From, To and Branch next to the figures, matching SupMvRequest field for field.
	/// Counts are int, while amounts, quantities and percentages are double, so sums carry binary
	/// floating-point rounding.
	/// </summary>
	public sealed class SupMvResult
	{
		public bool Ok { get; set; }
		public string Message { get; set; }
		public int Aid { get; set; }
		public string No { get; set; }
		public string Name { get; set; }
		public string From { get; set; }
		public string To { get; set; }
		public int Branch { get; set; }
		public bool ShowProfit { get; set; }
		public int PurInv { get; set; }
		public int PurExpInv { get; set; }
		public double PurQty { get; set; }
		public double PurNet { get; set; }
		public double PurExp { get; set; }
		public double PurExpHead { get; set; }
		public int PurInvByCard { get; set; }
		public double PurByCardNet { get; set; }
		public int PurNotes { get; set; }
		public double PurNotesNet { get; set; }
		public int SaleNotes { get; set; }
		public double SaleNotesNet { get; set; }
		public double PurTax { get; set; }
		public double PurTotal { get; set; }
		public double ExpPct { get; set; }
		public int PurRetInv { get; set; }
		public double PurRetQty { get; set; }
		public double PurRetNet { get; set; }
		public double PurRetTax { get; set; }
		public double PurNetAfterRet { get; set; }
		public int SaleInv { get; set; }
		public int RetInv { get; set; }
		public double SaleQty { get; set; }
		public double SaleNet { get; set; }
		public double SaleProfit { get; set; }
		public double RetQty { get; set; }
		public double RetNet { get; set; }
		public double RetProfit { get; set; }
		public double RetPct { get; set; }
		public double NetSales { get; set; }
		public double Profit { get; set; }
		public double Margin { get; set; }
		public double EstSales { get; set; }
		public double EstProfit { get; set; }
		public int ItemsAll { get; set; }
		public int ItemsActive { get; set; }
		public int ItemsBought { get; set; }
		public int ItemsSold { get; set; }
		public int ItemsShared { get; set; }
		public int ItemsMinor { get; set; }
		public double OtherQty { get; set; }
		public int PriceChanges { get; set; }
		public int PriceUps { get; set; }
		public int PriceDowns { get; set; }
		public bool SaleInvCapped { get; set; }
		public List<SupMvItem> Items { get; set; }
		public List<SupMvInv> PurInvoices { get; set; }
		public List<SupMvInv> SaleInvoices { get; set; }
		public List<SupMvPriceItem> PurPrices { get; set; }
		public List<SupMvSaleItem> SalePrices { get; set; }

		/// <summary>
		/// Starts all five lists empty so a fresh result can be appended to or serialized without
		/// null checks. The setters stay public, so a caller can still replace any list with null.
		/// </summary>
		public SupMvResult()
		{
			Items = new List<SupMvItem>();
			PurInvoices = new List<SupMvInv>();
			SaleInvoices = new List<SupMvInv>();
			PurPrices = new List<SupMvPriceItem>();
			SalePrices = new List<SupMvSaleItem>();
		}
	}

	/// <summary>
	/// Holds the per-Mid figures kept in the Items list. It has no constructor, so its numbers
	/// start at 0 and its strings at null until assigned.
	/// </summary>
	public sealed class SupMvItem
	{
		public int Mid { get; set; }
		public string No { get; set; }
		public string Name { get; set; }
		public string Unit { get; set; }
		public double PurQty { get; set; }
		public double PurNet { get; set; }
		public double PurExp { get; set; }
		public double PurRetQty { get; set; }
		public double PurRetNet { get; set; }
		public double AvgCost { get; set; }
		public double FirstPrice { get; set; }
		public double LastPrice { get; set; }
		/// <summary>
		/// LastDate is a string, so comparing two of them compares text, not calendar dates.
		/// </summary>
		public string LastDate { get; set; }
		public double PriceChangePct { get; set; }
		public int PriceChanges { get; set; }
		public double OtherQty { get; set; }
		public double SaleQty { get; set; }
		public double SaleNet { get; set; }
		public double SaleProfit { get; set; }
		public double RetQty { get; set; }
		public double RetNet { get; set; }
		public double RetProfit { get; set; }
		public double NetQty { get; set; }
		public double NetSales { get; set; }
		public double Profit { get; set; }
		public double Margin { get; set; }
		public double AvgSale { get; set; }
		public double SellThrough { get; set; }
		public double Share { get; set; }
		public double EstSales { get; set; }
		public double EstProfit { get; set; }
	}

	/// <summary>
	/// Used by both PurInvoices and SaleInvoices, so one shape holds either kind of invoice. Type
	/// and PropId are plain ints with no enum behind them here. Branch is a string on this class,
	/// while it is an int on the request and the result.
	/// </summary>
	public sealed class SupMvInv
	{
		public int Iid { get; set; }
		public int Type { get; set; }
		public int PropId { get; set; }
		public string No { get; set; }
		public string Ref { get; set; }
		public string Date { get; set; }
		public string Branch { get; set; }
		public int Lines { get; set; }
		public double Qty { get; set; }
		public double Net { get; set; }
		public double Exp { get; set; }
		public bool ExpHead { get; set; }
		public bool ByCard { get; set; }
		public double Tax { get; set; }
		public double Total { get; set; }
		public double Profit { get; set; }
		public double Margin { get; set; }
	}

	/// <summary>
	/// Leaf of the price tree, stored in SupMvPriceItem.Rows. Dir is an int and Base a bool, and
	/// this class constrains neither of them.
	/// </summary>
	public sealed class SupMvPriceRow
	{
		public string Date { get; set; }
		public int Iid { get; set; }
		public int Type { get; set; }
		public int PropId { get; set; }
		public string No { get; set; }
		public double Qty { get; set; }
		public double Price { get; set; }
		public double Exp { get; set; }
		public double Cost { get; set; }
		public double Change { get; set; }
		public double ChangePct { get; set; }
		public int Dir { get; set; }
		public bool Base { get; set; }
	}

	/// <summary>
	/// Rows has no initializer, so it stays null until the builder assigns a list.
	/// </summary>
	public sealed class SupMvPriceItem
	{
		public int Mid { get; set; }
		public string No { get; set; }
		public string Name { get; set; }
		public string Unit { get; set; }
		public int Buys { get; set; }
		public int Changes { get; set; }
		public int Ups { get; set; }
		public int Downs { get; set; }
		public double BasePrice { get; set; }
		public double FirstPrice { get; set; }
		public double LastPrice { get; set; }
		public double MinPrice { get; set; }
		public double MaxPrice { get; set; }
		public double ChangePct { get; set; }
		public string LastDate { get; set; }
		public List<SupMvPriceRow> Rows { get; set; }
	}

	/// <summary>
	/// Leaf stored in SupMvSaleItem.Months. Month is a string, so sorting entries by it is text
	/// ordering.
	/// </summary>
	public sealed class SupMvMonth
	{
		public string Month { get; set; }
		public int Lines { get; set; }
		public double Qty { get; set; }
		public double Net { get; set; }
		public double Profit { get; set; }
		public double AvgPrice { get; set; }
		public double MinPrice { get; set; }
		public double MaxPrice { get; set; }
		public double AvgCost { get; set; }
		public double UnitProfit { get; set; }
		public double Margin { get; set; }
		public double PriceChange { get; set; }
		public double PriceChangePct { get; set; }
		public double MarginChange { get; set; }
		public int Dir { get; set; }
	}

	/// <summary>
	/// Like SupMvPriceItem.Rows, Months starts null because this class has no constructor.
	/// </summary>
	public sealed class SupMvSaleItem
	{
		public int Mid { get; set; }
		public string No { get; set; }
		public string Name { get; set; }
		public string Unit { get; set; }
		public double Qty { get; set; }
		public double Net { get; set; }
		public double Profit { get; set; }
		public double Margin { get; set; }
		public double FirstPrice { get; set; }
		public double LastPrice { get; set; }
		public double ChangePct { get; set; }
		public int Changes { get; set; }
		public List<SupMvMonth> Months { get; set; }
	}

	/// <summary>
	/// Has no constructor, so Lines is null on a new instance, unlike the lists of SupMvResult and
	/// SupRateResult. Readers should allow for a null list, for example when Ok is false.
	/// </summary>
	public sealed class SupMvLinesResult
	{
		public bool Ok { get; set; }
		public string Message { get; set; }
		public List<SupMvLine> Lines { get; set; }
	}

	/// <summary>
	/// Each line carries its own Mid, No, Name and Unit, so it can be shown without looking up a
	/// SupMvItem.
	/// </summary>
	public sealed class SupMvLine
	{
		public int Mid { get; set; }
		public string No { get; set; }
		public string Name { get; set; }
		public string Unit { get; set; }
		public double Qty { get; set; }
		public double Price { get; set; }
		public double Disc { get; set; }
		public double Net { get; set; }
		public double Exp { get; set; }
		public double UnitExp { get; set; }
		public double Cost { get; set; }
		public double Profit { get; set; }
		public double Margin { get; set; }
		public double SupPrice { get; set; }
		public string SupDate { get; set; }
	}

	/// <summary>
	/// Repeats the request fields as SupMvResult does. Rank and Count are ints and Score is a
	/// double, and no range is enforced on any of them here.
	/// </summary>
	public sealed class SupRateResult
	{
		public bool Ok { get; set; }
		public string Message { get; set; }
		public int Aid { get; set; }
		public string From { get; set; }
		public string To { get; set; }
		public int Branch { get; set; }
		public bool ShowProfit { get; set; }
		public bool Rated { get; set; }
		public int Rank { get; set; }
		public int Count { get; set; }
		public double Score { get; set; }
		public string Grade { get; set; }
		public string GradeText { get; set; }
		public double Better { get; set; }
		public List<SupRateMetric> Metrics { get; set; }
		public List<SupRateRow> Suppliers { get; set; }

		/// <summary>
		/// Starts both lists empty, so a result that is never filled still serializes with empty
		/// arrays rather than nulls.
		/// </summary>
		public SupRateResult()
		{
			Metrics = new List<SupRateMetric>();
			Suppliers = new List<SupRateRow>();
		}
	}

	/// <summary>
	/// One entry of SupRateResult.Metrics. LowerBetter, Money, Na and Hidden are independent bools,
	/// so nothing here prevents a combination such as Na set together with nonzero Points.
	/// </summary>
	public sealed class SupRateMetric
	{
		public string Key { get; set; }
		public string Name { get; set; }
		public string Hint { get; set; }
		public double Weight { get; set; }
		public double Value { get; set; }
		public double All { get; set; }
		public double Pct { get; set; }
		public double Points { get; set; }
		public string Level { get; set; }
		public string LevelText { get; set; }
		public bool LowerBetter { get; set; }
		public bool Money { get; set; }
		public bool Na { get; set; }
		public bool Hidden { get; set; }
	}

	/// <summary>
	/// One entry of SupRateResult.Suppliers. Me is set per row, and this class does not ensure that
	/// exactly one row, or any row, has it set.
	/// </summary>
	public sealed class SupRateRow
	{
		public int Rank { get; set; }
		public int Aid { get; set; }
		public string No { get; set; }
		public string Name { get; set; }
		public double Score { get; set; }
		public string Grade { get; set; }
		public string GradeText { get; set; }
		public bool Me { get; set; }
		public double PurNet { get; set; }
		public double PurRet { get; set; }
		public double PurRetPct { get; set; }
		public int Items { get; set; }
		public double SellThrough { get; set; }
		public double EstSales { get; set; }
		public double Margin { get; set; }
		public double SaleRetPct { get; set; }
		public bool HasSales { get; set; }
	}
}
