/*
 * Ordering practice and physician; the tests fill it from fields 0201 to 0216 and 8312.
 */
namespace FENVOLOR.BusinessObjects
{
    public class Customer
    {
        public string BSNR { get; set; }
        public string LANR { get; set; }
        public string Name { get; set; }
        public string PracticeName { get; set; }
        public string Address { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string CustomerNo { get; set; }
    }
}
