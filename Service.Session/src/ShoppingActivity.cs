using DataModel;
using DataModel.Repositories;
using Service.ShoppingCart;

namespace Service.Session
{
    public class ShoppingActivity : IShoppingActivity
    {
        private readonly IShoppingCartService shoppingCartService;
        private readonly IEquipmentRepository equipmentRepository;

        public ShoppingActivity(IShoppingCartService shoppingCartService, IEquipmentRepository equipmentRepository)
        {
            this.shoppingCartService = shoppingCartService;
            this.equipmentRepository = equipmentRepository;
        }

        /// <summary>
        /// Puts the product into the cart, once unless a quantity is given; not while the temperature monitor has it locked
        /// </summary>
        public void AddItem(Product product, int? quantity)
        {
            if (equipmentRepository.GetProduct(product.Code)?.TempLocked == true)
            {
                return;
            }
            for (var i = 0; i < (quantity ?? 1); i++)
            {
                shoppingCartService.ShoppingCart.Add(product);
            }
        }
    }
}
