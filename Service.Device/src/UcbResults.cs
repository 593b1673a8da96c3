/*
 * Replies from IUcb.SubmitCommand: raw Response text, plus parsed fields per command in the
 * subclasses. MockUcb returns null, so callers must handle no reply.
 */
namespace Service.Device
{
    public class UcbResponse
    {
        public string Response { get; set; }
    }

    public class RevisionResult : UcbResponse
    {
        public string FirmwareRelease { get; set; }
        public string MachineId { get; set; }
    }

    public class StatusResult : UcbResponse
    {
        public bool DoorOpen { get; set; }
        public decimal Credit { get; set; }
    }

    public class SellResult : UcbResponse
    {
        public decimal Credit { get; set; }
    }
}
