/*
 * Root of a converted laboratory order: header data, laboratory, ordering customer, patient, and
 * the lists of analytes and materials. The tests expect Materials to hold each distinct sample
 * once, while several analytes may point to that same object. Optional parts stay null when the
 * report lacks them.
 */
using FENVOLOR.BusinessObjects.Enums;
using System;
using System.Collections.Generic;

namespace FENVOLOR.BusinessObjects.Laboratory
{
    public class Order
    {
        public OrderType Type { get; set; }
        public string ExternalCode { get; set; }
        public string OrderNo { get; set; }
        public DateTime? DateOfReceipt { get; set; }
        public DateTime? DateOfReport { get; set; }
        public string Comment { get; set; }
        public string Diagnosis { get; set; }
        public string Medication { get; set; }
        public string BillingType { get; set; }
        public Location Location { get; set; }
        public Customer Customer { get; set; }
        public Patient Patient { get; set; }
        public List<Analyte> Analytes { get; set; }
        public List<Material> Materials { get; set; }
    }
}
