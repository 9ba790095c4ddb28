/*
 * Ends the application; called on lost connection or failed registration.
 */
namespace ValviFen.Shared
{
    public interface IAppLifetimeManager
    {
        void ExitApp();
    }
}
