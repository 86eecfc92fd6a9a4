using System;

namespace BelroMex.Models
{ // Models
    #region Document types

    /// <summary>Per-document descriptor matching the old project's DocType entity. Only the fields the
    /// report engine and the library controller actually read are surfaced.</summary>
    public class DocTypeInfo
    {

        /// <summary>The print/report HideBit value that selects this document's transaction tables.</summary>
        public int HideBit { get; set; }

        /// <summary>Map a route slug back to the document descriptor (used by the reports router).
        /// Null for an unknown slug so callers can treat the URL as unsupported.</summary>
        public static DocTypeInfo FromSlug(string slug)
        {
            // Only "invoice", in any letter case, is known. Every other slug, null included,
            // yields null.
            if (string.Equals(slug, "invoice", StringComparison.OrdinalIgnoreCase))
            {
                return new DocTypeInfo { HideBit = 6 };
            }
            return null;
        }
    }

    #endregion

    #region Dropdown items (mirrors VISUAL.Models.ComboItem)

    [Serializable]
    public class ComboItem
    {
        public string Value { get; set; }
        public string Text { get; set; }
        public string Tag { get; set; }
    }

    #endregion
}
