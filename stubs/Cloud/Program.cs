// Stand-in for the cloud (GraphQL, token endpoint, DPS, IoT hub, blob storage, telemetry), for running the service without the cloud (README).
using System.Text.Json;
using Cloud;
using GraphQL;
using GraphQLParser.AST;

await CloudServer.Build(args).RunAsync();

namespace Cloud
{
    public static class CloudServer
    {
        public const string DefaultUrl = "http://127.0.0.1:5180";

        /// <summary>
        /// Builds the server: it listens on <see cref="DefaultUrl"/> unless <c>--urls</c> (configuration key
        /// <c>urls</c>) names another address, and reads <c>Cloud.data.json</c> beside the program unless the
        /// configuration key <c>DataFile</c> names another file. Beside GraphQL it serves the token endpoint,
        /// DPS, the hub, blob storage, the telemetry sink and the /test routes (README).
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (builder.Configuration["urls"] is null)
            {
                builder.WebHost.UseUrls(DefaultUrl);
            }

            var dataFile = builder.Configuration["DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "Cloud.data.json");
            builder.Services.AddSingleton(Catalog.Load(dataFile));
            builder.Services.AddSingleton(Accounts.Load(dataFile)).AddSingleton<Tokens>().AddSingleton<Hub>().AddSingleton<Blobs>();
            builder.Services.AddSingleton<RequestLog>();
            builder.Services.AddHttpContextAccessor();
            builder.Services.AddSingleton<QueryResolver>().AddSingleton<HardwareProductResolver>().AddSingleton<ProductBuildResolver>()
                .AddSingleton<MutationResolver>().AddSingleton<TenantResolver>().AddSingleton<TenantAnalyticsResolver>();
            builder.Services.AddSingleton<CatalogImageResolver>();
            builder.Services.AddGraphQL(b => b.AddSchema(_ => Catalog.CreateSchema()).AddSystemTextJson());

            var app = builder.Build();
            var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Cloud");
            var requestLog = app.Services.GetRequiredService<RequestLog>();
            app.Use(async (context, next) =>
            {
                if (HttpMethods.IsPost(context.Request.Method) && context.Request.Path == "/graphql")
                {
                    var request = await ReadRequestAsync(context.Request);
                    requestLog.Add(request);
                    logger.LogInformation("GraphQL request for {Fields} with variables {Variables}", request.Fields, request.Variables);
                }
                await next();
            });
            app.MapHub();
            app.UseGraphQL("/graphql");
            app.MapAuth();
            app.MapBlobs();
            app.MapGet("/files/{productId}/{version}/{file}", (string productId, string version, string file, Catalog catalog) =>
            {
                if (catalog.FindArchive(productId, version, file) is null)
                {
                    return Results.NotFound();
                }
                requestLog.AddDownload($"{productId}/{version}/{file}");
                logger.LogInformation("Download of {File} of {ProductId} {Version}", file, productId, version);
                return Results.Bytes(ArchiveBytes(productId, version, file), "application/octet-stream", file);
            });
            // The pictures the catalog names, from images/ beside the program; each request is logged.
            app.MapGet("/images/{file}", (string file) =>
            {
                requestLog.AddDownload($"images/{file}");
                var path = Path.Combine(AppContext.BaseDirectory, "images", Path.GetFileName(file));
                return File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
            });
            return app;
        }

        /// <summary>The made-up content of an archive: a line naming it, the same on every download.</summary>
        public static byte[] ArchiveBytes(string productId, string version, string file) =>
            System.Text.Encoding.UTF8.GetBytes($"Stand-in archive {file} of {productId} {version}\n");

        private static async Task<CloudRequest> ReadRequestAsync(HttpRequest request)
        {
            string? authorization = request.Headers.Authorization.Count == 0 ? null : request.Headers.Authorization.ToString();
            request.EnableBuffering();
            try
            {
                using var body = await JsonDocument.ParseAsync(request.Body);
                var query = body.RootElement.TryGetProperty("query", out var q) && q.ValueKind == JsonValueKind.String ? q.GetString() : null;
                var variables = body.RootElement.TryGetProperty("variables", out var v) ? JsonSerializer.Serialize(v) : "null";
                return new CloudRequest(RootFields(query), variables, authorization, query ?? "");
            }
            catch (JsonException)
            {
                return new CloudRequest("", "null", authorization);
            }
            finally
            {
                request.Body.Position = 0;
            }
        }

        // The names of the fields the (first) operation selects at its root, comma-separated.
        private static string RootFields(string? query)
        {
            try
            {
                var operation = GraphQLParser.Parser.Parse(query).Definitions.OfType<GraphQLOperationDefinition>().FirstOrDefault();
                return string.Join(",", operation?.SelectionSet.Selections.OfType<GraphQLField>().Select(f => f.Name.StringValue) ?? []);
            }
            catch (GraphQLParser.Exceptions.GraphQLSyntaxErrorException)
            {
                return "";
            }
        }
    }
}
