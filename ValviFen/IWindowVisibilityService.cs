/*
 * Contract that lets callers hide or show the application window.
 */
namespace ValviFen
{
    public interface IWindowVisibilityService
    {
        void HideWindow();
        void ShowWindow();
    }
}
