namespace Visual.Analytics.VatAudit {
    public sealed class PreSeller
    {
        public string Name = "", NameEn = "", Trn = "", IdentityNumber = "", IdentityType = "";
        public string Street = "", AddNo = "", Building = "", City = "", District = "", Postal = "", Country = "";
    }
}
