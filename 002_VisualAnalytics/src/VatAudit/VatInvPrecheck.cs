using System;
using System.Collections.Generic;

namespace Visual.Analytics.VatAudit {

    /// <summary>One difference found against a ZATCA XSD rule.</summary>
    public sealed class PreIssue
    {
        public string Code { get; set; }
        /// <summary>2 = block, 1 = warn.</summary>
        public int Sev { get; set; }
        public string Text { get; set; }
        public string Field { get; set; }
        public string Have { get; set; }
        public int Line { get; set; }
    }

    public sealed class PreInvoice
    {
        public int Iid { get; set; }
        /// <summary>1=sale 2=return 3=purchase 4=purchase-return</summary>
        public int Tp { get; set; }
        public string Num { get; set; }
        public string Date { get; set; }
        public string Time { get; set; }
        public int Branch { get; set; }
        public string Buyer { get; set; }
        public string BuyerVat { get; set; }
        public int Form { get; set; }
        public int Status { get; set; }
        public string ApiCode { get; set; }
        public string BuyerFrom { get; set; }

        public decimal BookTax { get; set; }
        public decimal UploadTax { get; set; }
        /// <summary>Net of the invoice.</summary>
        public decimal UploadNet { get; set; }
        public double AgeHours { get; set; }
        public bool Late { get; set; }

        public int Errors { get; set; }
        public int Warnings { get; set; }
        public List<PreIssue> Issues { get; set; }

        /// <summary>Held-back invoice: the id of its hold record and when it was held,
        /// "" if it was never put on hold.</summary>
        public int HoldId { get; set; }
        public string HeldAt { get; set; }
    }

    public sealed class PreCounts
    {
        public int Total { get; set; }
        public int Uploaded { get; set; }
        /// <summary>Held back and then released again, but still unsubmitted after release.</summary>
        public int Waiting { get; set; }
        /// <summary>Items blocked before submission: the queue is full, or the item was refused
        /// up to the threshold, and neither is being retried.</summary>
        public int BlockedBefore { get; set; }
        public int Failed { get; set; }
        public int Pending { get; set; }
        public int UploadedWithErrors { get; set; }
        public int WithWarnings { get; set; }
        public int Late { get; set; }
        public decimal BookTax { get; set; }
        public decimal UploadTax { get; set; }
    }

    public sealed class PreResult
    {
        public string From { get; set; }
        public string To { get; set; }
        public decimal Tolerance { get; set; }
        public PreCounts Standard { get; set; }
        public PreCounts Simplified { get; set; }
        public List<PreIssue> Seller { get; set; }
        public List<PreInvoice> Items { get; set; }
        public Dictionary<string, int> ByCode { get; set; }
        /// <summary>True when the database has no upload state at all — the screen must say so
        /// rather than report 0 uploaded, which would read as "everything is fine".</summary>
        public bool NoUploads { get; set; }
        public List<PreOdd> Odd { get; set; }
        public int OddItems { get; set; }
        /// <summary>The database's own normal tax rate. Empty when the database has none recorded.</summary>
        public string OddUsual { get; set; }
        public long Ms { get; set; }
    }

    public sealed class PreLine
    {
        public int ClassId;
        public int CardClassId;
        public string ClaNum = "";
        public string Name = "";
        public string MNo = "";
        public string NameEn = "";
        public double Price;
        public double Quant;
        public double Dis;
        public double Dis2;
        public double Rate;
        public int Mid;
    }

    public sealed class PreCard
    {
        public int Aid;
        public string ANa = "", ENa = "", TaxNum = "", IdentityNumber = "", IdentityType = "";
        public string StreetName = "", BuildingNumber = "", PostalCode = "";
        public string CityName = "", DistrictName = "", RegionName = "", AddStreetNumber = "";
    }

    public sealed class PreOrig
    {
        public int Iid;
        public double Tax;
        public double ReturnsTax;
        public string Num = "";
        public System.Collections.Generic.HashSet<double> Rates = new System.Collections.Generic.HashSet<double>();
    }

    public sealed class PreRaw
    {
        public int Iid, Tp, Branch, Aid, RetInvId, IsPending;
        public DateTime Date;
        public double HeaderTax;
        public bool Accepted;
        public PreCard Card;
        public PreOrig Orig;
        public string Num = "", Time = "", ApiNumber = "", ApiCode = "", VStreet = "", VBuildNo = "", VBuildAddNo = "";
        public string VDistrict = "", VCity = "", VCrn = "", VPoBox = "", VIdNo = "", CsName = "", CsTaxNum = "";
        public string RetGuid = "", RetSourceGuid = "";
        public List<PreLine> Lines = new List<PreLine>();
    }
}
