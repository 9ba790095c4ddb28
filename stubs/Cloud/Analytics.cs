// Stand-in for the cloud's call analytics: each app's call seconds per day of the asked time range, from the tenant's data (README).
using System.Globalization;
using GraphQL;

namespace Cloud;

public static class Analytics
{
    // The tenant query; Catalog.CreateSchema adds it to the catalog's types.
    public const string Sdl = """
        extend type Query {
            tenant(id: ID!): Tenant
        }

        type Tenant { id: ID! analytics: TenantAnalytics }
        type TenantAnalytics { callDuration(timeRange: TimeRange!, increment: TimeIncrement, filterCurrentUser: Boolean): CallDuration }
        type CallDuration { byApp: [AppCallDuration] }
        type AppCallDuration { appName: String timeSeries: [CallDurationPoint] totalSeconds: Int }
        type CallDurationPoint { totalSeconds: Int datetime: String }

        input TimeRange { start: String! end: String! }
        enum TimeIncrement { DAY }
        """;
}

public record TenantRef(string Id);
public record AppCallDuration(string AppName, List<CallDurationPoint> TimeSeries, long TotalSeconds);
public record CallDurationPoint(long TotalSeconds, string Datetime);
public record CallDuration(List<AppCallDuration> ByApp);

public class TimeRange
{
    public string Start { get; set; } = "";
    public string End { get; set; } = "";
}

[GraphQLMetadata("Tenant")]
public class TenantResolver
{
    public TenantRef Analytics([FromSource] TenantRef tenant) => tenant;
}

// Only a JWT of this server whose tid is the asked tenant may read its analytics.
[GraphQLMetadata("TenantAnalytics")]
public class TenantAnalyticsResolver(Accounts accounts, Tokens tokens, IHttpContextAccessor http)
{
    // One point per day that starts within the range, each with the app's daily seconds of the data file.
    public CallDuration CallDuration([FromSource] TenantRef tenant, TimeRange timeRange, string? increment, bool? filterCurrentUser)
    {
        var principal = tokens.Validate(Tokens.Bearer(http.HttpContext), out var error);
        if (principal is null || principal.FindFirst("tid")?.Value != tenant.Id)
        {
            throw new ExecutionError(principal is null ? error : $"Not a JWT of tenant {tenant.Id}");
        }
        var start = DateTime.Parse(timeRange.Start, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        var end = DateTime.Parse(timeRange.End, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        var days = new List<DateTime>();
        for (var day = start.Date < start ? start.Date.AddDays(1) : start.Date; day <= end; day = day.AddDays(1))
        {
            days.Add(day);
        }
        var perDay = accounts.FindTenantById(tenant.Id)?.DailyCallSeconds ?? [];
        return new CallDuration(perDay.Select(app => new AppCallDuration(app.Key,
            days.Select(day => new CallDurationPoint(app.Value, day.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))).ToList(),
            app.Value * days.Count)).ToList());
    }
}
