/*
 * Groups two string constants, each in its own static class.
 */
namespace BelroMex.Data
{
    public static class EInvoiceProviders
    {
        public const string KeyZatca = "zatca";
    }

    public static class LicRenewStore
    {
        public const string Db = "MelveRio_Data";
    }
}
