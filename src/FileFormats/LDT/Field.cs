/*
 * Plain LDT line; Load uses it for every identifier except 8410.
 */
namespace FENVOLOR.FileFormats.LDT
{
    public class Field : AbstractField
    {
    }
}
