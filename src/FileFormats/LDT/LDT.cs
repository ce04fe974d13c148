/*
 * Reads an LDT file into records of fields and keeps the format version so that dates can be
 * parsed. In each line the identifier sits at characters 3 to 6 and the value starts at character
 * 7; the first three characters are skipped. Field 8000 opens a new record. An 8410 test field
 * takes in the listed test fields that follow it until any other field appears. GetValueAsDateTime
 * relies on the version found during Load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace FENVOLOR.FileFormats.LDT
{
    /// <summary>
    /// Eine LDT-Datei (Labordatenträger, ISO-8859-1): jede Zeile besteht aus Länge (3 Stellen), Feldkennung (4 Stellen) und Inhalt.
    /// </summary>
    public class LDT
    {
        //Felder, die nach einem Test-Ident (8410) zu diesem Test gehören
        private static readonly HashSet<int> methodFields = new HashSet<int> { 8411, 8418, 8420, 8421, 8422, 8428, 8429, 8430, 8431, 8432, 8433, 8460, 8461, 8462, 8470, 8480, 5001 };
        //Versionen der Satzbeschreibung, die Datumsangaben als TTMMJJJJ schreiben (alle anderen: JJJJMMTT)
        private static readonly HashSet<string> versionsWithDayFirst = new HashSet<string> { "LDT1001.01", "LDT1001.02" };

        /// <summary>
        /// Set from the last 9212 or 0001 field. It stays null when there is none, and dates are
        /// then read as yyyyMMdd.
        /// </summary>
        private string version;

        public List<AbstractRecord> Records { get; } = new List<AbstractRecord>();

        public static LDT Load(string path)
        {
            LDT ldt = new LDT();
            AbstractRecord record = null;
            FieldMethod method = null;
            // Latin1 decoding keeps umlauts such as in Hämoglobin intact.
            string[] lines = File.ReadAllLines(path, Encoding.Latin1);
            for (int i = 0; i < lines.Length; i++)
            {
                int identifier;
                // NumberStyles.None rejects signs and spaces, so an identifier such as '80A0'
                // throws, and the message gives the line number counted from 1.
                if (lines[i].Length < 7 || !int.TryParse(lines[i].Substring(3, 4), NumberStyles.None, CultureInfo.InvariantCulture, out identifier))
                {
                    throw new FormatException(string.Format("Fehler in Zeile {0}: keine gültige LDT-Zeile ('{1}')", i + 1, lines[i]));
                }
                AbstractField field = identifier == 8410 ? new FieldMethod() : new Field();
                field.Identifier = identifier;
                field.Value = lines[i].Substring(7);
                field.LineNumber = i + 1;
                if (identifier == 9212 || identifier == 1) //Version der Satzbeschreibung (LDT 2.x bzw. LDT 3)
                {
                    ldt.version = field.Value;
                }
                // The continue leaves method set, so several test fields in a row all nest. In the
                // sequence 8410, 8411, 8420, 8490, the 8411 and 8420 nest, while 8490 goes to the
                // record and clears method.
                if (method != null && methodFields.Contains(identifier))
                {
                    method.Fields.Add(field);
                    continue;
                }
                // A file that does not begin with 8000 still gets a first record.
                if (record == null || identifier == 8000)
                {
                    record = new Record();
                    ldt.Records.Add(record);
                }
                record.Fields.Add(field);
                method = field as FieldMethod;
            }
            return ldt;
        }

        public DateTime GetValueAsDateTime(AbstractField field)
        {
            // Under LDT1001.02, '08122026' is 8 December 2026; other versions expect '20261208'.
            // ParseExact throws FormatException on any other layout.
            string format = versionsWithDayFirst.Contains(version) ? "ddMMyyyy" : "yyyyMMdd";
            return DateTime.ParseExact(field.Value, format, CultureInfo.InvariantCulture);
        }
    }
}
