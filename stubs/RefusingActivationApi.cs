// Stand-in for the Obvirex-i activation API (https://api.protect-net.example/v1/vpn-client/), a
// licence server that is not rebuilt here. It refuses every request, 403 with the code
// license_invalid, so no licence is ever accepted through it.
using System.Net;
using System.Text;

namespace Obvirex.Stubs;

public sealed class RefusingActivationApi : HttpMessageHandler
{
    public int Requests { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests++;
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden)
        {
            Content = new StringContent("{\"code\":\"license_invalid\"}", Encoding.UTF8, "application/json")
        });
    }
}
