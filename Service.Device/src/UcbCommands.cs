/*
 * Commands passed to IUcb.SubmitCommand, told apart by their type. Only Key and Sell carry data,
 * kept as strings, so a slot or price is formatted by the caller before construction.
 */
namespace Service.Device
{
    public abstract class UcbCommand
    {
    }

    public class Revision : UcbCommand
    {
    }

    public class Status : UcbCommand
    {
    }

    public class Escrow : UcbCommand
    {
    }

    public class Key : UcbCommand
    {
        public string Value { get; set; }

        public Key(string value)
        {
            Value = value;
        }
    }

    public class Sell : UcbCommand
    {
        public string Slot { get; set; }
        public string Price { get; set; }

        public Sell(string slot, string price)
        {
            Slot = slot;
            Price = price;
        }
    }
}
