/*
 * One test result of an order, with its code, unit, normal range, flag and either a number or a
 * text, plus the sample it was measured on. The tests expect '< 0,5' to become
 * QuantitativeResultOperator '<' and QuantitativeResult 0.5. Analytes from the same sample share
 * one Material object.
 */
using FENVOLOR.BusinessObjects.Enums;

namespace FENVOLOR.BusinessObjects.Laboratory
{
    public class Analyte
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public AnalyteState? State { get; set; }
        public string Unit { get; set; }
        public string NormalRangeText { get; set; }
        public double? NormalRangeFrom { get; set; }
        public double? NormalRangeTo { get; set; }
        public PathologicIndicator? PathologicIndicator { get; set; }
        public string Comment { get; set; }
        public double? QuantitativeResult { get; set; }
        public string QuantitativeResultOperator { get; set; }
        public string QualitativeResult { get; set; }
        /// <summary>
        /// The tests expect the most decimals among the result and the range bounds, so 110 with
        /// bounds 70,5 and 99 gives 1.
        /// </summary>
        public int? DecimalPlacesQuantitativeResult { get; set; }
        public string BillingCode { get; set; }
        public Material Material { get; set; }
    }
}
