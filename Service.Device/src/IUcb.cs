namespace Service.Device
{
    /// <summary>
    /// The vending control board
    /// </summary>
    public interface IUcb
    {
        UcbResponse SubmitCommand(UcbCommand command);
    }
}
