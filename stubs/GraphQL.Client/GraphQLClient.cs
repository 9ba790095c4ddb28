// Stand-in for the GraphQL.Client package, which is not served here: the members the service calls, over HttpClient (README).
using System.Net;
using System.Text;
using System.Text.Json;
using GraphQL.Client.Abstractions;

namespace GraphQL
{
    /// <summary>
    /// The library's request also carries an operation name and extensions; this stub holds only
    /// the query and variables, so only they are sent.
    /// </summary>
    public class GraphQLRequest
    {
        public string Query { get; set; } = string.Empty;
        public object? Variables { get; set; }
    }

    /// <summary>
    /// A GraphQL answer. For dynamic, Data is a JsonElement, whose ToString() is its JSON text.
    /// </summary>
    public class GraphQLResponse<T>
    {
        public T Data { get; set; } = default!;
        public GraphQLError[]? Errors { get; set; }
    }

    /// <summary>
    /// Only the message is read here; the library's error also has locations, path and extensions.
    /// </summary>
    public class GraphQLError
    {
        public string Message { get; set; } = string.Empty;
    }
}

namespace GraphQL.Client.Abstractions
{
    public interface IGraphQLClient
    {
        Task<GraphQLResponse<T>> SendQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default);
        Task<GraphQLResponse<T>> SendMutationAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default);
    }

    public interface IGraphQLJsonSerializer
    {
        string SerializeToString(GraphQLRequest request);
        Task<GraphQLResponse<T>> DeserializeFromUtf8StreamAsync<T>(Stream stream, CancellationToken cancellationToken);
    }
}

namespace GraphQL.Client.Serializer.SystemTextJson
{
    /// <summary>
    /// Writes a request as {query, variables} in camel case and reads an answer case-insensitively.
    /// </summary>
    public class SystemTextJsonSerializer : IGraphQLJsonSerializer
    {
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

        public string SerializeToString(GraphQLRequest request) =>
            JsonSerializer.Serialize(new { query = request.Query, variables = request.Variables }, Options);

        public async Task<GraphQLResponse<T>> DeserializeFromUtf8StreamAsync<T>(Stream stream, CancellationToken cancellationToken) =>
            await JsonSerializer.DeserializeAsync<GraphQLResponse<T>>(stream, Options, cancellationToken).ConfigureAwait(false)
            ?? new GraphQLResponse<T>();
    }
}

namespace GraphQL.Client.Http
{
    public class GraphQLHttpClientOptions
    {
        public Uri? EndPoint { get; set; }
    }

    public class GraphQLHttpRequest : GraphQLRequest
    {
        /// <summary>
        /// Built anew for each send: a POST of the serialized request to the endpoint.
        /// </summary>
        public virtual HttpRequestMessage ToHttpRequestMessage(GraphQLHttpClientOptions options, IGraphQLJsonSerializer serializer) =>
            new(HttpMethod.Post, options.EndPoint)
            {
                Content = new StringContent(serializer.SerializeToString(this), Encoding.UTF8, "application/json")
            };
    }

    /// <summary>
    /// The endpoint answered with a status other than 2xx; Content is the body it sent.
    /// </summary>
    public class GraphQLHttpRequestException : Exception
    {
        public GraphQLHttpRequestException(HttpStatusCode statusCode, string? content)
            : base($"The HTTP request failed with status code {statusCode}")
        {
            Content = content;
        }

        public string? Content { get; }
    }

    public class GraphQLHttpClient : IGraphQLClient, IDisposable
    {
        private readonly GraphQLHttpClientOptions options;
        private readonly IGraphQLJsonSerializer serializer;
        private readonly HttpClient httpClient;

        public GraphQLHttpClient(GraphQLHttpClientOptions options, IGraphQLJsonSerializer serializer, HttpClient httpClient)
        {
            this.options = options;
            this.serializer = serializer;
            this.httpClient = httpClient;
        }

        public Task<GraphQLResponse<T>> SendQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<T>(request, cancellationToken);

        public Task<GraphQLResponse<T>> SendMutationAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default) =>
            SendAsync<T>(request, cancellationToken);

        private async Task<GraphQLResponse<T>> SendAsync<T>(GraphQLRequest request, CancellationToken cancellationToken)
        {
            var httpRequest = request as GraphQLHttpRequest ?? new GraphQLHttpRequest { Query = request.Query, Variables = request.Variables };
            using var message = httpRequest.ToHttpRequestMessage(options, serializer);
            using var response = await httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new GraphQLHttpRequestException(response.StatusCode,
                    await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return await serializer.DeserializeFromUtf8StreamAsync<T>(stream, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Disposes the HttpClient it was given, whereas the library's client disposes only an
        /// HttpClient it created itself.
        /// </summary>
        public void Dispose() => httpClient.Dispose();
    }
}
