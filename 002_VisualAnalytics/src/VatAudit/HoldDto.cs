/*
 * Data shapes for VAT invoice holds and buyer-party edits. HoldView bundles the hold settings, the
 * list of holds (each paired with its invoice's current VAT state in Now), and the counts a
 * reconciliation produced. BuyerData stores ten party fields whose position must match the Keys
 * array: Values returns them in that same order, and Text pairs key i with value i. Trimmed builds
 * a normalized copy. BuyerForm places an invoice's buyer data beside a card's copy, and HoldCheck
 * reports one invoice's hold outcome.
 */
using System;
using System.Collections.Generic;

namespace Visual.Analytics.VatAudit
{
    public sealed class HoldCfg
    {
        public bool Enabled { get; set; }
        public decimal Tol { get; set; }
        public string ChangedBy { get; set; }
        public string ChangedAt { get; set; }
    }

    /// <summary>One hold with the CURRENT VAT of that invoice.</summary>
    public sealed class HoldRow
    {
        public int Id { get; set; }
        public int Iid { get; set; }
        public int Tp { get; set; }
        public string Num { get; set; }
        public string Date { get; set; }
        public string Codes { get; set; }
        public string Reason { get; set; }
        public string HeldAt { get; set; }
        public string HeldBy { get; set; }
        public string Via { get; set; }
        public PreInvoice Now { get; set; }
    }

    /// <summary>What a reconciliation number actually DID to the holds.</summary>
    public sealed class HoldApplied
    {
        public int Held { get; set; }
        public int Released { get; set; }
        public int Closed { get; set; }
        public bool SkippedNoUploads { get; set; }
    }

    public sealed class HoldView
    {
        public HoldCfg Cfg { get; set; }
        public List<HoldRow> Holds { get; set; }
        public HoldApplied Applied { get; set; }
    }

    /// <summary>The 10 party fields, in that ORDER. Camel-case keys.</summary>
    public sealed class BuyerData
    {
        // Declaration order = the key order.
        internal static readonly string[] Keys = {
            "name", "vat", "idNo", "idType", "street", "building",
            "addNo", "postal", "city", "district"
        };

        public string Name { get; set; }
        public string Vat { get; set; }
        public string IdNo { get; set; }
        public string IdType { get; set; }    // Uppercase(Trim(.)) in Trimmed()
        public string Street { get; set; }
        public string Building { get; set; }
        public string AddNo { get; set; }
        public string Postal { get; set; }
        public string City { get; set; }
        public string District { get; set; }

        /// <summary>
        /// The array order must match Keys exactly. A field added to one but not the other makes
        /// Text mislabel values, or throw IndexOutOfRangeException if Keys becomes longer than this
        /// array.
        /// </summary>
        internal string[] Values()
        {
            return new[] {
                Name, Vat, IdNo, IdType, Street, Building, AddNo, Postal, City, District
            };
        }

        /// <summary>
        /// Returns a new instance and leaves this one unchanged. Each null becomes "", so the copy
        /// holds no nulls. For example, IdType " nat " becomes "NAT".
        /// </summary>
        public BuyerData Trimmed()
        {
            Func<string, string> t = s => (s ?? "").Trim();
            return new BuyerData
            {
                Name = t(Name), Vat = t(Vat), IdNo = t(IdNo), IdType = t(IdType).ToUpperInvariant(),
                Street = t(Street), Building = t(Building), AddNo = t(AddNo), Postal = t(Postal),
                City = t(City), District = t(District)
            };
        }

        /// <summary>
        /// Produces ten "key=value" pairs joined by "; ", for example "name=A; vat=; idNo=7; …". A
        /// null value prints as nothing after "=" because string concatenation treats null as
        /// empty.
        /// </summary>
        internal string Text()
        {
            var v = Values();
            // The indexed Select overload supplies i, which picks the value at the same position
            // as key k.
            return string.Join("; ", System.Linq.Enumerable.Select(Keys, (k, i) => k + "=" + v[i]));
        }
    }

    public sealed class BuyerForm
    {
        public int Iid { get; set; }
        public int Tp { get; set; }
        public string Num { get; set; }
        public string Date { get; set; }
        public bool Editable { get; set; }
        /// <summary>When not editable, WHY.</summary>
        public string Why { get; set; }
        public BuyerData Invoice { get; set; }
        public BuyerData Card { get; set; }
        public int CardAid { get; set; }
        public string CardName { get; set; }
        public int HoldId { get; set; }
    }

    public sealed class HoldCheck
    {
        public PreInvoice Invoice { get; set; }
        public bool Held { get; set; }
        public bool Released { get; set; }
        public bool NewlyHeld { get; set; }
        public int Why { get; set; }
    }
}
