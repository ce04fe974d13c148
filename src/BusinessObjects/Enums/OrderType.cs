/*
 * Kind of order held in Order.Type, serialized by name.
 */
namespace FENVOLOR.BusinessObjects.Enums
{
    public enum OrderType
    {
        Diagnostics,
        Veteriniary,
        Pharmacological,
        AnimalTest,
        OrderNo
    }
}
