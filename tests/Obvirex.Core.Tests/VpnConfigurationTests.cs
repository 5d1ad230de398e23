using System.Net;

namespace Obvirex.Core.Tests;

public sealed class VpnConfigurationTests
{
    static readonly string Key = Convert.ToBase64String(new byte[32]);
    const string Code = "Portal_Code-0123456789abcdefghij";
    static readonly string Profile = $"""
        [Interface]
        PrivateKey = {Key}
        Address = 10.77.0.5/32, fd77:7974:7461::5/128
        DNS = 10.77.0.1
        MTU = 1380
        # Codigo de acceso al portal: {Code}

        [Peer]
        PublicKey = {Key}
        PresharedKey = {Key}
        Endpoint = vpn.securenet.example:51820
        AllowedIPs = 0.0.0.0/0, ::/0
        PersistentKeepalive = 25
        """;

    [Fact]
    public void ValidProfileGoesToTheTunnelWithTheResolvedGateway()
    {
        // CRLF input is accepted, and ForTunnel writes "\n" line ends.
        var configuration = VpnConfiguration.Parse(Profile.Replace("\n", "\r\n"));
        Assert.Equal(Code, configuration.PortalCode);
        // The host is replaced by the given address and the port is kept; IPv6 goes in brackets.
        Assert.Contains("\nEndpoint = 203.0.113.7:51820\n", configuration.ForTunnel(IPAddress.Parse("203.0.113.7")));
        Assert.Contains("\nEndpoint = [2001:db8::7]:51820\n", configuration.ForTunnel(IPAddress.Parse("2001:db8::7")));
        // A loopback gateway is rejected.
        Assert.Equal("configuration_invalid", Assert.Throws<ObvirexException>(() => configuration.ForTunnel(IPAddress.Loopback)).Code);
    }

    [Theory]
    [InlineData("vpn.securenet.example:51820", "vpn.example:51820")]
    [InlineData("MTU = 1380", "MTU = 1380\nTable = off")]
    [InlineData("[Peer]", "[Interface]")]
    [InlineData("DNS = 10.77.0.1", "DNS 10.77.0.1")]
    [InlineData("10.77.0.5/32", "10.77.0.1/32")]
    [InlineData("PresharedKey = ", "PresharedKey = AAAA")]
    [InlineData(Code, "short")]
    [InlineData("MTU", "MTÜ")]
    public void ProfileOutsideTheRulesIsRejected(string part, string replacement)
    {
        var error = Assert.Throws<ObvirexException>(() => VpnConfiguration.Parse(Profile.Replace(part, replacement)));
        Assert.Equal("configuration_invalid", error.Code);
    }
}
