/*
 * Sample state of an analyte; the tests map 8418 'B' to Blood.
 */
namespace FENVOLOR.BusinessObjects.Enums
{
    public enum AnalyteState
    {
        Blood,
        Cell,
        Plasma
    }
}
