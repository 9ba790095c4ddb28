/*
 * Extends the GraphQL HTTP request so that each HTTP message built from it carries the
 * Authentication value as its Authorization header. The base class builds the message first, and
 * the header is then set on it.
 */
using System.Net.Http.Headers;
using GraphQL.Client.Abstractions;
using GraphQL.Client.Http;

namespace LensControlService.CloudConnectivity.GraphQl;

internal class GraphQLHttpRequestWithAuthSupport : GraphQLHttpRequest
{
	public AuthenticationHeaderValue Authentication { get; set; }

	public override HttpRequestMessage ToHttpRequestMessage(GraphQLHttpClientOptions options, IGraphQLJsonSerializer serializer)
	{
		var message = base.ToHttpRequestMessage(options, serializer);
		// The header is assigned after the base builds the message. A null Authentication sends no
		// Authorization header.
		message.Headers.Authorization = Authentication;
		return message;
	}
}
