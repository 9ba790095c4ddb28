// Stand-in for the cloud's blob storage (path-style account "lensblob"), for the hub's file uploads (README).
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Cloud;

/// <summary>
/// Block blobs by "container/blob", written with the SAS tokens the hub issues: a SAS signs the container, the
/// blob and its expiry with a key the server makes at start.
/// </summary>
public class Blobs
{
    public const string Account = "lensblob";
    public const string Container = "logs";
    private const string TimeFormat = "yyyy-MM-ddTHH:mm:ssZ";

    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);
    private readonly Dictionary<string, byte[]> blobs = [];
    private readonly Dictionary<string, Dictionary<string, byte[]>> staged = [];

    // The query part of a blob URI that lets its holder create and write that one blob for an hour.
    public string IssueSas(string container, string blob)
    {
        var expiry = DateTime.UtcNow.AddHours(1).ToString(TimeFormat, System.Globalization.CultureInfo.InvariantCulture);
        return $"?sv=2021-08-06&sr=b&sp=cw&se={Uri.EscapeDataString(expiry)}&sig={Uri.EscapeDataString(Sign(container, blob, expiry))}";
    }

    public bool IsValid(string container, string blob, string? expiry, string? sig)
    {
        // Only the expiry and the signature are checked here. The sv, sr and sp fields that
        // IssueSas writes are neither signed nor enforced, and the signature covers only
        // container/blob and expiry under this server's own key, not Azure Storage's
        // string-to-sign with the account key. Azure Storage also enforces the permissions in sp,
        // so a SAS from real Azure never validates here.
        if (!DateTimeOffset.TryParse(expiry, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var se)
            || se <= DateTimeOffset.UtcNow || sig is null)
        {
            return false;
        }
        var expected = Sign(container, blob, se.UtcDateTime.ToString(TimeFormat, System.Globalization.CultureInfo.InvariantCulture));
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(sig));
    }

    public void Put(string name, byte[] content)
    {
        lock (blobs)
        {
            blobs[name] = content;
            staged.Remove(name);
        }
    }

    public void StageBlock(string name, string blockId, byte[] content)
    {
        lock (blobs)
        {
            if (!staged.TryGetValue(name, out var blocks))
            {
                staged[name] = blocks = [];
            }
            blocks[blockId] = content;
        }
    }

    // Commits the blob as the listed staged blocks in order (Latest, Committed and Uncommitted alike: committed
    // blocks are not kept); false when one is missing.
    public bool CommitBlocks(string name, IEnumerable<string> blockIds)
    {
        lock (blobs)
        {
            var blocks = staged.GetValueOrDefault(name) ?? [];
            var parts = new List<byte[]>();
            foreach (var id in blockIds)
            {
                if (!blocks.TryGetValue(id, out var block))
                {
                    return false;
                }
                parts.Add(block);
            }
            blobs[name] = parts.SelectMany(p => p).ToArray();
            staged.Remove(name);
            return true;
        }
    }

    public (string Name, int Size)[] List()
    {
        lock (blobs)
        {
            return blobs.Select(b => (b.Key, b.Value.Length)).ToArray();
        }
    }

    public byte[]? Find(string name)
    {
        lock (blobs)
        {
            return blobs.GetValueOrDefault(name);
        }
    }

    private string Sign(string container, string blob, string expiry)
    {
        using var hmac = new HMACSHA256(key);
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{container}/{blob}\n{expiry}")));
    }
}

public static class BlobRoutes
{

    /// <summary>
    /// Maps Put Blob, Put Block and Put Block List under /lensblob (answered as Azure.Storage.Blobs expects), and
    /// the /test/blobs routes.
    /// </summary>
    public static void MapBlobs(this WebApplication app)
    {
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Cloud");
        var store = app.Services.GetRequiredService<Blobs>();

        app.MapPut($"/{Blobs.Account}/{{container}}/{{**blob}}", async (HttpContext context, string container, string blob) =>
        {
            var request = context.Request;
            var response = context.Response;
            response.Headers["x-ms-request-id"] = Guid.NewGuid().ToString();
            response.Headers["x-ms-version"] = request.Headers["x-ms-version"].Count > 0 ? request.Headers["x-ms-version"].ToString() : "2021-08-06";
            if (request.Headers["x-ms-client-request-id"].Count > 0)
            {
                response.Headers["x-ms-client-request-id"] = request.Headers["x-ms-client-request-id"].ToString();
            }
            var name = $"{container}/{blob}";
            var comp = request.Query["comp"].ToString();
            if (!store.IsValid(container, blob, request.Query["se"], request.Query["sig"]))
            {
                logger.LogInformation("Blob: {Operation} of {Name} refused: bad SAS", comp == "" ? "put" : comp, name);
                return Error(response, 403, "AuthenticationFailed", "Server failed to authenticate the request. The SAS token is not one the hub issued for this blob.");
            }
            var body = await HubRoutes.ReadBodyAsync(request);
            // The CRC64 header is copied from the request, while Azure Storage computes the value
            // from the body it received.
            if (request.Headers["x-ms-content-crc64"].Count > 0)
            {
                response.Headers["x-ms-content-crc64"] = request.Headers["x-ms-content-crc64"].ToString();
            }
            switch (comp)
            {
                case "block":
                    store.StageBlock(name, request.Query["blockid"].ToString(), body);
                    logger.LogInformation("Blob: block {BlockId} of {Name} ({Bytes} bytes)", request.Query["blockid"].ToString(), name, body.Length);
                    response.Headers.ContentMD5 = Convert.ToBase64String(MD5.HashData(body));
                    break;
                case "blocklist":
                    List<string> ids;
                    try
                    {
                        ids = XDocument.Load(new MemoryStream(body)).Root?.Elements().Select(e => e.Value).ToList() ?? [];
                    }
                    catch (System.Xml.XmlException)
                    {
                        return Error(response, 400, "InvalidXmlDocument", "XML specified is not syntactically valid.");
                    }
                    if (!store.CommitBlocks(name, ids))
                    {
                        return Error(response, 400, "InvalidBlockList", "The specified block list is invalid.");
                    }
                    logger.LogInformation("Blob: {Name} committed from {Count} blocks", name, ids.Count);
                    SetBlobHeaders(response);
                    break;
                case "":
                    if (request.Headers["x-ms-blob-type"] != "BlockBlob")
                    {
                        return Error(response, 400, "InvalidHeaderValue", "The value for the header x-ms-blob-type is not BlockBlob.");
                    }
                    store.Put(name, body);
                    logger.LogInformation("Blob: {Name} put ({Bytes} bytes)", name, body.Length);
                    response.Headers.ContentMD5 = Convert.ToBase64String(MD5.HashData(body));
                    SetBlobHeaders(response);
                    break;
                default:
                    return Error(response, 400, "InvalidQueryParameterValue", $"comp={comp} is not served here.");
            }
            response.Headers["x-ms-request-server-encrypted"] = "true";
            return Results.StatusCode(StatusCodes.Status201Created);
        });

        app.MapGet("/test/blobs", () => store.List().Select(b => new { name = b.Name, size = b.Size }));
        app.MapGet("/test/blobs/{**name}", (string name) =>
            store.Find(name) is { } content ? Results.Bytes(content, "application/octet-stream") : Results.NotFound());
    }

    private static void SetBlobHeaders(HttpResponse response)
    {
        response.Headers.ETag = $"\"0x{DateTime.UtcNow.Ticks:X}\"";
        response.Headers.LastModified = DateTimeOffset.UtcNow.ToString("R");
    }

    // An error as the storage service writes it: XML and the x-ms-error-code header.
    private static IResult Error(HttpResponse response, int status, string code, string message)
    {
        response.Headers["x-ms-error-code"] = code;
        var xml = new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("Error", new XElement("Code", code), new XElement("Message", message)));
        return Results.Text(xml.Declaration + xml.ToString(SaveOptions.DisableFormatting), "application/xml", Encoding.UTF8, status);
    }
}
