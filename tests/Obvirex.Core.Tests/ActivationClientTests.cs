using System.Net;

namespace Obvirex.Core.Tests;

public sealed class ActivationClientTests
{
    /// <summary>
    /// error_code is written as JSON null when no error is given, so Job("failed") is a failed job
    /// with no code of its own.
    /// </summary>
    static string Job(string status, string? error = null) =>
        $"{{\"data\":{{\"id\":\"{Guid.NewGuid()}\",\"profile_id\":\"p-1\",\"action\":\"create\",\"status\":\"{status}\",\"error_code\":{(error is null ? "null" : $"\"{error}\"")}}}}}";

    public static TheoryData<HttpStatusCode, string, string> Refusals => new()
    {
        { HttpStatusCode.UnprocessableEntity, "{}", "platform_not_available" },
        { HttpStatusCode.ServiceUnavailable, "{}", "unavailable" },
        { HttpStatusCode.UnprocessableEntity, "{\"code\":\"device_limit\"}", "device_limit" },
        { HttpStatusCode.OK, new string(' ', 32 * 1024 + 1), "invalid_response" },
        { HttpStatusCode.OK, "<html>", "invalid_response" },
        { HttpStatusCode.BadGateway, "<html>", "unavailable" },
        { HttpStatusCode.OK, Job("expired"), "expired" },
        { HttpStatusCode.OK, Job("failed", "profile_suspended"), "profile_suspended" },
        { HttpStatusCode.OK, Job("failed"), "unavailable" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task RefusedActivationGivesItsCode(HttpStatusCode status, string body, string code)
    {
        var store = new MemoryStore();
        var client = new ActivationClient(new HttpClient(new Respond(_ => Respond.With(status, body))), store);
        var error = await Assert.ThrowsAsync<ObvirexException>(() => client.ActivateAsync("OBVX-2026-TEST-0001", new DeviceIdentity(), "PC-01", default));
        Assert.Equal(code, error.Code);
    }
}
