using System.Reflection;
using ProcurementMaui.Services;

namespace ProcurementMaui.Tests;

public class ApiClientTests
{
    /// <summary>AppSettings keeps the address in MAUI Preferences, which a platform installs; here a
    /// dictionary stands in for them.</summary>
    sealed class MemoryPreferences : IPreferences
    {
        readonly Dictionary<string, object?> _values = new();
        public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey(key);
        public void Remove(string key, string? sharedName = null) => _values.Remove(key);
        public void Clear(string? sharedName = null) => _values.Clear();
        public void Set<T>(string key, T value, string? sharedName = null) => _values[key] = value;
        public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
            _values.TryGetValue(key, out var v) ? (T)v! : defaultValue;
    }

    static ApiClient Client(StandIn server, string? token)
    {
        // Each client installs a new MemoryPreferences through Preferences' non-public static
        // SetDefault, so no address stored by an earlier test carries over. If that method is
        // renamed, GetMethod gives null and the call throws before any request is made.
        typeof(Preferences).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [new MemoryPreferences()]);
        return new ApiClient(new HttpClient(), new AppSettings { ApiBaseUrl = server.Url }) { BearerToken = token };
    }

    [Fact]
    public async Task A_refused_request_reaches_the_caller_as_ApiException_with_the_servers_message()
    {
        await using var server = await StandIn.StartAsync();

        var error = await Assert.ThrowsAsync<ApiException>(() => Client(server, "not-signed-in").FlagsAsync());

        Assert.Equal(401, error.StatusCode);
        Assert.Equal("Sign in again", error.Message);
    }

    [Fact]
    public async Task A_request_body_and_its_reply_cross_in_snake_case()
    {
        await using var server = await StandIn.StartAsync("--token", "t");

        // The server reads opportunity_id and assessment_md only, and answers in snake_case.
        var meta = await Client(server, "t").UpdateBidMetaAsync(new { OpportunityId = "cb-2291", AssessmentMd = "Fits our fleet tools.", stage = "drafting" });

        Assert.Equal("cb-2291", meta.OpportunityId);
        Assert.Equal("drafting", meta.Stage);
        Assert.Equal("Fits our fleet tools.", meta.AssessmentMd);
    }
}
