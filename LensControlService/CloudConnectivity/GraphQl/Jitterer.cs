/*
 * Supplies random integers from one shared Random instance; maxValue is exclusive.
 */
namespace LensControlService.CloudConnectivity.GraphQl;

internal static class Jitterer
{
	private static readonly Random random = new();

	public static int Next(int minValue, int maxValue)
	{
		return random.Next(minValue, maxValue);
	}
}
