/*
 * Concrete record that Load creates at each 8000 field.
 */
namespace FENVOLOR.FileFormats.LDT
{
    public class Record : AbstractRecord
    {
    }
}
