using Obvirex.Stubs;

namespace Obvirex.Core.Tests;

public sealed class ConnectionControllerTests
{
    const string License = "OBVX-2026-TEST-0001";
    readonly MemoryStore store = new();
    /// <summary>
    /// xUnit builds a new instance for each test, so store and api.Requests start empty every time.
    /// </summary>
    readonly RefusingActivationApi api = new();

    ConnectionController Controller(MemoryTunnel tunnel) =>
        new(store, new ActivationClient(new HttpClient(api), store), tunnel);

    [Fact]
    public async Task ConnectEndsAtTheRefusedLicenceAndKeepsTheDevice()
    {
        var tunnel = new MemoryTunnel();
        var controller = Controller(tunnel);
        var error = await Assert.ThrowsAsync<ObvirexException>(() => controller.ConnectAsync($" {License} ", "PC-01"));
        Assert.Equal("license_invalid", error.Code);
        Assert.Equal(new ConnectionStatus(ConnectionPhase.Failed, "La licencia no es valida o esta desactivada."), controller.Status);
        // One stop for a leftover tunnel before activation, one after the failure.
        Assert.Equal((1, 2, 0), (tunnel.Checks, tunnel.Stops, tunnel.Starts));
        var key = "device-" + Credentials.Digest(License);
        var identity = store.Values[key];
        await Assert.ThrowsAsync<ObvirexException>(() => controller.ConnectAsync(License, "PC-01"));
        // The second attempt reuses the identity kept from the refused one instead of making a new
        // one.
        Assert.Equal(identity, store.Values[key]);
        // A refused licence is never saved.
        Assert.False(store.Values.ContainsKey("license"));
        Assert.Equal(2, api.Requests);
    }

    [Theory]
    [InlineData("   ", "license_invalid")]
    [InlineData("OBVX 2026-TEST-0001", "license_invalid")]
    [InlineData(License, "credentials_corrupt")]
    public async Task BadLicenceOrStoredIdentityFailsBeforeTheApi(string license, string code)
    {
        // This stored identity with secret "abc" makes the valid licence fail as
        // credentials_corrupt before any request.
        store.Save("device-" + Credentials.Digest(License), "{\"Id\":\"" + Guid.NewGuid() + "\",\"Secret\":\"abc\"}");
        var tunnel = new MemoryTunnel();
        var error = await Assert.ThrowsAsync<ObvirexException>(() => Controller(tunnel).ConnectAsync(license, "PC-01"));
        Assert.Equal(code, error.Code);
        Assert.Equal(0, api.Requests);
        Assert.Equal(0, tunnel.Starts);
        // Only a malformed licence is proven to stop before the tunnel check.
        if (code == "license_invalid") Assert.Equal(0, tunnel.Checks);
    }

    [Fact]
    public async Task UpdateIsReservedOnlyAfterAConfirmedStop()
    {
        var tunnel = new MemoryTunnel();
        var controller = Controller(tunnel);
        // No stop has been confirmed yet, so the reservation is refused.
        Assert.False(controller.TryReserveUpdateInstallation());
        await controller.DisconnectAsync();
        Assert.True(controller.TryReserveUpdateInstallation());
        // While an update is reserved, connecting returns without checking the tunnel or calling
        // the API.
        await controller.ConnectAsync(License, "PC-01");
        Assert.Equal((0, 0), (tunnel.Checks, api.Requests));
        Assert.True(controller.UpdateInstallationInProgress);
        await controller.CancelUpdateInstallationAsync();
        Assert.False(controller.UpdateInstallationInProgress);
        Assert.Equal(new ConnectionStatus(ConnectionPhase.Disconnected, "Sin conexion"), controller.Status);
    }

    [Fact]
    public async Task UnconfirmedStopFailsAndBlocksUpdates()
    {
        // stops: false makes IsStopped report false, so the stop is never confirmed.
        var controller = Controller(new MemoryTunnel(stops: false));
        var error = await Assert.ThrowsAsync<ObvirexException>(controller.DisconnectAsync);
        Assert.Equal("tunnel_stop_failed", error.Code);
        Assert.Equal(ConnectionPhase.Failed, controller.Status.Phase);
        Assert.False(controller.TryReserveUpdateInstallation());
    }
}
