namespace LensControlService.Utilities;

/// <summary>
/// Memory sizes as the system information shows them, in binary gigabytes rounded to one decimal:
/// "16 GB", "15.8 GB".
/// </summary>
public static class Units
{
    private const double BytesPerKibibyte = 1024;

    public static string BytesToHumanReadableGibibytes(double bytes) => KibibytesToHumanReadableGibibytes(bytes / BytesPerKibibyte);

    public static string KibibytesToHumanReadableGibibytes(double kibibytes) =>
        $"{Math.Round(kibibytes / (BytesPerKibibyte * BytesPerKibibyte), 1)} GB";
}
