/*
 * Contracts shared by the core: connection phases, secure storage keyed by account name, a
 * disposable probe that verifies traffic, and a tunnel that checks its requirements, starts from a
 * parsed configuration and resolved endpoint, stops and reports state.
 */
using System.Net;

namespace Obvirex.Core;

public enum ConnectionPhase { Disconnected, Activating, Starting, Verifying, Protected, Disconnecting, Failed }
public interface ISecureStore
{
    string? Read(string account);
    void Save(string account, string value);
    void Remove(string account);
}
public interface IConnectionProbe : IDisposable
{
    Task<bool> VerifyAsync(CancellationToken cancellationToken);
}
public interface ITunnel
{
    Task CheckRequirementsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The endpoint is passed separately because the configuration itself names the gateway by
    /// hostname.
    /// </summary>
    Task StartAsync(VpnConfiguration configuration, IPAddress endpoint, CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
    Task<bool> IsRunningAsync(CancellationToken cancellationToken);
    bool IsStopped();
}
