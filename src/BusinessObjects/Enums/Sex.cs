/*
 * Patient sex; the tests map 3110 'W' to Female and 'd' to Diverse.
 */
namespace FENVOLOR.BusinessObjects.Enums
{
    public enum Sex
    {
        Unspecified,
        Male,
        Female,
        MoreThanOne,
        Diverse
    }
}
