namespace Service.Device
{
    /// <summary>
    /// No board attached: commands go nowhere and answer nothing
    /// </summary>
    public class MockUcb : IUcb
    {
        public UcbResponse SubmitCommand(UcbCommand command)
        {
            return null;
        }
    }
}
