// Stand-in for the Nayax card terminal, which is hardware not present here. It holds the sale session the kiosk
// opens; a run begins it (a card presented), approves or declines it, or leaves it to time out. A cancel closes it.
using System;

namespace Service.Device
{
    public class NayaxTerminal : INayaxTerminal
    {
        public event EventHandler SessionBegin;
        public event EventHandler<bool> SaleTransactionCompleted;

        /// <summary>
        /// The amount of the open session, null when none is open
        /// </summary>
        public decimal? SessionAmount { get; private set; }
        public int CancelledSessions { get; private set; }

        public void SaleSession(decimal amount) => SessionAmount = amount;

        public void CancelSession()
        {
            if (SessionAmount != null)
            {
                SessionAmount = null;
                CancelledSessions++;
            }
        }

        public void Begin()
        {
            if (SessionAmount != null)
            {
                SessionBegin?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Approve() => Complete(true);
        public void Decline() => Complete(false);

        private void Complete(bool approved)
        {
            if (SessionAmount != null)
            {
                SessionAmount = null;
                SaleTransactionCompleted?.Invoke(this, approved);
            }
        }
    }
}
