/*
 * Builds a two-line return with ZatcaData.Ubl and checks its XML: VAT grouped by rate, a return
 * reason only for that document type, the canonical bytes, and a hash that stays the same after
 * clearance additions.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using BelroMex.Data;
using Visual.Analytics.VatAudit;
using Xunit;

public class ZatcaUblTests
{
    /// <summary>
    /// Lookups must use these exact namespace URIs; with any other, Element returns null and the
    /// chained calls below throw.
    /// </summary>
    static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    static readonly XNamespace Ext = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";

    [Fact]
    public void UblBreaksDownTheVatGivesAReturnItsReasonAndHashesItsCanonicalBytes()
    {
        // A return of two lines at 15% and 0%, its prices without VAT.
        var raw = new PreRaw { Iid = 7, Tp = 23, Num = "R-7", Date = new DateTime(2026, 3, 1), Time = "10:15", HeaderTax = 15, Orig = new PreOrig { Num = "S-3" } };
        raw.Lines.Add(new PreLine { Name = "A", Price = 100, Quant = 1, Rate = 15 });
        raw.Lines.Add(new PreLine { Name = "B", Price = 40, Quant = 2, Rate = 0 });
        var p = new PreInvoice { Form = 1, UploadNet = 180, UploadTax = 15 };
        var doc = ZatcaData.Ubl(raw, p, new PreSeller { Name = "Co", Trn = "300000000000003", Street = null }, Guid.NewGuid(), 5, "pih", " ");

        // Category ID and Percent are joined with no separator, so category S at 15 reads "S15".
        var subs = doc.Root.Element(Cac + "TaxTotal").Elements(Cac + "TaxSubtotal").Select(x => (string)x.Element(Cbc + "TaxableAmount") + "/" + (string)x.Element(Cbc + "TaxAmount")
            + "/" + (string)x.Element(Cac + "TaxCategory").Element(Cbc + "ID") + (string)x.Element(Cac + "TaxCategory").Element(Cbc + "Percent"));
        // Line A gives 100 × 1 = 100.00 taxed at 15.00; line B gives 40 × 2 = 80.00 at zero rate,
        // under category Z.
        Assert.Equal(new[] { "100.00/15.00/S15", "80.00/0.00/Z0" }, subs);
        Assert.Equal("Return of goods", (string)doc.Root.Element(Cac + "PaymentMeans").Element(Cbc + "InstructionNote"));
        raw.Tp = 22;
        // With Tp changed to 22, the whole PaymentMeans element is left out, not just its note.
        Assert.Null(ZatcaData.Ubl(raw, p, new PreSeller(), Guid.NewGuid(), 5, "pih", "").Root.Element(Cac + "PaymentMeans"));

        string xml = doc.ToString(SaveOptions.DisableFormatting);
        byte[] sent = ZatcaData.Canonical(xml);
        string text = Encoding.UTF8.GetString(sent);
        Assert.StartsWith("<Invoice xmlns=", text);
        // A null street still yields the element, and canonical form writes an empty element as a
        // start and end tag pair.
        Assert.Contains("<cbc:StreetName></cbc:StreetName>", text);
        // The cleared copy, with the authority's stamp, signature and QR, hashes as the invoice sent.
        var cleared = XDocument.Parse(xml);
        cleared.Root.AddFirst(new XElement(Ext + "UBLExtensions", new XAttribute(XNamespace.Xmlns + "ext", Ext), new XElement(Ext + "UBLExtension", "stamp")));
        cleared.Root.Element(Cac + "AccountingSupplierParty").AddBeforeSelf(
            new XElement(Cac + "AdditionalDocumentReference", new XElement(Cbc + "ID", "QR"), new XElement(Cac + "Attachment", new XElement(Cbc + "EmbeddedDocumentBinaryObject", "AQID"))),
            new XElement(Cac + "Signature", new XElement(Cbc + "ID", "sig")));
        // This holds only if the stamp extension, QR reference and signature are dropped before
        // hashing, so they cannot change the hash of what was sent.
        Assert.Equal(ZatcaData.Hash(sent), ZatcaData.Hash(ZatcaData.Canonical(cleared.ToString(SaveOptions.DisableFormatting))));
    }
}
