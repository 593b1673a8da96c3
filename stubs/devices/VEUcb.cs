// Stand-in for the VE vending control board (UCB), which is hardware not present here.
// It keeps the board's state (firmware, machine id, door, credit, display, keys pressed) that a run can change,
// and answers every command from that state.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Service.Device
{
    public class VEUcb : IUcb
    {
        private readonly object sync = new object();
        private bool doorOpen;
        private decimal credit;
        private string display = string.Empty;

        public List<string> KeysPressed { get; } = new List<string>();
        public string FirmwareRelease { get; set; } = "VEUCB-STANDIN";
        public string MachineId { get; set; } = Environment.MachineName;

        public void OpenDoor() { lock (sync) doorOpen = true; }
        public void CloseDoor() { lock (sync) doorOpen = false; }
        public void InsertCredit(decimal amount) { lock (sync) credit += amount; }
        public void SetDisplay(string text) { lock (sync) display = text; }

        public UcbResponse SubmitCommand(UcbCommand command)
        {
            lock (sync)
            {
                switch (command)
                {
                    case Revision _:
                        return new RevisionResult { FirmwareRelease = FirmwareRelease, MachineId = MachineId };
                    case Status _:
                        return new StatusResult { DoorOpen = doorOpen, Credit = credit };
                    case Key key:
                        if (!string.IsNullOrEmpty(key.Value))
                        {
                            KeysPressed.Add(key.Value);
                        }
                        return new UcbResponse { Response = display };
                    case Sell sell:
                        var price = decimal.Parse(sell.Price, CultureInfo.InvariantCulture) / 100;
                        if (price > credit)
                        {
                            return new SellResult { Credit = credit, Response = $"DENIED {sell.Slot}" };
                        }
                        credit -= price;
                        return new SellResult { Credit = credit, Response = $"VEND {sell.Slot}" };
                    case Escrow _:
                        var returned = credit;
                        credit = 0;
                        return new UcbResponse { Response = $"ESCROW {returned.ToString(CultureInfo.InvariantCulture)}" };
                    default:
                        return null;
                }
            }
        }
    }
}
