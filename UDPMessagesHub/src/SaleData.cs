/*
 * Plain data holders for a sale and its product lines.
 */
using System;
using System.Collections.Generic;

namespace UDPMessagesHub
{
    public class SaleData
    {
        public bool Canceled { get; set; }
        public List<ProductData> Products { get; set; }
        public DateTime Processed { get; set; }

        public SaleData()
        {
            // A new sale starts with an empty product list, not null.
            this.Products = new List<ProductData>();
        }
    }

    public class ProductData
    {
        public int Count { get; set; }
        public string Name { get; set; }
        public string Price { get; set; }
    }
}
