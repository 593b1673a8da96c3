/*
 * Hands out device objects by requested type and returns a numeric id as a long.
 */
namespace Service.Device
{
    public interface IDeviceService
    {
        T GetDevice<T>();
        long GetTeamViewerId();
    }
}
