/*
 * Contract for the Castles terminal: connection state properties, one-off command submission, and
 * named RunnerCommands resubmitted whenever their interval passes.
 */
using Service.Device.Helpers;

namespace Service.Device
{
    /// <summary>
    /// The Castles payment terminal
    /// </summary>
    public interface ICastlesTerminal
    {
        string SerialNumber { get; set; }
        int PendingTransactions { get; set; }
        bool Offline { get; set; }
        string IpAddress { get; set; }
        void SubmitCommand(SerialCommand command);
        void AddRunnerCommand(string name, RunnerCommand command);
    }
}
