/*
 * Start and stop contract for ETL trace logging, with no results returned.
 */
namespace LensControlService.BluetoothDeviceWatcher
{
    public interface IEtlLogger
    {
        void Start();

        void Stop();
    }
}
