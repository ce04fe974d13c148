/*
 * Sample a result was measured on; DateOfSampling combines the date 8432 and the time 8433.
 */
using System;

namespace FENVOLOR.BusinessObjects.Laboratory
{
    public class Material
    {
        public string Code { get; set; }
        public int? Index { get; set; }
        public string Name { get; set; }
        public string Specification { get; set; }
        public DateTime? DateOfSampling { get; set; }
    }
}
