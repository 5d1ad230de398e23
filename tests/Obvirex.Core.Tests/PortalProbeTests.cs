using System.Net;

namespace Obvirex.Core.Tests;

public sealed class PortalProbeTests
{
    const string State = "{\"csrf\":\"token\",\"peer\":{},\"events\":[],\"licenseConfigured\":true}";
    int logins;

    PortalProbe Portal(HttpStatusCode login, params (HttpStatusCode, string)[] states)
    {
        // Running out of queued answers makes Dequeue throw InvalidOperationException.
        var answers = new Queue<(HttpStatusCode, string)>(states);
        return new PortalProbe("portal-code", new HttpClient(new Respond(request =>
        {
            // Logins are counted and take no queued answer.
            if (request.RequestUri!.AbsolutePath == "/api/login") { logins++; return Respond.With(login, "{}"); }
            var (status, body) = answers.Dequeue();
            return Respond.With(status, body);
        })));
    }

    [Fact]
    public async Task PortalAnswersVerifyAndA401LogsInAgain()
    {
        // The 401 makes the second call false without logging in; only the third call logs in
        // again.
        using var probe = Portal(HttpStatusCode.OK, (HttpStatusCode.OK, State), (HttpStatusCode.Unauthorized, ""), (HttpStatusCode.OK, State));
        Assert.True(await probe.VerifyAsync(default));
        Assert.False(await probe.VerifyAsync(default));
        Assert.Equal(1, logins);
        Assert.True(await probe.VerifyAsync(default));
        Assert.Equal(2, logins);
    }

    [Theory]
    [InlineData(HttpStatusCode.Forbidden, State)]
    [InlineData(HttpStatusCode.OK, "{\"csrf\":\"token\",\"peer\":{},\"events\":[],\"licenseConfigured\":\"true\"}")]
    public async Task FailedLoginOrIncompleteStateDoesNotVerify(HttpStatusCode login, string state)
    {
        using var probe = Portal(login, (HttpStatusCode.OK, state));
        Assert.False(await probe.VerifyAsync(default));
    }
}
