/*
 * Plain data holders for stock-transfer requests and their reports: a request header with its item
 * lines, quantity-use entries, route and reason summary rows, approver assignments, pick-list
 * entries and the viewing user. None of these types reads or writes storage itself.
 */
using System;
using System.Collections.Generic;

namespace Visual.Analytics
{
    /// <summary>
    /// One item line of a request, with the quantity asked for and the balances at the source and
    /// target stores.
    /// </summary>
    public class TrnReqLine
    {
        public int LID { get; set; }
        public int MID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public double Qty { get; set; }
        /// <summary>
        /// Nullable, so no value can be told apart from an approved quantity of zero.
        /// </summary>
        public double? ApprQty { get; set; }
        public double BalFrom { get; set; }
        public double BalTo { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// A request header carrying its lines, ids with matching display names and text fields, and
    /// per-user permission flags.
    /// </summary>
    public class TrnReq
    {
        public int ReqID { get; set; }
        public int ReqNo { get; set; }
        public DateTime ReqDate { get; set; }
        public string ReqDateText { get; set; }
        public int BranchID { get; set; }
        public string BranchName { get; set; }
        public int WIDFrom { get; set; }
        public string WFromName { get; set; }
        public int WIDTo { get; set; }
        public string WToName { get; set; }
        public int Reason { get; set; }
        public string ReasonName { get; set; }
        public string ReasonNote { get; set; }
        public string Notes { get; set; }
        public int Status { get; set; }
        public string StatusName { get; set; }
        public int ReqUser { get; set; }
        public string ReqUserName { get; set; }
        public int ApprUser { get; set; }
        public string ApprUserName { get; set; }
        public string ApprDateText { get; set; }
        public string ApprNote { get; set; }
        public int TransID { get; set; }
        public string TransNo { get; set; }
        public string ExecDateText { get; set; }
        public int ApproverUid { get; set; }
        public string ApproverName { get; set; }
        public int LineCount { get; set; }
        public double TotalQty { get; set; }
        public bool CanEdit { get; set; }
        public bool CanDecide { get; set; }
        public bool CanCancel { get; set; }
        public bool CanExecute { get; set; }
        public int WFromBranch { get; set; }
        public double TransCost { get; set; }
        public string TransCostNote { get; set; }
        public bool CanCost { get; set; }
        public string GroupNos { get; set; }
        /// <summary>
        /// Numeric ids alongside the GroupNos text.
        /// </summary>
        public List<int> GroupIds { get; set; }
        public List<TrnReqLine> Lines { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them or loop over them at
        /// once.
        /// </summary>
        public TrnReq()
        {
            Lines = new List<TrnReqLine>();
            GroupIds = new List<int>();
            // A new request is dated today at midnight.
            ReqDate = DateTime.Today;
        }
    }

    /// <summary>
    /// One item quantity between a source and a target store.
    /// </summary>
    public class TrnReqUse
    {
        public int MID { get; set; }
        public double Qty { get; set; }
        public int WFrom { get; set; }
        public int WTo { get; set; }

        /// <summary>
        /// The parameterless constructor leaves every value at zero.
        /// </summary>
        public TrnReqUse() { }
        public TrnReqUse(int mid, double qty, int wFrom, int wTo)
        {
            MID = mid;
            Qty = qty;
            WFrom = wFrom;
            WTo = wTo;
        }
    }

    /// <summary>
    /// One summary row per source and target store pair, with request counts by status and transfer
    /// counts.
    /// </summary>
    public class TrnReqRouteRow
    {
        public int WIDFrom { get; set; }
        public string WFromName { get; set; }
        public int WIDTo { get; set; }
        public string WToName { get; set; }
        public int Requests { get; set; }
        public int Pending { get; set; }
        public int Approved { get; set; }
        public int Executed { get; set; }
        public int Rejected { get; set; }
        public int Cancelled { get; set; }
        public int Transfers { get; set; }
        public int FromReq { get; set; }
        public int WithoutReq { get; set; }
        public double Cost { get; set; }
        /// <summary>
        /// Lets a total row share the type of the detail rows.
        /// </summary>
        public bool IsTotal { get; set; }
    }

    /// <summary>
    /// Request counts by status for one reason code.
    /// </summary>
    public class TrnReqReasonRow
    {
        public int Reason { get; set; }
        public string ReasonName { get; set; }
        public int Requests { get; set; }
        public int Pending { get; set; }
        public int Approved { get; set; }
        public int Executed { get; set; }
        public int Rejected { get; set; }
        public int Cancelled { get; set; }
        public bool IsTotal { get; set; }
    }

    /// <summary>
    /// Both summary lists start empty, so a report with no data still gives empty lists.
    /// </summary>
    public class TrnReqReport
    {
        public List<TrnReqRouteRow> Routes { get; set; }
        public List<TrnReqReasonRow> Reasons { get; set; }

        public TrnReqReport()
        {
            Routes = new List<TrnReqRouteRow>();
            Reasons = new List<TrnReqReasonRow>();
        }
    }

    /// <summary>
    /// Links a branch to one approving user by id and name.
    /// </summary>
    public class TrnReqApprRow
    {
        public int BranchID { get; set; }
        public string BranchName { get; set; }
        public int ApprUid { get; set; }
        public string ApprName { get; set; }
    }

    /// <summary>
    /// A selectable item with id, name, code, unit and branch.
    /// </summary>
    public class TrnReqPick
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string Unit { get; set; }
        public int BranchID { get; set; }

        public override string ToString()
        {
            // Never returns null, even when Name is unset.
            return Name ?? "";
        }
    }

    /// <summary>
    /// The current user's id, name, branch and admin flag.
    /// </summary>
    public class TrnReqViewer
    {
        public int Uid { get; set; }
        public string Name { get; set; }
        public int BranchID { get; set; }
        public bool IsAdmin { get; set; }
    }
}
