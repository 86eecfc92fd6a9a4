/*
 * Declares data-only types for a guarantee analysis: a request holding filter values, and a result
 * that bundles per-item rows, KPI entries, grouped totals, monthly entries, checks and
 * recommendation strings. No type here has methods or logic. Every member is an auto-property with
 * a public setter, so whatever code builds these objects supplies every value and keeps related
 * fields consistent.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Visual.Analytics
{
	/// <summary>
	/// Carries the filter values. Branch is a non-nullable int, so an unset Branch reads as 0, the
	/// same as an explicit 0. The string filters default to null.
	/// </summary>
	public class GuaAnaRequest
	{
		/// <summary>
		/// From and To are plain strings rather than DateTime, so their format is whatever the
		/// caller passes. Nothing in this type parses or validates them.
		/// </summary>
		public string From { get; set; }
		public string To { get; set; }
		public int Branch { get; set; }
		public string State { get; set; }
		public string Kind { get; set; }
		public string Bank { get; set; }
	}

	public class GuaAnaKpi
	{
		public string Key { get; set; }
		public string Name { get; set; }
		/// <summary>
		/// The number and its Unit are separate properties, and nothing in the type ties one to the
		/// other.
		/// </summary>
		public double Value { get; set; }
		public string Unit { get; set; }
		public string Sub { get; set; }
		public string Grade { get; set; }
	}

	/// <summary>
	/// One analysed item. Several values appear in pairs, a code plus a display name
	/// (Kind/KindName, State/StateName, Bucket/BucketName, Tier/TierName, Status/StatusName). The
	/// type does not keep the two members of a pair in step.
	/// </summary>
	public class GuaAnaRow
	{
		public int Sid { get; set; }
		public string No { get; set; }
		public string Name { get; set; }
		public string Group { get; set; }
		public string Kind { get; set; }
		public string KindName { get; set; }
		public int State { get; set; }
		public string StateName { get; set; }
		public bool Open { get; set; }
		public string BankKey { get; set; }
		public string Bank { get; set; }
		public int CurrId { get; set; }
		public string Currency { get; set; }
		public double Fx { get; set; }
		public string Start { get; set; }
		public string End { get; set; }
		public int Days { get; set; }
		public int Basis { get; set; }
		public string Bucket { get; set; }
		public string BucketName { get; set; }
		public double Value { get; set; }
		public double Principal { get; set; }
		/// <summary>
		/// The Local amounts sit beside Fx as independent properties. The type does not derive them
		/// from the foreign amounts, so a change to Fx alone changes no other value.
		/// </summary>
		public double PrincipalLocal { get; set; }
		public double Insur { get; set; }
		public double InsurLocal { get; set; }
		public double MarginPct { get; set; }
		public double RatePct { get; set; }
		public double FeePct { get; set; }
		public double Gross { get; set; }
		public double Fee { get; set; }
		public double Net { get; set; }
		public double NetLocal { get; set; }
		public double FeeLocal { get; set; }
		public double StoredNet { get; set; }
		public double ProfitPct { get; set; }
		public double AnnualPct { get; set; }
		public string Tier { get; set; }
		public string TierName { get; set; }
		/// <summary>
		/// A double cannot be null, so HasRealized is the only place in this type that records
		/// whether Realized was filled. HasAccBalance and HasEnd play the same role for their
		/// partners.
		/// </summary>
		public double Realized { get; set; }
		public bool HasRealized { get; set; }
		public double AccBalance { get; set; }
		public bool HasAccBalance { get; set; }
		public int DaysLeft { get; set; }
		public bool HasEnd { get; set; }
		public string Status { get; set; }
		public string StatusName { get; set; }
		public bool Renewable { get; set; }
		/// <summary>
		/// Starts as an empty list, so Add works on a new row without a null check. The public
		/// setter can still replace it with null.
		/// </summary>
		public List<string> Flags { get; set; } = new List<string>();
	}

	/// <summary>
	/// Aggregate totals for one grouping key. The result reuses this same shape for its bank,
	/// currency, bucket, group, state and tier lists.
	/// </summary>
	public class GuaAnaGroup
	{
		public string Key { get; set; }
		public string Name { get; set; }
		public int Count { get; set; }
		public int Deposits { get; set; }
		public int Guarantees { get; set; }
		public int OpenCount { get; set; }
		public double DepPrincipal { get; set; }
		public double GuarValue { get; set; }
		public double Total { get; set; }
		public double TotalFc { get; set; }
		public double Insur { get; set; }
		public double Gross { get; set; }
		public double Fee { get; set; }
		public double Net { get; set; }
		public double Realized { get; set; }
		public double AnnualPct { get; set; }
		public double ProfitPct { get; set; }
		public double AvgDays { get; set; }
		public double AvgRate { get; set; }
		public double NetShare { get; set; }
		public double ValueShare { get; set; }
		public double MarginPct { get; set; }
		public string Best { get; set; }
		public double BestAnnual { get; set; }
	}

	public class GuaAnaMonth
	{
		public string Key { get; set; }
		public string Label { get; set; }
		public int Count { get; set; }
		public double Total { get; set; }
		public double Net { get; set; }
		public double Insur { get; set; }
	}

	public class GuaAnaCheck
	{
		public string Sev { get; set; }
		public string Key { get; set; }
		public string Text { get; set; }
		public int Count { get; set; }
		public string Sample { get; set; }
	}

	/// <summary>
	/// Ok and Message travel with the data, so a failure can be returned in this same object.
	/// </summary>
	public class GuaAnaResult
	{
		public bool Ok { get; set; }
		public string Message { get; set; }
		public string From { get; set; }
		public string To { get; set; }
		public string Today { get; set; }
		public string LocalCurrency { get; set; }
		public int Count { get; set; }
		public int Deposits { get; set; }
		public int Guarantees { get; set; }
		public double PortfolioAnnual { get; set; }
		public long Ms { get; set; }
		/// <summary>
		/// Every collection starts empty, so a result with Ok false can still be enumerated without
		/// null checks.
		/// </summary>
		public List<GuaAnaKpi> Kpis { get; set; } = new List<GuaAnaKpi>();
		public List<GuaAnaRow> Rows { get; set; } = new List<GuaAnaRow>();
		public List<GuaAnaGroup> Banks { get; set; } = new List<GuaAnaGroup>();
		public List<GuaAnaGroup> AllBanks { get; set; } = new List<GuaAnaGroup>();
		public List<GuaAnaGroup> Currencies { get; set; } = new List<GuaAnaGroup>();
		public List<GuaAnaGroup> Buckets { get; set; } = new List<GuaAnaGroup>();
		public List<GuaAnaGroup> Groups { get; set; } = new List<GuaAnaGroup>();
		public List<GuaAnaGroup> States { get; set; } = new List<GuaAnaGroup>();
		public List<GuaAnaGroup> Tiers { get; set; } = new List<GuaAnaGroup>();
		public List<GuaAnaMonth> Maturity { get; set; } = new List<GuaAnaMonth>();
		public List<FinAnaFinding> Findings { get; set; } = new List<FinAnaFinding>();
		public List<string> Recs { get; set; } = new List<string>();
		public List<GuaAnaCheck> Checks { get; set; } = new List<GuaAnaCheck>();
	}
}
