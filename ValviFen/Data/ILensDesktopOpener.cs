/*
 * Contract for launching Lens Desktop; implemented by LensDesktopOpener.
 */
namespace ValviFen.Data
{
    public interface ILensDesktopOpener
    {
        void OpenLensDesktop();
    }
}
