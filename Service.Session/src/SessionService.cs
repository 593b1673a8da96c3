using Microsoft.Extensions.DependencyInjection;
using Service.ShoppingCart;
using System;
using System.Collections.Generic;

namespace Service.Session
{
    /// <summary>
    /// The customer's session: one of each activity (as registered in App) until the session is reset
    /// </summary>
    public class SessionService : ISessionService
    {
        #region Private Fields
        private readonly IServiceProvider services;
        private readonly IShoppingCartService shoppingCartService;
        private readonly Dictionary<Type, object> activities = new Dictionary<Type, object>();
        #endregion

        #region Constructors
        public SessionService(IServiceProvider services, IShoppingCartService shoppingCartService)
        {
            this.services = services;
            this.shoppingCartService = shoppingCartService;
        }
        #endregion

        #region Public Methods
        public T GetActivity<T>(bool create)
        {
            lock (activities)
            {
                if (!activities.TryGetValue(typeof(T), out var activity) && create)
                {
                    activity = activities[typeof(T)] = services.GetRequiredService<T>();
                }
                return (T)activity;
            }
        }

        /// <summary>
        /// Ends the session: its activities are dropped and the cart emptied
        /// </summary>
        public void ResetActivities()
        {
            lock (activities)
            {
                activities.Clear();
            }
            shoppingCartService.ShoppingCart.Clear();
        }
        #endregion
    }
}
