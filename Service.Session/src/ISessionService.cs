/*
 * Hands out per-session activities, created on request, and clears them together.
 */
namespace Service.Session
{
    public interface ISessionService
    {
        T GetActivity<T>(bool create);
        void ResetActivities();
    }
}
