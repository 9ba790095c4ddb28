// Stand-in for the cloud's device provisioning (DPS), IoT hub and telemetry sink, with their test routes (README).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cloud;

// A cloud-to-device message: delivered with a new lock token, redelivered once the lock ends uncompleted.
public class CloudMessage(string id, byte[] body, string contentType)
{
    public string Id { get; } = id;
    public byte[] Body { get; } = body;
    public string ContentType { get; } = contentType;
    public string? LockToken { get; set; }
    public DateTime LockedUntil { get; set; }
}

public record FileUpload(string DeviceId, string CorrelationId, string BlobName, bool? IsSuccess = null, int? StatusCode = null, string? StatusDescription = null);
public record TelemetryPost(string Path, JsonNode? Body);

/// <summary>What the hub keeps per device, the registrations, file uploads and telemetry.</summary>
public class Hub
{
    public static readonly TimeSpan LockTime = TimeSpan.FromSeconds(30);

    private readonly ConcurrentDictionary<string, Mailbox> mailboxes = new();
    private readonly List<string> registered = [];
    private readonly ConcurrentDictionary<string, FileUpload> pendingUploads = new();
    private readonly List<FileUpload> uploads = [];
    private readonly List<TelemetryPost> telemetry = [];

    public bool Offline { get; set; }

    public class Mailbox
    {
        public List<CloudMessage> Queue { get; } = [];
        public List<JsonNode?> Received { get; } = [];
        public List<string> Completed { get; } = [];
        public JsonObject Twin { get; } = [];
        // Completed and swapped for a new one whenever a message is queued.
        public TaskCompletionSource Queued { get; set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public Mailbox For(string deviceId) => mailboxes.GetOrAdd(deviceId, _ => new Mailbox());

    public void AddRegistered(string deviceId)
    {
        lock (registered)
        {
            if (!registered.Contains(deviceId))
            {
                registered.Add(deviceId);
            }
        }
    }

    public string[] Registered()
    {
        lock (registered)
        {
            return registered.ToArray();
        }
    }

    public string Enqueue(string deviceId, byte[] body, string contentType)
    {
        var mailbox = For(deviceId);
        var message = new CloudMessage(Guid.NewGuid().ToString(), body, contentType);
        lock (mailbox)
        {
            // The queue has no limit and its messages never expire, while IoT Hub keeps at most 50
            // messages per device and drops them once their time to live has passed.
            mailbox.Queue.Add(message);
            mailbox.Queued.TrySetResult();
            mailbox.Queued = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        return message.Id;
    }

    // The first message that is not locked, now locked by a new token; else null and what to wait for.
    public CloudMessage? TryReceive(string deviceId, out Task queued)
    {
        var mailbox = For(deviceId);
        lock (mailbox)
        {
            queued = mailbox.Queued.Task;
            // A message whose lock ran out is delivered again with no limit; IoT Hub stops after
            // the message's maximum delivery count.
            var message = mailbox.Queue.FirstOrDefault(m => m.LockToken is null || m.LockedUntil <= DateTime.UtcNow);
            if (message is not null)
            {
                message.LockToken = Guid.NewGuid().ToString("N");
                message.LockedUntil = DateTime.UtcNow + LockTime;
            }
            return message;
        }
    }

    public bool Complete(string deviceId, string lockToken)
    {
        var mailbox = For(deviceId);
        lock (mailbox)
        {
            var message = mailbox.Queue.FirstOrDefault(m => m.LockToken == lockToken);
            if (message is null)
            {
                return false;
            }
            mailbox.Queue.Remove(message);
            mailbox.Completed.Add(message.Id);
            return true;
        }
    }

    public FileUpload StartUpload(string deviceId, string blobName)
    {
        var upload = new FileUpload(deviceId, Guid.NewGuid().ToString(), blobName);
        pendingUploads[upload.CorrelationId] = upload;
        return upload;
    }

    public void FinishUpload(string deviceId, string correlationId, bool? isSuccess, int? statusCode, string? statusDescription)
    {
        var blobName = pendingUploads.TryRemove(correlationId, out var started) ? started.BlobName : "";
        lock (uploads)
        {
            uploads.Add(new FileUpload(deviceId, correlationId, blobName, isSuccess, statusCode, statusDescription));
        }
    }

    public FileUpload[] Uploads()
    {
        lock (uploads)
        {
            return uploads.ToArray();
        }
    }

    public void AddTelemetry(TelemetryPost post)
    {
        lock (telemetry)
        {
            telemetry.Add(post);
        }
    }

    public TelemetryPost[] Telemetry()
    {
        lock (telemetry)
        {
            return telemetry.ToArray();
        }
    }

    // Merges a reported-properties patch as the hub does: objects recursively, null removes a property.
    public static void Merge(JsonObject target, JsonObject patch)
    {
        foreach (var (name, value) in patch.ToArray())
        {
            if (value is null)
            {
                target.Remove(name);
            }
            else if (value is JsonObject child && target[name] is JsonObject existing)
            {
                Merge(existing, child);
            }
            else
            {
                target[name] = value.DeepClone();
            }
        }
    }

    // A message or post body: its JSON when it is JSON, else its UTF-8 text.
    public static JsonNode? Parse(byte[] body)
    {
        try
        {
            return JsonNode.Parse(body);
        }
        catch (JsonException)
        {
            return JsonValue.Create(Encoding.UTF8.GetString(body));
        }
    }
}

/// <summary>
/// SAS tokens of DPS and the hub: <c>SharedAccessSignature sr={ENC(resource)}&amp;sig={ENC(sig)}&amp;se={expiry}</c>, where sig is
/// base64(HMACSHA256(device key, ENC(lower-case resource) + "\n" + expiry)).
/// </summary>
public static class Sas
{
    private const string Prefix = "SharedAccessSignature ";

    public static string Sign(string resource, string expiry, string deviceKey)
    {
        using var hmac = new HMACSHA256(Convert.FromBase64String(deviceKey));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(Uri.EscapeDataString(resource.ToLowerInvariant()) + "\n" + expiry)));
    }

    // True when the header names this resource, has not expired and is signed with the device's key.
    public static bool IsValid(string? header, string resource, string deviceKey)
    {
        if (header is null || !header.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }
        var fields = header[Prefix.Length..].Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
            .DistinctBy(p => p[0]).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        return fields.TryGetValue("sr", out var sr) && string.Equals(sr, resource, StringComparison.OrdinalIgnoreCase)
            && fields.TryGetValue("se", out var se) && long.TryParse(se, out var expiry) && expiry > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            && fields.TryGetValue("sig", out var sig)
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Sign(resource, se, deviceKey)), Encoding.UTF8.GetBytes(sig));
    }
}

public static class HubRoutes
{
    private const int MaxWaitSeconds = 20;

    /// <summary>Maps DPS, the hub's /devices routes, the telemetry sink and their /test routes.</summary>
    public static void MapHub(this WebApplication app)
    {
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Cloud");
        var accounts = app.Services.GetRequiredService<Accounts>();
        var hub = app.Services.GetRequiredService<Hub>();

        // While the hub is offline every /devices request answers 503.
        app.Use(async (context, next) =>
        {
            if (hub.Offline && context.Request.Path.StartsWithSegments("/devices"))
            {
                logger.LogInformation("Hub offline: {Method} {Path} answered 503", context.Request.Method, context.Request.Path.Value);
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                return;
            }
            await next();
        });

        // The device when the request's SAS token is signed with its key for {hub}/devices/{id}, else null.
        IssuedDevice? Authorized(HttpContext context, string id)
        {
            var device = accounts.FindDevice(id);
            return device is not null && Sas.IsValid(context.Request.Headers.Authorization.ToString(), $"{context.Request.Host}/devices/{id}", device.DeviceKey)
                ? device : null;
        }

        // Answers at once with the assignment, flat, where DPS answers 202 with an operation id
        // and the device polls the operation until it leaves assigning.
        app.MapPut("/{idScope}/registrations/{registrationId}/register", (HttpContext context, string idScope, string registrationId) =>
        {
            var device = accounts.FindDevice(registrationId);
            if (!string.Equals(idScope, accounts.IdScope, StringComparison.OrdinalIgnoreCase) || device is null)
            {
                logger.LogInformation("DPS registration of {RegistrationId} in {IdScope}: unknown", registrationId, idScope);
                return Results.NotFound();
            }
            if (!Sas.IsValid(context.Request.Headers.Authorization.ToString(), $"{idScope}/registrations/{registrationId}", device.DeviceKey))
            {
                logger.LogInformation("DPS registration of {RegistrationId}: bad SAS token", registrationId);
                return Results.Unauthorized();
            }
            hub.AddRegistered(device.DeviceId);
            var assignedHub = context.Request.Host.Value;
            logger.LogInformation("DPS registration of {RegistrationId}: assigned to {Hub}", registrationId, assignedHub);
            return Results.Json(new { registrationId, deviceId = device.DeviceId, assignedHub, status = "assigned" });
        });

        app.MapPost("/devices/{id}/messages/events", async (HttpContext context, string id) =>
        {
            if (Authorized(context, id) is null)
            {
                return Results.Unauthorized();
            }
            var body = await ReadBodyAsync(context.Request);
            var mailbox = hub.For(id);
            lock (mailbox)
            {
                mailbox.Received.Add(Hub.Parse(body));
            }
            logger.LogInformation("Hub: message from {DeviceId} ({Bytes} bytes, {ContentType})", id, body.Length, context.Request.ContentType);
            return Results.NoContent();
        });

        // Long poll: holds the request until a message can be delivered or the wait (at most 20 s) ends.
        app.MapGet("/devices/{id}/messages/devicebound", async (HttpContext context, string id, int? timeout) =>
        {
            if (Authorized(context, id) is null)
            {
                return Results.Unauthorized();
            }
            var deadline = DateTime.UtcNow.AddSeconds(Math.Clamp(timeout ?? MaxWaitSeconds, 0, MaxWaitSeconds));
            while (!context.RequestAborted.IsCancellationRequested && !hub.Offline)
            {
                if (hub.TryReceive(id, out var queued) is { } message)
                {
                    logger.LogInformation("Hub: message {MessageId} to {DeviceId}", message.Id, id);
                    context.Response.Headers.ETag = $"\"{message.LockToken}\"";
                    context.Response.Headers["iothub-messageid"] = message.Id;
                    return Results.Bytes(message.Body, message.ContentType);
                }
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    break;
                }
                // Wakes for a queued message, and each second for a lock that ran out or the hub going offline.
                await Task.WhenAny(queued, Task.Delay(left < TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1), context.RequestAborted));
            }
            return hub.Offline ? Results.StatusCode(StatusCodes.Status503ServiceUnavailable) : Results.NoContent();
        });

        app.MapDelete("/devices/{id}/messages/devicebound/{lockToken}", (HttpContext context, string id, string lockToken) =>
        {
            if (Authorized(context, id) is null)
            {
                return Results.Unauthorized();
            }
            var completed = hub.Complete(id, lockToken.Trim('"'));
            logger.LogInformation("Hub: {DeviceId} completes lock {LockToken}: {Result}", id, lockToken, completed ? "done" : "unknown");
            return completed ? Results.NoContent() : Results.StatusCode(StatusCodes.Status412PreconditionFailed);
        });

        app.MapMethods("/devices/{id}/twin/properties/reported", ["PATCH"], async (HttpContext context, string id) =>
        {
            if (Authorized(context, id) is null)
            {
                return Results.Unauthorized();
            }
            if (Hub.Parse(await ReadBodyAsync(context.Request)) is not JsonObject patch)
            {
                return Results.BadRequest();
            }
            var mailbox = hub.For(id);
            lock (mailbox)
            {
                Hub.Merge(mailbox.Twin, patch);
            }
            logger.LogInformation("Hub: {DeviceId} reports {Properties}", id, string.Join(",", patch.Select(p => p.Key)));
            return Results.NoContent();
        });

        app.MapPost("/devices/{id}/files", (HttpContext context, string id, FileUploadRequest request) =>
        {
            if (Authorized(context, id) is null)
            {
                return Results.Unauthorized();
            }
            var blobName = $"{id}/{request.BlobName}";
            var upload = hub.StartUpload(id, blobName);
            logger.LogInformation("Hub: {DeviceId} asks to upload {BlobName}", id, blobName);
            return Results.Json(new
            {
                correlationId = upload.CorrelationId,
                hostName = $"{context.Request.Host}/{Blobs.Account}",
                containerName = Blobs.Container,
                blobName,
                sasToken = context.RequestServices.GetRequiredService<Blobs>().IssueSas(Blobs.Container, blobName)
            });
        });

        app.MapPost("/devices/{id}/files/notifications", (HttpContext context, string id, FileUploadNotification notification) =>
        {
            if (Authorized(context, id) is null)
            {
                return Results.Unauthorized();
            }
            hub.FinishUpload(id, notification.CorrelationId, notification.IsSuccess, notification.StatusCode, notification.StatusDescription);
            logger.LogInformation("Hub: {DeviceId} finished upload {CorrelationId}: {StatusCode} {StatusDescription}",
                id, notification.CorrelationId, notification.StatusCode, notification.StatusDescription);
            return Results.NoContent();
        });

        app.MapPost("/telemetry/{**path}", async (HttpContext context, string? path) =>
        {
            var body = await ReadBodyAsync(context.Request);
            hub.AddTelemetry(new TelemetryPost(path ?? "", Hub.Parse(body)));
            logger.LogInformation("Telemetry to {Path} ({Bytes} bytes)", path, body.Length);
            return Results.Ok();
        });

        app.MapPost("/test/devices/{id}/c2d", async (HttpContext context, string id) =>
        {
            var body = await ReadBodyAsync(context.Request);
            try
            {
                using var _ = JsonDocument.Parse(body);
            }
            catch (JsonException)
            {
                return Results.BadRequest();
            }
            var messageId = hub.Enqueue(id, body, "application/json");
            logger.LogInformation("Test: message {MessageId} queued for {DeviceId}", messageId, id);
            return Results.Json(new { messageId });
        });
        app.MapGet("/test/devices/{id}/d2c", (string id) => Snapshot(hub.For(id), m => new JsonArray(m.Received.Select(n => n?.DeepClone()).ToArray())));
        app.MapGet("/test/devices/{id}/twin", (string id) => Snapshot(hub.For(id), m => m.Twin.DeepClone()));
        app.MapGet("/test/devices/{id}/completed", (string id) => Snapshot(hub.For(id), m => m.Completed.ToArray()));
        app.MapGet("/test/devices", () => hub.Registered());
        app.MapGet("/test/uploads", () => hub.Uploads());
        app.MapGet("/test/telemetry", () => hub.Telemetry());
        app.MapPost("/test/hub/offline", () => SetOffline(true));
        app.MapPost("/test/hub/online", () => SetOffline(false));

        IResult SetOffline(bool offline)
        {
            hub.Offline = offline;
            logger.LogInformation("Test: hub {State}", offline ? "offline" : "online");
            return Results.NoContent();
        }
    }

    private static IResult Snapshot<T>(Hub.Mailbox mailbox, Func<Hub.Mailbox, T> read)
    {
        lock (mailbox)
        {
            return Results.Json(read(mailbox));
        }
    }

    public static async Task<byte[]> ReadBodyAsync(HttpRequest request)
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }
}

public record FileUploadRequest(string BlobName);
public record FileUploadNotification(string CorrelationId, bool? IsSuccess, int? StatusCode, string? StatusDescription);
