/*
 * Holds one PID folder's firmware archive path together with its parsed rules document.
 */
namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;

public class LocalProductCatalogEntry
{
	public string PathToFirmwareFile { get; set; } = string.Empty;
	public RulesJson Rules { get; set; }
}
