/*
 * Turns a parsed LDT document into an Order with its location, customer, patient, analytes and
 * materials. Convert first checks that exactly one record is an order record, then fills each part
 * in a separate pass over every field of every record. GetOrder must run before GetPatient,
 * because the patient pass needs the order's receipt date to work out the cycle day. Problems the
 * code can recover from raise the WarningOccurred event. Values that cannot be parsed in required
 * places stop the whole conversion through throwException, as an ArgumentException that names the
 * line, the field and the value.
 */
using FENVOLOR.BusinessObjects;
using FENVOLOR.BusinessObjects.Enums;
using FENVOLOR.BusinessObjects.Laboratory;
using FENVOLOR.FileFormats.LDT;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FENVOLOR.Converters
{
    /// <summary>
    /// The public Get methods read only the LDT passed in and the event subscribers, so each can
    /// also be called on its own; only Convert sets currentOrder.
    /// </summary>
    public class LDT2LaboratoryOrder
    {
        /// <summary>
        /// Values of field 8000 that mark a record as the order record; Convert accepts the input
        /// only if exactly one record carries one of them.
        /// </summary>
        private List<string> validRecords = new List<string> { "8201", "8202", "8203", "8204", "8218", "8219" };
        /// <summary>
        /// Order built by the latest Convert call; GetOrder creates it, the other passes add to it,
        /// and Convert returns it.
        /// </summary>
        private Order currentOrder;

        /// <summary>
        /// Raised for input problems that can be recovered from, and also right before several
        /// exceptions, so a listener sees the raw value even when the conversion stops.
        /// </summary>
        public event EventHandler<WarningOccurredEventArgs> WarningOccurred;

        /// <summary>
        /// Matches a comma only when a digit stands on both sides, so replacing it with "." turns
        /// "12,5" into "12.5" for en-US parsing and leaves other commas alone.
        /// </summary>
        private Regex regexDecimalSeperator = new Regex("(?<=\\d),(?=\\d)");
        /// <summary>
        /// Unit text that GetAnalytesAndMaterials does not copy into Analyte.Unit, so an analyte
        /// with this unit keeps Unit unset.
        /// </summary>
        public const string unitReplacementValue = "kA";

        /// <summary>
        /// The checks run in a fixed order: null input throws ArgumentNullException, an empty
        /// record list throws ArgumentException, and so does any count of order records other than
        /// one. Each of these happens before any field is read.
        /// </summary>
        public virtual Order Convert(LDT ldt)
        {
            if (ldt == null)
            {
                throw new ArgumentNullException("Der ldt-Parameter ist null.");
            }
            if (ldt.Records.Count <= 0)
            {
                throw new ArgumentException("Im ldt-Parameter sind keine records enthalten.");
            }
            // Counts the records that have at least one field 8000 with a value from validRecords.
            // A record with two such fields counts once, but two records with one each make the
            // count 2 and fail.
            if (ldt.Records.Count(r => r.Fields.Any(f => f.Identifier == 8000 && validRecords.Contains(f.Value))) != 1)
            {
                throw new ArgumentException("ldt besitzt keinen oder mehr als einen Auftragsdatensatz.");
            }

            // GetOrder runs first because GetPatient reads currentOrder.DateOfReceipt. Location,
            // Customer and Patient may come back null when the LDT has none of their fields.
            currentOrder = GetOrder(ldt);
            currentOrder.Location = GetLocation(ldt);
            currentOrder.Customer = GetCustomer(ldt);
            currentOrder.Patient = GetPatient(ldt, currentOrder.DateOfReceipt);


            // Analytes and materials come from one pass, because each analyte points at a Material
            // object that is shared through the materials list.
            Tuple<List<Analyte>, List<Material>> analytesAndMaterials = GetAnalytesAndMaterials(ldt);
            currentOrder.Analytes = analytesAndMaterials.Item1;
            currentOrder.Materials = analytesAndMaterials.Item2;

            return currentOrder;
        }

        /// <summary>
        /// Always returns an Order, even when no field matches, with Diagnostics as the type unless
        /// field 8401 says otherwise. A date that cannot be parsed stops the conversion through
        /// throwException.
        /// </summary>
        public Order GetOrder(LDT ldt)
        {
            Order order = new Order();
            order.Type = OrderType.Diagnostics;
            // Reads fields from every record, not only the order record, so a later record can
            // override a value set by an earlier one.
            foreach (AbstractRecord record in ldt.Records)
            {
                foreach (AbstractField field in record.Fields)
                {
                    // Blank values are skipped in this pass, so an empty field never clears or
                    // joins a value that was set before.
                    if (!string.IsNullOrWhiteSpace(field.Value))
                    {
                        switch (field.Identifier)
                        {
                            case 8310:
                                order.ExternalCode = field.Value;
                                break;
                            case 8311:
                                order.OrderNo = field.Value;
                                break;
                            case 8301:
                                // GetValueAsDateTime failures are rethrown with the field's line
                                // and identifier, which ends the whole Convert call.
                                try
                                {
                                    order.DateOfReceipt = ldt.GetValueAsDateTime(field);
                                }
                                catch (Exception ex)
                                {
                                    throwException(field, ex);
                                }
                                break;
                            case 8302:
                                try
                                {
                                    order.DateOfReport = ldt.GetValueAsDateTime(field);
                                }
                                catch (Exception ex)
                                {
                                    throwException(field, ex);
                                }
                                break;
                            // Repeated 8490 fields are joined line by line: the values "a" and "b"
                            // give "a\r\nb".
                            case 8490:
                                if (!string.IsNullOrWhiteSpace(order.Comment))
                                {
                                    order.Comment += "\r\n";
                                }
                                order.Comment += field.Value;
                                break;
                            // 4207 and 4209 both feed Diagnosis in field order, joined by CRLF in
                            // the same way as the comment text.
                            case 4207:
                            case 4209:
                                if (!string.IsNullOrWhiteSpace(order.Diagnosis))
                                {
                                    order.Diagnosis += "\r\n";
                                }
                                order.Diagnosis += field.Value;
                                break;
                            case 4208:
                                if (!string.IsNullOrWhiteSpace(order.Medication))
                                {
                                    order.Medication += "\r\n";
                                }
                                order.Medication += field.Value;
                                break;
                            // The value is compared without regard to case. Any value other than
                            // t, v, a or n falls back to Diagnostics, and a later 8401 overrides
                            // an earlier one.
                            case 8401:
                                switch (field.Value.ToLowerInvariant())
                                {
                                    case "t":
                                        order.Type = OrderType.Veteriniary;
                                        break;
                                    case "v":
                                        order.Type = OrderType.Pharmacological;
                                        break;
                                    case "a":
                                        order.Type = OrderType.AnimalTest;
                                        break;
                                    case "n":
                                        order.Type = OrderType.OrderNo;
                                        break;
                                    default: //e (besonders eilig) 
                                        order.Type = OrderType.Diagnostics;
                                        break;
                                }
                                break;
                            // Stored as raw text with no check against a list of values.
                            case 8609:
                                order.BillingType = field.Value;
                                break;
                        }
                    }
                }
            }
            return order;
        }

        /// <summary>
        /// Returns null instead of an empty Location when none of 8300 or 8320 to 8323 has a value.
        /// Both 8300 and 8320 write Name, so the last one in field order wins.
        /// </summary>
        public Location GetLocation(LDT ldt)
        {
            Location location = new Location();
            bool found = false;
            foreach (AbstractRecord record in ldt.Records)
            {
                foreach (AbstractField field in record.Fields)
                {
                    if (!string.IsNullOrWhiteSpace(field.Value))
                    {
                        switch (field.Identifier)
                        {
                            case 8300:
                            case 8320:
                                location.Name = field.Value;
                                found = true;
                                break;
                            case 8321:
                                location.Address = field.Value;
                                found = true;
                                break;
                            case 8322:
                                location.ZipCode = field.Value;
                                found = true;
                                break;
                            case 8323:
                                location.City = field.Value;
                                found = true;
                                break;
                        }
                    }
                }
            }
            return found ? location : null;
        }

        /// <summary>
        /// Returns null when none of the stored fields has a value. Fields 202, 204, 213 and 214
        /// are recognised but are neither stored nor counted, so an LDT that has only those yields
        /// null.
        /// </summary>
        public Customer GetCustomer(LDT ldt)
        {
            Customer customer = new Customer();
            bool found = false;
            foreach (AbstractRecord record in ldt.Records)
            {
                foreach (AbstractField field in record.Fields)
                {
                    if (!string.IsNullOrWhiteSpace(field.Value))
                    {
                        switch (field.Identifier)
                        {
                            // Practice and doctor numbers are copied as raw strings with no format
                            // check.
                            case 201:
                                customer.BSNR = field.Value;
                                found = true;
                                break;
                            case 212:
                                customer.LANR = field.Value;
                                found = true;
                                break;
                            case 211:
                                customer.Name = field.Value;
                                found = true;
                                break;
                            case 202:
                            case 204:
                            case 213:
                            case 214:
                                //Abteilung, Vorname, Titel und Strasse-/Anschrift-2 wird nicht berücksichtigt
                                break;
                            case 203:
                                customer.PracticeName = field.Value;
                                found = true;
                                break;
                            case 205:
                                customer.Address = field.Value;
                                found = true;
                                break;
                            case 215:
                                customer.ZipCode = field.Value;
                                found = true;
                                break;
                            case 216:
                                customer.City = field.Value;
                                found = true;
                                break;
                            case 8312:
                                customer.CustomerNo = field.Value;
                                found = true;
                                break;
                        }
                    }
                }
            }
            return found ? customer : null;
        }

        /// <summary>
        /// DateOfReceipt is only used when field 8512 holds an eight-character date, so it may be
        /// null otherwise. Any field that sets found makes the method return a Patient, which may
        /// have only that one property filled.
        /// </summary>
        public Patient GetPatient(LDT ldt, DateTime? DateOfReceipt)
        {
            Patient patient = new Patient();
            bool found = false;
            foreach (AbstractRecord record in ldt.Records)
            {
                foreach (AbstractField field in record.Fields)
                {
                    if (!string.IsNullOrWhiteSpace(field.Value))
                    {
                        switch (field.Identifier)
                        {
                            // Every case below sets found, except 8510 and 8511 when their value
                            // is rejected, and 3622 and 3623, which never set it.
                            case 8405:
                                patient.ExternalCode = field.Value;
                                found = true;
                                break;
                            case 3101:
                                patient.NameLast = field.Value;
                                found = true;
                                break;
                            case 3102:
                                patient.NameFirst = field.Value;
                                found = true;
                                break;
                            case 3104:
                                patient.Title = field.Value;
                                found = true;
                                break;
                            case 3103:
                                /* 2. Patientengeburtsdatum
                                 * JJJJMMTT: Ziffernfolge. Die Ausfüllung mit führenden Nullen ist zwingend.
                                 */
                                try
                                {
                                    // A birth date that cannot be parsed ends the conversion, and
                                    // because the exception escapes first, found is not set.
                                    patient.DateOfBirth = ldt.GetValueAsDateTime(field);
                                }
                                catch (Exception ex)
                                {
                                    throwException(field, ex);
                                }
                                found = true;
                                break;
                            // The values 4 and 5 are mapped the same as 1 and 2. Any other value
                            // leaves Sex unchanged but still marks the patient as found.
                            case 8407: //Geschlecht (Vers 2.0)
                                /* 347 Geschlecht des Patienten
                                 * 0 unbestimmt
                                 * 1 männlich
                                 * 2 weiblich
                                 */
                                switch (field.Value)
                                {
                                    case "0":
                                        patient.Sex = Sex.Unspecified;
                                        break;
                                    case "1":
                                    case "4":
                                        patient.Sex = Sex.Male;
                                        break;
                                    case "2":
                                    case "5":
                                        patient.Sex = Sex.Female;
                                        break;
                                }
                                found = true;
                                break;
                            // Compared without regard to case. An unlisted letter leaves Sex
                            // unchanged but still marks found. Because both 8407 and 3110 write
                            // Sex, whichever comes later in the file wins.
                            case 3110: //Geschlecht (Vers 3.0)
                                /* 343 Geschlecht des Patienten
                                 * m	männlich
                                 * w	weiblich
                                 * x	mehrere
                                 * u	unbestimmt
                                 * d	divers */
                                switch (field.Value.ToLowerInvariant())
                                {
                                    case "m":
                                        patient.Sex = Sex.Male;
                                        break;
                                    case "w":
                                        patient.Sex = Sex.Female;
                                        break;
                                    case "x":
                                        patient.Sex = Sex.MoreThanOne;
                                        break;
                                    case "u":
                                        patient.Sex = Sex.Unspecified;
                                        break;
                                    case "d":
                                        patient.Sex = Sex.Diverse;
                                        break;
                                }
                                found = true;
                                break;
                            // Only 0 and 1 are recognised. Any other value is silently ignored and
                            // does not mark the patient as found.
                            case 8510: //Schwangerschaft; 335 Schwangerschaft;0 nein; 1 ja
                                switch (field.Value)
                                {
                                    case "1":
                                        patient.IsPregnant = true;
                                        found = true;
                                        break;
                                    case "0":
                                        patient.IsPregnant = false;
                                        found = true;
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            // The first two digits count weeks and the third counts days of the
                            // started week, so "104" gives 10 * 7 + 4 = 74 days. A length other
                            // than three, a non-digit, or a third digit above 6 ends in the catch,
                            // which warns and rethrows with the field's position.
                            case 8511: //Schwangerschaftswoche/-tag
                                string message = "Der Inhalt muss eine dreistellige Zahl sein, dessen ersten beiden Stellen die Woche, und dessen dritte Stelle den Tag der angebrochenen Woche repräsentieren.";
                                try //bspw: 009 (=> 9.Tag der 1. Woche), 104 (5.Tag der angebrochenen 11.Woche)
                                {
                                    if (field.Value.Length != 3)
                                    {
                                        warningOccurred("LDT-Feld 8511 enthält ungültigen Inhalt: '" + field.Value + "'. " + message);
                                        throw new FormatException(message);
                                    }
                                    int result = int.Parse(field.Value.Substring(0, 2)) * 7;
                                    int day = int.Parse(field.Value.Substring(2, 1));
                                    // The third digit must be 0 to 6 because it counts days inside
                                    // a started week; "037" fails here.
                                    if (day < 0 || day > 6)
                                        throw new FormatException(message);
                                    result += day;
                                    patient.DaysOfPregnancy = result;
                                    found = true;
                                }
                                catch (Exception ex)
                                {
                                    warningOccurred("LDT-Feld 8511 enthält ungültigen Inhalt: '" + field.Value + "'. " + message);
                                    throwException(field, ex);
                                }
                                break;
                            // Accepts either an eight-character date for the first day of the last
                            // period, or a number of up to three characters. Any other length is
                            // rejected. Each rejection raises a warning first, except a date that
                            // GetValueAsDateTime cannot read, and all of them end in
                            // throwException.
                            case 8512: //Tag im Periodenzyklus
                                try
                                {
                                    string messageIntRequirement = "Der Inhalt konnte weder als Datum (1. Tag der letzten Periode), noch als Zahl (Zyklustag, Tage seit dem 1. Tag der letzten Periode) interpretiert werden.";
                                    if (field.Value.Length == 8)
                                    {
                                        if (DateOfReceipt.HasValue)
                                        {
                                            // A date that cannot be parsed throws here and reaches
                                            // the outer catch without a warning.
                                            DateTime dateOfPeriod = ldt.GetValueAsDateTime(field);
                                            DateTime DateOfReceiptNotNull = DateOfReceipt.Value;
                                            // The period's first day counts as day 1: a period
                                            // that starts on the receipt day gives 1, and one that
                                            // starts three days earlier gives 4. TimeSpan.Days
                                            // drops any part of a day.
                                            if (dateOfPeriod <= DateOfReceiptNotNull)
                                            {
                                                var diff = DateOfReceiptNotNull.Subtract(dateOfPeriod);
                                                patient.DayOfPeriod = diff.Days + 1;
                                                found = true;
                                            }
                                            else
                                            {
                                                string msg = "Das Datum der letzten Periode liegt nach dem Datum des Auftrags.";
                                                warningOccurred("LDT-Feld 8512: " + msg);
                                                throw new ArgumentException(msg);
                                            }
                                        }
                                        else
                                        {
                                            string msg = "Der Zyklustag kann nicht berechnet werden, da zwar ein Datum der letzten Periode enthalten ist, aber der Auftrag kein Empfangsdatum besitzt.";
                                            warningOccurred("LDT-Feld 8512: " + msg);
                                            throw new ArgumentException(msg);
                                        }
                                    }
                                    else if (field.Value.Length <= 3)
                                    {
                                        //Tag im Periodenzyklus oder Tage seit dem 1. Tag der letzten Periode
                                        try
                                        {
                                            // Up to three characters are read directly as the
                                            // cycle day, so "14" gives 14. Text int.Parse rejects
                                            // goes to the warning below.
                                            patient.DayOfPeriod = int.Parse(field.Value);
                                            found = true;
                                        }
                                        catch //Int-Konvertierung fehlgeschlagen
                                        {
                                            warningOccurred("LDT-Feld 8512 enthält ungültigen Inhalt: '" + field.Value + "'. " + messageIntRequirement);
                                            throw new FormatException(messageIntRequirement);
                                        }
                                    }
                                    else
                                    {
                                        warningOccurred("LDT-Feld 8512 enthält ungültigen Inhalt: '" + field.Value + "'. " + messageIntRequirement);
                                        throw new FormatException(messageIntRequirement);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    throwException(field, ex);
                                }
                                break;
                            case 3622:
                                //Körpergröße
                                try
                                {
                                    // A comma between digits becomes a dot and the text is then
                                    // parsed with en-US and NumberStyles.Any, so "172,5" gives
                                    // 172.5. Text that cannot be parsed warns and ends the
                                    // conversion.
                                    patient.Height = double.Parse(regexDecimalSeperator.Replace(field.Value, "."), System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"));
                                }
                                catch (Exception ex)
                                {
                                    warningOccurred("LDT-Feld 3622 enthält ungültigen Inhalt: '" + field.Value + "'.");
                                    throwException(field, ex);
                                }
                                break;
                            case 3623:
                                //Körpergewicht
                                try
                                {
                                    // Parsed the same way as the height, so "72,4" gives 72.4. A
                                    // failure here also ends the conversion.
                                    patient.Weight = double.Parse(regexDecimalSeperator.Replace(field.Value, "."), System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"));
                                }
                                catch (Exception ex)
                                {
                                    warningOccurred("LDT-Feld 3623 enthält ungültigen Inhalt: '" + field.Value + "'.");
                                    throwException(field, ex);
                                }
                                break;
                        }
                    }
                }
            }
            return found ? patient : null;
        }

        /// <summary>
        /// Only 8410 fields that are FieldMethod instances start an analyte; their nested Fields
        /// fill that analyte and a new Material. Analytes come back in file order, and materials
        /// come back without duplicates. Range and index problems only warn, while a blank 8410, a
        /// result value that cannot be parsed or a sampling date that cannot be read stop the
        /// conversion.
        /// </summary>
        public Tuple<List<Analyte>, List<Material>> GetAnalytesAndMaterials(LDT ldt)
        {
            List<Analyte> analytes = new List<Analyte>();
            List<Material> materials = new List<Material>();

            // Both are replaced for each 8410 and are only used inside that field's nested loop.
            Analyte analyte = null;
            Material material = null;

            foreach (AbstractRecord record in ldt.Records)
            {
                foreach (AbstractField field in record.Fields)
                {
                    if (field.Identifier == 8410)
                    {
                        // Unlike in the other passes, a blank 8410 is not skipped: throwException
                        // always throws, so the conversion stops here.
                        if (string.IsNullOrWhiteSpace(field.Value))
                        {
                            throwException(field, new InvalidOperationException("Das Feld besitzt keinen Inhalt."));
                        }
                        // A non-blank 8410 that is not a FieldMethod is passed over without
                        // creating an analyte.
                        if (field is FieldMethod)
                        {
                            analyte = new Analyte();
                            analyte.Code = field.Value;
                            material = new Material();
                            foreach (AbstractField nestedField in (field as FieldMethod).Fields)
                            {
                                // Blank nested values are skipped, so they neither overwrite nor
                                // join text that is already set.
                                if (!string.IsNullOrWhiteSpace(nestedField.Value))
                                {
                                    switch (nestedField.Identifier)
                                    {
                                        case 8411:
                                            analyte.Name = nestedField.Value;
                                            break;
                                        case 8418:
                                            // Compared without regard to case; letters other than
                                            // b, k or f leave State unset.
                                            switch (nestedField.Value.ToLowerInvariant())
                                            {
                                                case "b":
                                                    analyte.State = AnalyteState.Blood;
                                                    break;
                                                case "k":
                                                    analyte.State = AnalyteState.Cell;
                                                    break;
                                                case "f":
                                                    analyte.State = AnalyteState.Plasma;
                                                    break;
                                            }
                                            break;
                                        case 8421:
                                            // The comparison is case-sensitive, so only the exact
                                            // unitReplacementValue string is dropped; a later 8421
                                            // still overwrites an earlier one.
                                            if (nestedField.Value != unitReplacementValue)
                                            {
                                                analyte.Unit = nestedField.Value;
                                            }
                                            break;
                                        case 8460:
                                            // Several 8460 fields are joined with CRLF into one
                                            // normal range text.
                                            if (!string.IsNullOrEmpty(analyte.NormalRangeText))
                                            {
                                                analyte.NormalRangeText += "\r\n";
                                            }
                                            analyte.NormalRangeText += nestedField.Value;
                                            break;
                                        case 8461:
                                            try
                                            {
                                                // A value that fails to parse only warns and leaves
                                                // NormalRangeFrom as it was. When it parses, its
                                                // digits after the separator can raise
                                                // DecimalPlacesQuantitativeResult.
                                                analyte.NormalRangeFrom = double.Parse(regexDecimalSeperator.Replace(nestedField.Value, "."), System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"));
                                                setDecimalPlacesQuantitativeResult(analyte, nestedField.Value);
                                            }
                                            catch (Exception)
                                            {
                                                warningOccurred("Der Wert '" + nestedField.Value + "' im Feld 'untere Normbereichsgrenze' (8461) konnte nicht in eine Dezimalzahl gewandelt werden.");
                                            }
                                            break;
                                        case 8462:
                                            try
                                            {
                                                // Handled like the lower limit: a failure warns and
                                                // the conversion continues.
                                                analyte.NormalRangeTo = double.Parse(regexDecimalSeperator.Replace(nestedField.Value, "."), System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"));
                                                setDecimalPlacesQuantitativeResult(analyte, nestedField.Value);
                                            }
                                            catch (Exception)
                                            {
                                                warningOccurred("Der Wert '" + nestedField.Value + "' im Feld 'obere Normbereichsgrenze' (8462) konnte nicht in eine Dezimalzahl gewandelt werden.");
                                            }
                                            break;
                                        case 8422:
                                            // Exact match, so "+" and "++" map to different
                                            // levels, and any other text leaves the indicator
                                            // unset.
                                            switch (nestedField.Value)
                                            {
                                                case "+":
                                                    analyte.PathologicIndicator = PathologicIndicator.PlusHalf; //wenig pathologisch
                                                    break;
                                                case "++":
                                                    analyte.PathologicIndicator = PathologicIndicator.PlusIsPathologic;
                                                    break;
                                                case "-":
                                                    analyte.PathologicIndicator = PathologicIndicator.MinusHalf; //wenig pathologisch
                                                    break;
                                                case "--":
                                                    analyte.PathologicIndicator = PathologicIndicator.MinusIsPathologic;
                                                    break;
                                                case "!":
                                                    analyte.PathologicIndicator = PathologicIndicator.HasOffRangeResult; //hat außerordentliches Ergebnis
                                                    break;
                                            }
                                            break;
                                        case 8470:
                                            if (!string.IsNullOrWhiteSpace(analyte.Comment))
                                            {
                                                analyte.Comment += "\r\n";
                                            }
                                            analyte.Comment += nestedField.Value;
                                            break;
                                        case 8420:
                                            // The first 8420 that parses wins, and later 8420
                                            // fields only warn. A result that a preceding 8480
                                            // such as "<5" has already set also counts, so a
                                            // following 8420 is discarded.
                                            if (!analyte.QuantitativeResult.HasValue)
                                            {
                                                string value = regexDecimalSeperator.Replace(nestedField.Value, ".");
                                                try
                                                {
                                                    // Unlike the range limits, a result value that
                                                    // cannot be parsed warns and then stops the
                                                    // conversion.
                                                    double quantitativeResult = double.Parse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"));
                                                    analyte.QuantitativeResult = quantitativeResult;
                                                    setDecimalPlacesQuantitativeResult(analyte, nestedField.Value);
                                                }
                                                catch (Exception ex)
                                                {
                                                    warningOccurred("Der Wert '" + nestedField.Value + "' im Feld 'Ergebniswert' (8420) konnte nicht in eine Dezimalzahl gewandelt werden.");
                                                    throwException(nestedField, ex);
                                                }
                                            }
                                            else
                                            {
                                                warningOccurred("Das Feld 'Ergebniswert' (8420) ist doppelt vorhanden. Der weitere Wert ('" + nestedField.Value + "') wurde verworfen.");
                                            }
                                            break;
                                        case 8480:
                                            var culture = new System.Globalization.CultureInfo("en-US");
                                            // Text counts as a numeric result only when no result
                                            // exists yet and it starts with < or >, followed by at
                                            // most one space and a number, as in "< 0,5". A bare
                                            // number without an operator does not match and is
                                            // added to QualitativeResult as text.
                                            if (!analyte.QuantitativeResult.HasValue)
                                            {
                                                string resultString = nestedField.Value;
                                                var rgxResStrDetails = new Regex(@"^((<|>) ?)\d+((\.|,)?\d+)? *$");
                                                if (rgxResStrDetails.Match(resultString).Success)
                                                {
                                                    string[] resultOperatorChars = new string[]{ ">", "<", };
                                                    // Stores the operator apart from the number, so "<
                                                    // 0,5" leaves "<" here and 0.5 as the result.
                                                    if (resultOperatorChars.Contains(resultString[0].ToString()))
                                                        analyte.QuantitativeResultOperator = resultString[0].ToString();

                                                    string newResultString = regexDecimalSeperator.Replace(resultString, ".");
                                                    // The lookbehind skips the operator and the optional
                                                    // space, so only the number, with its comma already
                                                    // turned into a dot, is parsed.
                                                    var rgxResSNum = new Regex(@"(?<=^((<|>) ?))\d+((\.|,)?\d+)? *$");
                                                    string resultStringSNum = rgxResSNum.Match(newResultString).Value;
                                                    analyte.QuantitativeResult = double.Parse(resultStringSNum, culture);
                                                    setDecimalPlacesQuantitativeResult(analyte, resultStringSNum);
                                                }
                                                else
                                                {
                                                    if (!string.IsNullOrWhiteSpace(analyte.QualitativeResult))
                                                    {
                                                        analyte.QualitativeResult += "\r\n";
                                                    }
                                                    analyte.QualitativeResult += resultString;
                                                }
                                            }
                                            else
                                            {
                                                // Once a result is set, every further 8480 text goes
                                                // to QualitativeResult, even text that looks
                                                // numeric.
                                                if (!string.IsNullOrWhiteSpace(analyte.QualitativeResult))
                                                {
                                                    analyte.QualitativeResult += "\r\n";
                                                }
                                                analyte.QualitativeResult += nestedField.Value;
                                            }
                                            break;
                                        case 5001:
                                            analyte.BillingCode = nestedField.Value;
                                            break;
                                        case 8428:
                                            // Material fields fill the Material created for this
                                            // 8410; whether it is kept is decided after the nested
                                            // loop.
                                            material.Code = nestedField.Value;
                                            break;
                                        case 8429:
                                            if (!string.IsNullOrWhiteSpace(nestedField.Value))
                                            {
                                                // Index is stored only when TryParse succeeds with a
                                                // value other than int.MinValue. Text such as "A1"
                                                // warns and leaves Index unset.
                                                int index = int.MinValue;
                                                if (int.TryParse(nestedField.Value, out index))
                                                {
                                                    if (index != int.MinValue)
                                                    {
                                                        material.Index = index;
                                                    }
                                                }
                                                else
                                                {
                                                    warningOccurred("Das LDT-Feld 'Material-Index' (8429) enthält einen ungültigen Inhalt. '" + nestedField.Value + "'. Erlaubt sind nur (zweistellige) Ganzzahlen.");
                                                }
                                            }
                                            break;
                                        case 8430:
                                            material.Name = nestedField.Value;
                                            break;
                                        case 8431:
                                            // Several 8431 fields are joined with CRLF, as the
                                            // normal range text is.
                                            if (!string.IsNullOrEmpty(material.Specification))
                                            {
                                                material.Specification += "\r\n";
                                            }
                                            material.Specification += nestedField.Value;
                                            break;
                                        case 8432:
                                            /* 8432: Material-Eingangsdatum (medizinische Zuordnung)
                                             * Pflicht, wenn FK=8410 aktiv ist
                                             * JJJJMMTT */
                                            try
                                            {
                                                // A sampling date that cannot be read warns and then
                                                // stops the conversion.
                                                material.DateOfSampling = ldt.GetValueAsDateTime(nestedField);
                                            }
                                            catch (Exception ex)
                                            {
                                                warningOccurred("Das LDT-Feld 'Material-Eingangsdatum' (8432) enthält kein gültiges bzw. zur angegebenen Version passendes Datum: '" + nestedField.Value + "'.");
                                                throwException(nestedField, ex);
                                            }
                                            break;
                                        case 8433:
                                            // The time applies only when an 8432 earlier in the
                                            // same 8410 has set a date and the value has four
                                            // characters, read as hhmm; "0930" sets 09:30 with
                                            // seconds 0. An 8433 that comes before 8432 is
                                            // ignored. Out-of-range parts such as "2575" make the
                                            // DateTime constructor throw, which only warns and
                                            // leaves the date unchanged.
                                            if (material.DateOfSampling.HasValue && !string.IsNullOrWhiteSpace(nestedField.Value) && nestedField.Value.Length == 4)
                                            {
                                                try
                                                {
                                                    //der Inhalt hat die Form "hhmm"
                                                    int hours = int.Parse(nestedField.Value.Substring(0, 2));
                                                    int minutes = int.Parse(nestedField.Value.Substring(2, 2));
                                                    material.DateOfSampling = new DateTime(material.DateOfSampling.Value.Year, material.DateOfSampling.Value.Month, material.DateOfSampling.Value.Day, hours, minutes, 0);
                                                }
                                                catch
                                                {
                                                    warningOccurred("Das LDT-Feld 'Material-Eingangszeit' (8433) enthält keine gültige Zeitangabe: '" + nestedField.Value + "'.");
                                                }
                                            }
                                            break;
                                    }
                                }
                            }
                            // A Material is kept only if at least one property was set. Index
                            // counts only when it is 0 or above, because an unset Index is treated
                            // as int.MinValue.
                            if (!string.IsNullOrWhiteSpace(material.Code) || (material.Index ?? int.MinValue) >= 0 || !string.IsNullOrWhiteSpace(material.Name) || !string.IsNullOrWhiteSpace(material.Specification) || material.DateOfSampling.HasValue)
                            {
                                // Looks for an existing entry equal in all five properties, where
                                // two missing sampling dates count as equal. If one is found, the
                                // analyte points at that shared object and the new Material is
                                // dropped, so analytes with identical material data share one
                                // instance and the list holds it once.
                                Material tmpMaterial = materials.FirstOrDefault(m => m.Code == material.Code && m.Index == material.Index && m.Name == material.Name && m.Specification == material.Specification && ((m.DateOfSampling.HasValue && material.DateOfSampling.HasValue && m.DateOfSampling == material.DateOfSampling) || (m.DateOfSampling.HasValue == false && material.DateOfSampling.HasValue == false)));
                                if (tmpMaterial == null)
                                {
                                    materials.Add(material);
                                    analyte.Material = material;
                                }
                                else
                                    analyte.Material = tmpMaterial;
                            }
                            // The analyte is added whether or not it received a Material.
                            analytes.Add(analyte);
                        }
                    }
                }
            }
            // Item1 holds the analytes and Item2 the materials, which is the order Convert reads
            // them in.
            return new Tuple<List<Analyte>, List<Material>>(analytes, materials);
        }

        /// <summary>
        /// Ermittelt und setzt die Anzahl der Nachkommastellen.
        /// </summary>
        /// <param name="analyte"></param>
        /// <param name="value"></param>
        private void setDecimalPlacesQuantitativeResult(Analyte analyte, string value)
        {
            // Keeps the largest count of digits after the last dot seen across the range limits
            // and the result. For example, "1,5" followed by "12,50" leaves 2. A value with no dot
            // sets 0 only when no count has been recorded yet.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }
            string newValue = regexDecimalSeperator.Replace(value, ".");
            // Text that double.TryParse rejects leaves the count unchanged, so a call never lowers
            // or clears it.
            if (double.TryParse(newValue, out double result) == false)
            {
                return;
            }
            if (newValue.Contains("."))
            {
                // Counts the characters after the last dot: "12.50" has length 5 and the dot at
                // index 2, giving 5 - 2 - 1 = 2.
                int decimalPlaces = newValue.Length - newValue.LastIndexOf(@".") - 1;
                if (!analyte.DecimalPlacesQuantitativeResult.HasValue || decimalPlaces > analyte.DecimalPlacesQuantitativeResult.Value)
                    analyte.DecimalPlacesQuantitativeResult = decimalPlaces;
            }
            else
            {
                if (!analyte.DecimalPlacesQuantitativeResult.HasValue)
                    analyte.DecimalPlacesQuantitativeResult = 0;
            }
        }

        protected void warningOccurred(string message)
        {
            // Does nothing when no handler is subscribed, so warnings are lost unless a caller
            // listens to WarningOccurred.
            WarningOccurred?.Invoke(this, new WarningOccurredEventArgs(message));
        }
        protected void throwException(AbstractField field, Exception innerException)
        {
            // Always throws and never returns, which the callers' catch blocks rely on to stop the
            // pass. The message carries the field's line number, identifier and raw value, and the
            // original exception is kept as InnerException.
            throw new ArgumentException(string.Format("Fehler in Zeile {0}, Feld {1} ('{2}')", field.LineNumber, field.Identifier.ToString(), field.Value), innerException);
        }
    }
}
