/*
 * Declares the contract for monitoring a UCB device: events for door, credit and display changes,
 * their current values, and commands to sell, key, escrow and adjust credit.
 */
using System;
using Service.Device;

namespace Service.UcbMonitor
{
    public interface IUcbMonitorService
    {
        event EventHandler DoorClosed;
        event EventHandler DoorOpened;
        event EventHandler<decimal> CreditChanged;
        event EventHandler<string> DisplayChanged;
        bool DoorOpen { get; }
        decimal Credit { get; }
        string Revision { get; }
        string Display { get; }
        int CurrentSell { get; set; }

        SellResult Sell(int slotNum, decimal price);
        void AddCredit(int value);
        void AdjustCredit(decimal value);        
        void Key(string key);
        void Escrow();
    }
}
