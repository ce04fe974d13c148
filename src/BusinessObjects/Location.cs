/*
 * Laboratory name and address, or null when the report names none.
 */
namespace FENVOLOR.BusinessObjects
{
    public class Location
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
    }
}
