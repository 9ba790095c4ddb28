/*
 * Exception raised for failed GraphQL queries, optionally wrapping the underlying cause.
 */
namespace LensControlService.CloudConnectivity.GraphQl;

public class GraphQlQueryException : Exception
{
	public GraphQlQueryException(string message, Exception innerException = null) : base(message, innerException)
	{
	}
}
