using DataModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Service.ShoppingCart
{
    public static class ShoppingCartExtensions
    {
        /// <summary>
        /// One sale item per product with its quantity; taxes per unit on the price less discount plus fee, as the clients reckon them
        /// </summary>
        public static List<SaleItem> ToSaleItems(this IEnumerable<Product> cart)
        {
            return cart.GroupBy(x => x.Code).Select(x => ToSaleItem(x.First(), x.Count())).ToList();
        }

        /// <summary>
        /// The cart as a sale: its items and the grand total a checkout charges for them
        /// </summary>
        public static Sale ToSale(this IEnumerable<Product> cart)
        {
            var items = cart.ToSaleItems();
            return new Sale
            {
                TransactionDate = DateTime.Now,
                SaleItems = items,
                GrandTotal = items.Sum(x => (x.Price - x.Discount + x.Fee + x.Deposit + x.Tax1 + x.Tax2 + x.Tax3 + x.Tax4) * x.Quantity)
            };
        }

        /// <summary>
        /// The taxes the sale's grand total holds
        /// </summary>
        public static decimal GetTax(this Sale sale)
        {
            return sale.SaleItems.Sum(x => (x.Tax1 + x.Tax2 + x.Tax3 + x.Tax4) * x.Quantity);
        }

        private static SaleItem ToSaleItem(Product product, int quantity)
        {
            var taxable = product.Price - product.Discount + product.Fee;
            Func<decimal, decimal> tax = rate => Math.Round(taxable * rate, 2, MidpointRounding.AwayFromZero);
            return new SaleItem
            {
                ProductCode = product.Code,
                ProductName = product.Name,
                Quantity = quantity,
                Price = product.Price,
                Deposit = product.Deposit,
                Discount = product.Discount,
                Fee = product.Fee,
                TaxRate1 = product.TaxRate1,
                TaxRate2 = product.TaxRate2,
                TaxRate3 = product.TaxRate3,
                TaxRate4 = product.TaxRate4,
                TaxId1 = product.TaxID1,
                TaxId2 = product.TaxID2,
                TaxId3 = product.TaxID3,
                TaxId4 = product.TaxID4,
                Tax1 = tax(product.TaxRate1),
                Tax2 = tax(product.TaxRate2),
                Tax3 = tax(product.TaxRate3),
                Tax4 = tax(product.TaxRate4)
            };
        }
    }
}
