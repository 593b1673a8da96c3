using System;

namespace Service.Device
{
    /// <summary>
    /// The Nayax card terminal: a sale session for an amount, begun when the customer presents a card, completed approved or not
    /// </summary>
    public interface INayaxTerminal
    {
        event EventHandler SessionBegin;
        event EventHandler<bool> SaleTransactionCompleted;
        void SaleSession(decimal amount);
        void CancelSession();
    }
}
