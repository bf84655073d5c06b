/*
 * Holds collection date, denomination and quantity; the processed date stays null until assigned.
 */
using System;

namespace SecondScreen.Services
{
    public class CollectionDTO
    {
        public DateTime CollectionDate { get; set; }
        public decimal Denomination { get; set; }
        public int Quantity { get; set; }
        public DateTime? ProcessedDate { get; set; }
    }
}
