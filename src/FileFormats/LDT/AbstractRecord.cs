using System.Collections.Generic;

namespace FENVOLOR.FileFormats.LDT
{
    /// <summary>
    /// Ein Satz einer LDT-Datei: beginnt mit dem Feld 8000 (Satzart).
    /// </summary>
    public abstract class AbstractRecord
    {
        /// <summary>
        /// Fields in file order; the fields of a test stay nested in its FieldMethod.
        /// </summary>
        public List<AbstractField> Fields { get; } = new List<AbstractField>();
    }
}
