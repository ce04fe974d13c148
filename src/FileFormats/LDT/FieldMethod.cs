using System.Collections.Generic;

namespace FENVOLOR.FileFormats.LDT
{
    /// <summary>
    /// Ein Test-Ident (8410) mit den Feldern, die zu diesem Test gehören.
    /// </summary>
    public class FieldMethod : AbstractField
    {
        /// <summary>
        /// Only the methodFields identifiers that directly follow the 8410 are collected;
        /// duplicates are kept.
        /// </summary>
        public List<AbstractField> Fields { get; } = new List<AbstractField>();
    }
}
