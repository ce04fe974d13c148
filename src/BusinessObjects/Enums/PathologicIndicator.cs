/*
 * Flag for a result against its normal range, held per analyte.
 */
namespace FENVOLOR.BusinessObjects.Enums
{
    public enum PathologicIndicator
    {
        PlusHalf,
        PlusIsPathologic,
        MinusHalf,
        MinusIsPathologic,
        HasOffRangeResult
    }
}
