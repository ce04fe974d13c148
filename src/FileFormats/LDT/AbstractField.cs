namespace FENVOLOR.FileFormats.LDT
{
    /// <summary>
    /// Ein Feld (eine Zeile) einer LDT-Datei: Feldkennung, Inhalt und Zeilennummer (ab 1).
    /// </summary>
    public abstract class AbstractField
    {
        public int Identifier { get; set; }
        /// <summary>
        /// Everything after the seventh character, without the line end; may be empty.
        /// </summary>
        public string Value { get; set; }
        public int LineNumber { get; set; }
    }
}
