using System.Net;
using Obvirex.Core;

namespace Obvirex.Core.Tests;

// ITunnel and ISecureStore are Windows code in the program; these keep their state in memory.
sealed class MemoryStore : ISecureStore
{
    /// <summary>
    /// Public so tests can seed and inspect entries directly.
    /// </summary>
    public Dictionary<string, string> Values { get; } = new();
    /// <summary>
    /// An unknown account reads as null.
    /// </summary>
    public string? Read(string account) => Values.GetValueOrDefault(account);
    public void Save(string account, string value) => Values[account] = value;
    public void Remove(string account) => Values.Remove(account);
}

/// <summary>
/// stops decides only IsStopped; StopAsync is counted either way.
/// </summary>
sealed class MemoryTunnel(bool stops = true) : ITunnel
{
    public int Checks, Starts, Stops;
    public Task CheckRequirementsAsync(CancellationToken ct) { Checks++; return Task.CompletedTask; }
    public Task StartAsync(VpnConfiguration configuration, IPAddress endpoint, CancellationToken ct) { Starts++; return Task.CompletedTask; }
    public Task StopAsync(CancellationToken ct) { Stops++; return Task.CompletedTask; }
    /// <summary>
    /// Never reports a running tunnel.
    /// </summary>
    public Task<bool> IsRunningAsync(CancellationToken ct) => Task.FromResult(false);
    public bool IsStopped() => stops;
}

// Plays a server: each request gets what the test's function answers.
sealed class Respond(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// answer runs once per request, so a queue-backed function replies in order.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        Task.FromResult(answer(request));
    public static HttpResponseMessage With(HttpStatusCode status, string body) => new(status) { Content = new StringContent(body) };
}
