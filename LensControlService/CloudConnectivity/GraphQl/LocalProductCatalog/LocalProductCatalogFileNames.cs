/*
 * Exact file names the catalog reader looks for inside each PID folder.
 */
namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;

public class LocalProductCatalogFileNames
{
	public const string Firmware = "dfu.zip";
	public const string RulesJson = "rules.json";
}
