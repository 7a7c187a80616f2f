using System.Text.Json.Nodes;

namespace Atlas.Windows;

/// <summary>
/// Decides which recorded references may open in the browser. The payload's reference file may
/// record, per URL (and optionally per tool), a collection status and an access label:
/// {"references":[{"url":"https://…","tool_id":"…","status":"…","access":"…"}]}.
/// </summary>
public sealed class ReferencePolicy(JsonObject publicReferences)
{
    /// <summary>Anything but an absolute http or https address is a local reference.</summary>
    public static bool IsUnavailable(string locator) => !Uri.TryCreate(locator, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https");
    public string? UnavailableMessage(string locator, string? toolId) => IsUnavailable(locator) ? "This source is a local reference and isn’t available to open in this edition." : null;
    /// <summary>Without a given status, the status recorded in the reference file applies.</summary>
    public bool Eligible(string url, string? toolId, string title, string? status = null) => !IsUnavailable(url) && (status ?? J.Text(Entry(url, toolId), "status")) is not ("link_withdrawn" or "unsupported_identity");
    public string? AccessLabel(string url, string? toolId) => J.Text(Entry(url, toolId), "access") is { Length: > 0 } access ? access : null;
    public void Open(string url, string? toolId)
    {
        if (!Eligible(url, toolId, "")) throw new InvalidOperationException(UnavailableMessage(url, toolId) ?? "This link has been withdrawn or could not be matched to its source, so it isn’t opened.");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(new Uri(url).AbsoluteUri) { UseShellExecute = true });
    }
    /// <summary>An entry without a tool_id applies to every tool.</summary>
    JsonNode? Entry(string url, string? toolId) => J.Array(publicReferences, "references").FirstOrDefault(x => J.Text(x, "url") == url && J.Text(x, "tool_id", toolId ?? "") == (toolId ?? ""));
}
