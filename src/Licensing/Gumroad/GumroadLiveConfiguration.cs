using System;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Atlas.Windows.Licensing.Gumroad;

/// <summary>
/// Read from license-product.json beside the executable: the product id, its scope, the purchase
/// page and the address of the licence verify endpoint.
/// </summary>
public sealed class GumroadLiveConfiguration : IGumroadConfiguration
{
    public string ProductId { get; }
    public string Scope { get; }
    public bool IsTest => false;
    public Uri PurchaseUri { get; }
    public Uri VerifyUri { get; }

    public GumroadLiveConfiguration(string path)
    {
        var json = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new InvalidDataException("Invalid license configuration.");
        ProductId = json["product_id"]?.ToString() ?? ""; Scope = json["scope"]?.ToString() ?? "";
        PurchaseUri = new Uri(json["purchase_uri"]?.ToString() ?? "", UriKind.RelativeOrAbsolute);
        VerifyUri = new Uri(json["verify_uri"]!.ToString(), UriKind.Absolute);
    }

    /// <summary>
    /// Any fault in the file throws, so the caller shows its notice instead of the licence screen.
    /// </summary>
    public static LicenseService Open(string path)
    {
        var configuration = new GumroadLiveConfiguration(path);
        configuration.Validate();
        return new LicenseService(new GumroadLicenseProvider(configuration), LicenseRegistrationStore.Default());
    }

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ProductId) || !PurchaseUri.IsAbsoluteUri || PurchaseUri.Scheme != "https" || IsTest)
            throw new InvalidDataException("Invalid license configuration.");
    }
}

/// <summary>
/// Each call is a plain verify that leaves the key's use count alone, so a repeated activation is
/// harmless. Transport errors propagate as HttpRequestException for LicenseService to map.
/// </summary>
public sealed class GumroadLicenseProvider(GumroadLiveConfiguration configuration) : ILicenseProvider, IDisposable
{
    readonly HttpClient http = new();

    public string Id => "gumroad";
    public string ProductId => configuration.ProductId;
    public Uri PurchaseUri => configuration.PurchaseUri;
    public ProviderCapabilities Capabilities { get; } = new(IdempotentActivation: true, RestoreWithoutKey: false, Deactivation: false, IdempotentDeactivation: false);

    public Task<ProviderResult> ActivateAsync(ActivationRequest request, CancellationToken cancellationToken) => Verify(request.Key, cancellationToken);
    public Task<ProviderResult> RestoreAsync(RegistrationRequest request, CancellationToken cancellationToken) => Task.FromResult(new ProviderResult(ProviderOutcome.Unsupported));
    /// <summary>
    /// The key itself is the activation reference; without one there is nothing to check.
    /// </summary>
    public Task<ProviderResult> RefreshAsync(RegistrationRequest request, CancellationToken cancellationToken) =>
        request.ActivationReference is null ? Task.FromResult(new ProviderResult(ProviderOutcome.NotActivated)) : Verify(request.ActivationReference, cancellationToken);
    public Task<ProviderResult> DeactivateAsync(DeactivationRequest request, CancellationToken cancellationToken) => Task.FromResult(new ProviderResult(ProviderOutcome.Unsupported));

    async Task<ProviderResult> Verify(string key, CancellationToken token)
    {
        using var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["product_id"] = ProductId, ["license_key"] = key, ["increment_uses_count"] = "false" });
        using var response = await http.PostAsync(configuration.VerifyUri, form, token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound) return new(ProviderOutcome.InvalidKey);
        if (response.StatusCode == HttpStatusCode.TooManyRequests) return new(ProviderOutcome.RateLimited);
        if (!response.IsSuccessStatusCode) return new(ProviderOutcome.ServiceUnavailable);
        var answer = JsonNode.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
        if (answer?["success"]?.GetValue<bool>() != true) return new(ProviderOutcome.InvalidKey);
        var purchase = answer["purchase"];
        if (purchase?["refunded"]?.GetValue<bool>() == true || purchase?["chargebacked"]?.GetValue<bool>() == true || purchase?["disputed"]?.GetValue<bool>() == true) return new(ProviderOutcome.Revoked);
        if (purchase?["subscription_ended_at"] is not null) return new(ProviderOutcome.Expired);
        return new(ProviderOutcome.Active, new LicenseEntitlement(ProductId, key, DateTimeOffset.UtcNow));
    }

    public void Dispose() => http.Dispose();
}
