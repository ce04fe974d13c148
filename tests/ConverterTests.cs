/*
 * Tests for LDT.Load and the LDT2LaboratoryOrder converter. They write small LDT files from
 * "identifier value" strings, load them and check the records or the converted order. xUnit builds
 * a new instance for each test, so every test starts with a fresh converter and an empty warnings
 * list. The last test runs the example program and inspects its console output.
 */
using FENVOLOR.BusinessObjects;
using FENVOLOR.BusinessObjects.Enums;
using FENVOLOR.BusinessObjects.Laboratory;
using FENVOLOR.FileFormats.LDT;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace FENVOLOR.Converters.Tests
{
    public class ConverterTests
    {
        private static readonly string[] header = { "8000 8220", "9212 LDT1014.01", "8000 8201" };
        private readonly List<string> warnings = new List<string>();
        private readonly LDT2LaboratoryOrder converter = new LDT2LaboratoryOrder();

        public ConverterTests()
        {
            // Warnings are collected rather than failing the test, so tests can count and check
            // them.
            converter.WarningOccurred += (sender, e) => warnings.Add(e.Message);
        }

        //schreibt die Felder ("Kennung Inhalt") als LDT-Datei (Länge, ISO-8859-1, CR LF) und liest sie mit LDT.Load
        private static LDT Load(params string[] fields)
        {
            string path = Path.GetTempFileName();
            // The length prefix counts the whole line including CR LF. For "8410 HB", removing the
            // space gives "8410HB" of 6 characters, plus 3 length digits and 2 line-end characters
            // makes 11, which is f.Length + 4.
            File.WriteAllText(path, string.Concat(fields.Select(f => (f.Length + 4).ToString("000") + f.Remove(4, 1) + "\r\n")), Encoding.Latin1);
            try
            {
                return LDT.Load(path);
            }
            finally
            {
                // The temp file is deleted even when Load throws.
                File.Delete(path);
            }
        }

        private static LDT Report(params string[] fields)
        {
            // Prepends the header so that the fields form the order record.
            return Load(header.Concat(fields).ToArray());
        }

        [Fact]
        public void Load_SplitsRecordsAndNestsTheFieldsOfEachTest()
        {
            // 8490 is not a test field, so it ends the HB nest and sits in the record. The GLU
            // test right before the next 8000 keeps an empty field list.
            LDT ldt = Load("8000 8220", "9212 LDT1014.01", "8000 8201", "8410 HB", "8411 Hämoglobin", "8420 14,2", "8490 Kommentar", "8410 GLU", "8000 8221");

            Assert.Equal(3, ldt.Records.Count);
            List<AbstractField> report = ldt.Records[1].Fields;
            Assert.Equal(new[] { 8000, 8410, 8490, 8410 }, report.Select(f => f.Identifier));
            FieldMethod hb = Assert.IsType<FieldMethod>(report[1]);
            Assert.Equal(("HB", 4), (hb.Value, hb.LineNumber));
            Assert.Equal(new[] { (8411, "Hämoglobin", 5), (8420, "14,2", 6) }, hb.Fields.Select(f => (f.Identifier, f.Value, f.LineNumber)));
            Assert.Equal(7, report[2].LineNumber);
            Assert.Empty(Assert.IsType<FieldMethod>(report[3]).Fields);
        }

        [Fact]
        public void GetValueAsDateTime_ReadsDatesInTheFormatOfTheVersion()
        {
            // The same date is written day-first under LDT1001.02 and year-first under the default
            // header.
            Assert.Equal(new DateTime(2026, 12, 8), converter.Convert(Load("8000 8220", "9212 LDT1001.02", "8000 8201", "8301 08122026")).DateOfReceipt);
            Assert.Equal(new DateTime(2026, 12, 8), converter.Convert(Report("8301 20261208")).DateOfReceipt);
        }

        [Fact]
        public void Convert_ReadsTheOrderHeader()
        {
            // Repeated 8490 lines are joined with CR LF, and 4207 and 4209 both feed Diagnosis in
            // file order.
            Order order = converter.Convert(Report("8310 A-4711", "8311 815", "8301 20261208", "8302 20261209", "8490 Zeile 1", "8490 Zeile 2",
                "4207 Diabetes", "4209 Verdacht auf Anämie", "4208 Metformin", "8401 T", "8609 K"));

            Assert.Equal(("A-4711", "815", "K"), (order.ExternalCode, order.OrderNo, order.BillingType));
            Assert.Equal((new DateTime(2026, 12, 8), new DateTime(2026, 12, 9)), (order.DateOfReceipt.Value, order.DateOfReport.Value));
            Assert.Equal("Zeile 1\r\nZeile 2", order.Comment);
            Assert.Equal("Diabetes\r\nVerdacht auf Anämie", order.Diagnosis);
            Assert.Equal("Metformin", order.Medication);
            Assert.Equal(OrderType.Veteriniary, order.Type);
        }

        [Fact]
        public void GetLocation_ReadsTheLabOrNone()
        {
            Location location = converter.GetLocation(Report("8300 Labor Nord", "8321 Laborweg 5", "8322 12345", "8323 Musterstadt"));

            Assert.Equal(("Labor Nord", "Laborweg 5", "12345", "Musterstadt"), (location.Name, location.Address, location.ZipCode, location.City));
            // With no lab fields, GetLocation returns null rather than an empty object.
            Assert.Null(converter.GetLocation(Report("8310 A-4711")));
        }

        [Fact]
        public void GetCustomer_ReadsThePracticeOrNone()
        {
            Customer customer = converter.GetCustomer(Report("0201 123456700", "0203 Praxis am Markt", "0205 Markt 1", "0211 Dr. Beispiel", "0212 987654301",
                "0215 12345", "0216 Musterstadt", "8312 4711"));

            Assert.Equal(("123456700", "987654301", "Dr. Beispiel", "Praxis am Markt"), (customer.BSNR, customer.LANR, customer.Name, customer.PracticeName));
            Assert.Equal(("Markt 1", "12345", "Musterstadt", "4711"), (customer.Address, customer.ZipCode, customer.City, customer.CustomerNo));
            Assert.Null(converter.GetCustomer(Report("8310 A-4711")));
        }

        [Fact]
        public void GetPatient_ReadsThePatientOrNone()
        {
            // 8510 '1' gives IsPregnant true. The test expects 8511 '104' to give 74 days, and the
            // comma in 61,5 to be read as the decimal separator.
            Patient patient = converter.GetPatient(Report("8405 P-1", "3101 Müller", "3102 Erika", "3104 Dr.", "3103 19800315", "3110 W", "8510 1", "8511 104",
                "8512 14", "3622 168", "3623 61,5"), null);

            Assert.Equal(("P-1", "Müller", "Erika", "Dr."), (patient.ExternalCode, patient.NameLast, patient.NameFirst, patient.Title));
            Assert.Equal(new DateTime(1980, 3, 15), patient.DateOfBirth);
            Assert.Equal(Sex.Female, patient.Sex);
            Assert.Equal((true, 74, 14), (patient.IsPregnant.Value, patient.DaysOfPregnancy.Value, patient.DayOfPeriod.Value));
            Assert.Equal((168.0, 61.5), (patient.Height.Value, patient.Weight.Value));
            Assert.Null(converter.GetPatient(Report("8310 A-4711"), null));
        }

        [Fact]
        public void GetPatient_TakesTheSexFrom8407OrFrom3110()
        {
            // Either field alone sets Sex: 8407 '1' gives Male and 3110 'd' gives Diverse.
            Assert.Equal(Sex.Male, converter.GetPatient(Report("8407 1"), null).Sex);
            Assert.Equal(Sex.Diverse, converter.GetPatient(Report("3110 d"), null).Sex);
        }

        [Fact]
        public void GetPatient_CountsTheDayOfPeriodFromTheReceiptDate()
        {
            // Receipt on 8 December and period start on 1 December give day 8, so the start day
            // counts as day 1.
            Assert.Equal(8, converter.Convert(Report("8301 20261208", "8512 20261201")).Patient.DayOfPeriod);
            ArgumentException ex = Assert.Throws<ArgumentException>(() => converter.Convert(Report("8301 20261208", "8512 20261210")));
            Assert.StartsWith("Fehler in Zeile 5, Feld 8512", ex.Message);
            Assert.Equal("LDT-Feld 8512: Das Datum der letzten Periode liegt nach dem Datum des Auftrags.", Assert.Single(warnings));
        }

        [Fact]
        public void GetAnalytesAndMaterials_ReadsTestsAndSharesTheirSample()
        {
            // GLU and CRP both name sample 02 Serum, so the test expects them to share one
            // Material. Order.Materials then holds two entries, HB's sample and that shared one.
            Order order = converter.Convert(Report(
                "8410 HB", "8411 Hämoglobin", "8418 B", "8420 14,20", "8421 g/dl", "8460 12-16", "8461 12", "8462 16,5", "8422 --", "8470 hämolytisch", "5001 32042",
                "8428 01", "8429 1", "8430 EDTA-Blut", "8431 venös", "8432 20261208", "8433 0930",
                "8410 GLU", "8480 nicht bestimmbar", "8421 kA", "8428 02", "8430 Serum", "8432 20261208",
                "8410 CRP", "8480 < 0,5", "8428 02", "8430 Serum", "8432 20261208"));

            Analyte hb = order.Analytes[0];
            Assert.Equal(("HB", "Hämoglobin", AnalyteState.Blood, "g/dl"), (hb.Code, hb.Name, hb.State.Value, hb.Unit));
            Assert.Equal(("12-16", 12.0, 16.5), (hb.NormalRangeText, hb.NormalRangeFrom.Value, hb.NormalRangeTo.Value));
            Assert.Equal((PathologicIndicator.MinusIsPathologic, "hämolytisch", "32042"), (hb.PathologicIndicator.Value, hb.Comment, hb.BillingCode));
            // '14,20' keeps its two written decimals even though the value is 14.2.
            Assert.Equal((14.2, 2), (hb.QuantitativeResult.Value, hb.DecimalPlacesQuantitativeResult.Value));
            Assert.Equal(("01", 1, "EDTA-Blut", "venös"), (hb.Material.Code, hb.Material.Index.Value, hb.Material.Name, hb.Material.Specification));
            Assert.Equal(new DateTime(2026, 12, 8, 9, 30, 0), hb.Material.DateOfSampling);

            Analyte glu = order.Analytes[1], crp = order.Analytes[2];
            // The text result stays qualitative, and the unit 'kA' is expected to come out as
            // null.
            Assert.Equal(("nicht bestimmbar", null, null), (glu.QualitativeResult, glu.QuantitativeResult, glu.Unit));
            Assert.Equal(("<", 0.5, 1, null), (crp.QuantitativeResultOperator, crp.QuantitativeResult.Value, crp.DecimalPlacesQuantitativeResult.Value, crp.QualitativeResult));
            Assert.Same(glu.Material, crp.Material);
            Assert.Equal(new[] { hb.Material, glu.Material }, order.Materials);
            Assert.Empty(warnings);
        }

        [Fact]
        public void GetAnalytesAndMaterials_KeepsTheMostDecimalPlaces()
        {
            // The result 110 has no decimals, but the bound 70,5 has one, so 1 is kept.
            Analyte analyte = converter.Convert(Report("8410 GLU", "8420 110", "8461 70,5", "8462 99")).Analytes.Single();

            Assert.Equal((110.0, 1), (analyte.QuantitativeResult.Value, analyte.DecimalPlacesQuantitativeResult.Value));
        }

        [Fact]
        public void Convert_WarnsAndGoesOnWhereItCan()
        {
            // The duplicate 8420 keeps the first value. 'zwölf', 'A1' and the time '2599' each add
            // one warning, in field order, and conversion still finishes.
            Order order = converter.Convert(Report("8410 HB", "8420 14,2", "8420 15,1", "8461 zwölf", "8429 A1", "8432 20261208", "8433 2599"));

            Assert.Equal(14.2, order.Analytes.Single().QuantitativeResult);
            Assert.Equal(4, warnings.Count);
            Assert.Contains("(8420) ist doppelt vorhanden", warnings[0]);
            Assert.Contains("(8461)", warnings[1]);
            Assert.Contains("(8429)", warnings[2]);
            Assert.Contains("(8433)", warnings[3]);
        }

        [Fact]
        public void Convert_RefusesWhatItCannotRead()
        {
            Assert.Throws<ArgumentNullException>(() => converter.Convert(null));
            // An empty file has no records at all, which gives a different message from a missing
            // order record.
            Assert.Equal("Im ldt-Parameter sind keine records enthalten.", Assert.Throws<ArgumentException>(() => converter.Convert(Load())).Message);
            const string noOrder = "ldt besitzt keinen oder mehr als einen Auftragsdatensatz.";
            Assert.Equal(noOrder, Assert.Throws<ArgumentException>(() => converter.Convert(Load("8000 8220", "9212 LDT1014.01"))).Message);
            // A second record starting with 8202 makes the order record ambiguous, so Convert
            // rejects it.
            Assert.Equal(noOrder, Assert.Throws<ArgumentException>(() => converter.Convert(Report("8000 8202"))).Message);

            ArgumentException ex = Assert.Throws<ArgumentException>(() => converter.Convert(Report("8310 A-4711", "8301 20261332")));
            Assert.Equal("Fehler in Zeile 5, Feld 8301 ('20261332')", ex.Message);
            Assert.IsType<FormatException>(ex.InnerException);

            // The bad identifier '80A0' fails in Load itself, before any conversion.
            Assert.StartsWith("Fehler in Zeile 2:", Assert.Throws<FormatException>(() => Load("8000 8201", "80A0 8201")).Message);
        }

        [Fact]
        public void Example_PrintsTheOrderOfTheFileItIsGiven()
        {
            StringWriter output = new StringWriter();
            // Console.Out is saved so the finally block can restore it for later tests.
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The example's top-level statements form the entry point and take the string
                // array of arguments. The path sample.ldt is resolved against the current
                // directory.
                Assert.Equal(0, Assembly.Load("FENVOLOR.Converters.Example").EntryPoint.Invoke(null, new object[] { new[] { "sample.ldt" } }));
            }
            finally
            {
                Console.SetOut(console);
            }
            // These values come from the contents of sample.ldt, and Sex shows the enum written by
            // name.
            Assert.Contains("\"ExternalCode\": \"A-2026-0815\"", output.ToString());
            Assert.Contains("\"Sex\": \"Male\"", output.ToString());
        }
    }
}
