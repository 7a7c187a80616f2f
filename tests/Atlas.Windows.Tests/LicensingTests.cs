/*
 * Tests licence configuration, the licence service and the Gumroad provider. The service runs
 * against a scripted fake provider: each call records the id it carried, and the call count picks
 * the next scripted answer. TempStore gives every test its own registration file. The tests drive
 * ActivateAsync, RefreshAsync and RetryAsync, then read Snapshot, the stored record and the
 * provider's request list. The Gumroad provider is checked against a local HttpListener that plays
 * back fixed HTTP answers.
 */
#pragma warning disable xUnit1051 // the calls are short and local; cancellation is not threaded through
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Atlas.Windows.Licensing;
using Atlas.Windows.Licensing.Gumroad;
using Xunit;

namespace Atlas.Windows.Tests;

public class LicensingTests
{
    static readonly string Shipped = Path.Combine(AppContext.BaseDirectory, "license-product.json");

    /// <summary>A provider answering from a script; each call takes the next answer.</summary>
    sealed class Scripted(params Func<ProviderResult>[] answers) : ILicenseProvider
    {
        /// <summary>
        /// Call ids in call order. The count also indexes the script, so the nth call gets the nth
        /// answer; a call past the script's end throws IndexOutOfRangeException.
        /// </summary>
        public readonly List<string?> Requests = [];
        /// <summary>
        /// Only the first flag is set by default. One test sets all four to false and expects
        /// activation to be refused as Unsupported.
        /// </summary>
        public ProviderCapabilities Capabilities { get; init; } = new(true, false, false, false);
        public string Id => "test";
        public string ProductId => "atlas";
        public Uri PurchaseUri => new("https://store.example/");
        /// <summary>
        /// The id is added before indexing, so Count - 1 is the current call's zero-based slot. The
        /// answer runs before Task.FromResult, so a throwing answer throws out of the call itself
        /// rather than returning a faulted task, and it is still counted.
        /// </summary>
        Task<ProviderResult> Next(string? id) { Requests.Add(id); return Task.FromResult(answers[Requests.Count - 1]()); }
        /// <summary>
        /// Each operation records a different request field, so a test can compare what repeated
        /// calls sent.
        /// </summary>
        public Task<ProviderResult> ActivateAsync(ActivationRequest request, CancellationToken token) => Next(request.RequestId);
        public Task<ProviderResult> RestoreAsync(RegistrationRequest request, CancellationToken token) => Next(request.PendingRequestId);
        public Task<ProviderResult> RefreshAsync(RegistrationRequest request, CancellationToken token) => Next(request.ActivationReference);
        public Task<ProviderResult> DeactivateAsync(DeactivationRequest request, CancellationToken token) => Next(request.RequestId);
    }

    /// <summary>
    /// A GUID-named directory keeps each store's registration.json apart from every other test's;
    /// the storage-fault test creates this directory itself before writing a raw file.
    /// </summary>
    static LicenseRegistrationStore TempStore() => new(Path.Combine(Path.GetTempPath(), "atlas-licensing-" + Guid.NewGuid().ToString("N"), "registration.json"));
    /// <summary>
    /// Only an Active answer carries an entitlement, with reference "ref-1", issued now, ending at
    /// validUntil when one is given; every other outcome has a null entitlement.
    /// </summary>
    static Func<ProviderResult> Answer(ProviderOutcome outcome, DateTimeOffset? validUntil = null) =>
        () => new(outcome, outcome == ProviderOutcome.Active ? new("atlas", "ref-1", DateTimeOffset.UtcNow, validUntil) : null);

    [Fact]
    public void OpenAcceptsShippedConfigurationAndRefusesBrokenOnes()
    {
        // The shipped file must give a configured service whose purchase link uses https.
        using (var service = GumroadLiveConfiguration.Open(Shipped))
        {
            Assert.NotEqual(LicenseStatus.NotConfigured, service.Snapshot.Status);
            Assert.Equal("https", service.Snapshot.PurchaseUri!.Scheme);
        }
        // Writes the shipped JSON with one key overwritten to a fresh temp file, so each refusal
        // below tests a single bad field.
        string Variant(string key, string value)
        {
            var json = JsonNode.Parse(File.ReadAllText(Shipped))!; json[key] = value;
            var path = Path.GetTempFileName(); File.WriteAllText(path, json.ToJsonString()); return path;
        }
        // A file in a directory that does not exist; ThrowsAny accepts any IOException subtype.
        Assert.ThrowsAny<IOException>(() => GumroadLiveConfiguration.Open(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "license-product.json")));
        // A blank product id, an http purchase link and a relative purchase link are each refused
        // with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => GumroadLiveConfiguration.Open(Variant("product_id", " ")));
        Assert.Throws<InvalidDataException>(() => GumroadLiveConfiguration.Open(Variant("purchase_uri", "http://store.example/l/atlas")));
        Assert.Throws<InvalidDataException>(() => GumroadLiveConfiguration.Open(Variant("purchase_uri", "/l/atlas")));
    }

    [Fact]
    public async Task ActivationRefusesBadInputWithoutCallingProvider()
    {
        // An empty script: any call reaching this provider would throw, and Requests stays empty,
        // as the last assertion checks.
        var provider = new Scripted();
        using var service = new LicenseService(provider, TempStore());
        await service.ActivateAsync("   ");
        Assert.Equal(LicenseFailure.InvalidKey, service.Snapshot.Failure);
        // A 4097-character key is refused as InvalidKey without a provider call.
        await service.ActivateAsync(new string('K', 4097));
        Assert.Equal(LicenseFailure.InvalidKey, service.Snapshot.Failure);
        using var repeating = new LicenseService(new Scripted { Capabilities = new(false, false, false, false) }, TempStore());
        await repeating.ActivateAsync("KEY");
        Assert.Equal(LicenseFailure.Unsupported, repeating.Snapshot.Failure);
        // A pending deactivation blocks a new activation.
        var store = TempStore();
        // A saved record ending in "deactivate" makes the service load as NeedsValidation, and
        // activation is refused as UnresolvedActivation.
        store.Save(new(1, Guid.NewGuid().ToString("N"), "ref-1", "p-1", "deactivate"));
        using var pending = new LicenseService(provider, store);
        Assert.Equal(LicenseStatus.NeedsValidation, pending.Snapshot.Status);
        await pending.ActivateAsync("KEY");
        Assert.Equal(LicenseFailure.UnresolvedActivation, pending.Snapshot.Failure);
        // The first and last services share this provider, so this proves that none of the
        // refusals above called it.
        Assert.Empty(provider.Requests);
    }

    [Fact]
    public async Task UnreadableRecordIsAStorageFaultThatStopsEveryOperation()
    {
        var store = TempStore();
        Directory.CreateDirectory(Path.GetDirectoryName(store.FilePath)!);
        File.WriteAllText(store.FilePath, "{ not json");
        var provider = new Scripted(Answer(ProviderOutcome.Active));
        using var service = new LicenseService(provider, store);
        await service.ActivateAsync("KEY");
        // Corrupt JSON stops activation as a Storage failure that cannot be retried.
        Assert.Equal((LicenseStatus.NeedsValidation, LicenseFailure.Storage, false), (service.Snapshot.Status, service.Snapshot.Failure, service.Snapshot.CanRetry));
        Assert.Empty(provider.Requests);
        // The unreadable file is left as it was, not overwritten.
        Assert.Equal("{ not json", File.ReadAllText(store.FilePath));
    }

    [Fact]
    public async Task ProviderAnswersMapToStatusAndRecord()
    {
        var store = TempStore();
        // The four answers are used in call order: activate, refresh, refresh, activate.
        using var service = new LicenseService(new Scripted(Answer(ProviderOutcome.Active), Answer(ProviderOutcome.Revoked), Answer(ProviderOutcome.NotActivated), Answer(ProviderOutcome.InvalidKey)), store);
        // The padded key is still accepted.
        await service.ActivateAsync(" KEY ");
        Assert.Equal(LicenseStatus.Active, service.Snapshot.Status);
        // Active stores the reference and leaves no pending request id.
        Assert.Equal(("ref-1", null), (store.Load().ActivationReference, store.Load().PendingRequestId));
        await service.RefreshAsync();
        // Revoked keeps the stored reference, but NotActivated on the next refresh clears it.
        Assert.Equal((LicenseStatus.Revoked, LicenseFailure.Revoked, "ref-1"), (service.Snapshot.Status, service.Snapshot.Failure, store.Load().ActivationReference));
        await service.RefreshAsync();
        Assert.Equal((LicenseStatus.NotActivated, null), (service.Snapshot.Status, store.Load().ActivationReference));
        await service.ActivateAsync("WRONG");
        Assert.Equal((LicenseStatus.Invalid, LicenseFailure.InvalidKey), (service.Snapshot.Status, service.Snapshot.Failure));
    }

    [Fact]
    public async Task ActiveEntitlementReadsAsExpiredOncePastItsEnd()
    {
        var time = DateTimeOffset.UtcNow;
        // The clock is a closure over the local variable, so reassigning time moves the service's
        // clock. The entitlement ends at start + 1h.
        using var service = new LicenseService(new Scripted(Answer(ProviderOutcome.Active, time.AddHours(1))), TempStore(), () => time);
        await service.ActivateAsync("KEY");
        Assert.Equal(LicenseStatus.Active, service.Snapshot.Status);
        // At start + 2h the entitlement has ended, and Snapshot reads Expired with no further
        // provider call.
        time = time.AddHours(2);
        Assert.Equal(LicenseStatus.Expired, service.Snapshot.Status);
    }

    [Fact]
    public async Task RetryAfterNetworkFailureResendsTheSameRequest()
    {
        // The first answer throws as if offline; the second answers Active.
        var provider = new Scripted(() => throw new HttpRequestException("offline"), Answer(ProviderOutcome.Active));
        using var service = new LicenseService(provider, TempStore());
        await service.ActivateAsync("KEY");
        Assert.Equal((LicenseFailure.Network, true), (service.Snapshot.Failure, service.Snapshot.CanRetry));
        await service.RetryAsync();
        Assert.Equal(LicenseStatus.Active, service.Snapshot.Status);
        Assert.Equal(2, provider.Requests.Count);
        // The retry sent the same request id as the failed call.
        Assert.Equal(provider.Requests[0], provider.Requests[1]);
    }

    [Fact]
    public async Task GumroadProviderMapsVerifyAnswers()
    {
        // Asks the OS for a free loopback port, then releases it so HttpListener can bind the same
        // number.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using var listener = new HttpListener(); listener.Prefixes.Add($"http://127.0.0.1:{port}/"); listener.Start();
        // Only verify_uri is pointed at the local listener; the rest of the shipped configuration
        // is kept.
        var json = JsonNode.Parse(File.ReadAllText(Shipped))!; json["verify_uri"] = $"http://127.0.0.1:{port}/v2/licenses/verify";
        var path = Path.GetTempFileName(); File.WriteAllText(path, json.ToJsonString());
        using var provider = new GumroadLicenseProvider(new GumroadLiveConfiguration(path));
        // Holds the last request body the server read; it is checked after the loop.
        var form = "";
        (int Status, string Body, ProviderOutcome Expected)[] cases =
        [
            (200, """{"success":true,"purchase":{"refunded":false,"chargebacked":false,"disputed":false,"subscription_ended_at":null}}""", ProviderOutcome.Active),
            (200, """{"success":true,"purchase":{"refunded":false,"chargebacked":true}}""", ProviderOutcome.Revoked),
            (200, """{"success":true,"purchase":{"refunded":false,"subscription_ended_at":"2026-01-01T00:00:00Z"}}""", ProviderOutcome.Expired),
            (200, """{"success":false,"message":"no"}""", ProviderOutcome.InvalidKey),
            (404, """{"success":false,"message":"That license does not exist for the provided product."}""", ProviderOutcome.InvalidKey),
            (429, "", ProviderOutcome.RateLimited),
            (503, "", ProviderOutcome.ServiceUnavailable),
        ];
        foreach (var (status, body, expected) in cases)
        {
            // The server answers exactly one request per case, so each activation must send one
            // request before the server task completes.
            var server = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                form = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            });
            // The key "KEY-1" goes first in the request.
            var result = await provider.ActivateAsync(new("KEY-1", "install", "request"), default);
            await server;
            Assert.Equal(expected, result.Outcome);
            // For an active purchase, the entitlement reference is the licence key itself and the
            // product id is the provider's.
            if (expected == ProviderOutcome.Active) Assert.Equal((provider.ProductId, "KEY-1"), (result.Entitlement!.ProductId, result.Entitlement.ActivationReference));
        }
        // The body is form-encoded and carries the product id and the licence key.
        Assert.Contains("product_id=" + Uri.EscapeDataString(provider.ProductId), form);
        Assert.Contains("license_key=KEY-1", form);
        listener.Stop();
        // With the listener stopped the connection fails, and the provider lets
        // HttpRequestException escape instead of mapping it to an outcome; the scripted retry test
        // above imitates this.
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.ActivateAsync(new("KEY-1", "install", "request"), default));
    }
}
