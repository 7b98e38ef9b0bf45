using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorreVex.Licensing;

/// <summary>
/// The licence server over HTTP(S). Each call posts <c>{"purchaseCode","machineId"}</c> as JSON to
/// <c>activate</c>, <c>validate</c> or <c>deactivate</c> under the endpoint, and reads back
/// <c>{"success","licenseKey","status","message"}</c>. Anything but a success status with
/// <c>"success": true</c> is a refusal. A key it hands back still has to pass
/// <see cref="LicenseManager.Activate"/>, so the server's word alone licenses nothing.
/// </summary>
public sealed class HttpsLicenseService : ILicenseService
{
    /// <summary>
    /// The maker's server. Its real address is not known here, so this one never resolves;
    /// AppSettings.LicenseEndpoint points the service elsewhere.
    /// </summary>
    public const string DefaultActivationUrl = "https://licence.lorrevex.invalid/api/v1/";

    private static readonly Regex PurchaseCodeShape =
        new(@"^[A-Z0-9]{4}(-[A-Z0-9]{4}){3}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly HttpClient http;
    private readonly Uri endpoint;

    public HttpsLicenseService(HttpClient http, string endpoint)
    {
        this.http = http;
        this.endpoint = new Uri(endpoint.EndsWith('/') ? endpoint : endpoint + "/");
    }

    /// <summary>
    /// A purchase code is four groups of four letters or digits (XXXX-XXXX-XXXX-XXXX). Licence
    /// keys start with the licence key prefix and never have this shape.
    /// </summary>
    public static bool LooksLikePurchaseCode(string text) => PurchaseCodeShape.IsMatch(text.Trim());

    public async Task<ActivationResult> ActivateAsync(string purchaseCode, string machineId, CancellationToken ct = default)
    {
        var (ok, body, message) = await PostAsync("activate", purchaseCode, machineId, ct);
        string? key = ok && body.TryGetProperty("licenseKey", out var k) && k.ValueKind == JsonValueKind.String
            ? k.GetString() : null;
        return new ActivationResult(ok, key, message);
    }

    public async Task<OnlineCheck> ValidateAsync(string purchaseCode, string machineId, CancellationToken ct = default)
    {
        var (ok, body, _) = await PostAsync("validate", purchaseCode, machineId, ct);
        string? status = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("status", out var s)
            && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
        if (string.Equals(status, "revoked", StringComparison.OrdinalIgnoreCase)) return OnlineCheck.Revoked;
        return ok && string.Equals(status, "valid", StringComparison.OrdinalIgnoreCase) ? OnlineCheck.Valid : OnlineCheck.Unknown;
    }

    public async Task<bool> DeactivateAsync(string purchaseCode, string machineId, CancellationToken ct = default)
        => (await PostAsync("deactivate", purchaseCode, machineId, ct)).Ok;

    /// <summary>
    /// One request. A server that cannot be reached, or does not answer in time, is a refusal
    /// with the reason as its message; only the caller's own cancellation is thrown.
    /// </summary>
    private async Task<(bool Ok, JsonElement Body, string Message)> PostAsync(
        string route, string purchaseCode, string machineId, CancellationToken ct)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(new Uri(endpoint, route),
                new { purchaseCode = purchaseCode.Trim(), machineId }, ct);
            string text = await response.Content.ReadAsStringAsync(ct);
            JsonElement body = default;
            try { body = JsonSerializer.Deserialize<JsonElement>(text); } catch (JsonException) { }
            bool isObject = body.ValueKind == JsonValueKind.Object;
            bool success = isObject && body.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
            string message = isObject && body.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() ?? ""
                : $"The licence server answered {(int)response.StatusCode} {response.ReasonPhrase}.";
            return (response.IsSuccessStatusCode && success, body, message);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            return (false, default, "The licence server could not be reached: " + ex.Message);
        }
    }
}
