namespace LorreVex.Licensing;

/// <summary>The answer to an online activation: a licence key for <see cref="LicenseManager.Activate"/>, or why not.</summary>
public sealed record ActivationResult(bool Success, string? LicenseKey, string Message);

/// <summary>The maker's licence server: exchanges a purchase code for a licence key bound to one machine.</summary>
public interface ILicenseService
{
    /// <summary>Exchange a purchase code for a licence key for this machine.</summary>
    Task<ActivationResult> ActivateAsync(string purchaseCode, string machineId, CancellationToken ct = default);

    /// <summary>Ask whether the activation of a purchase code on this machine still stands.</summary>
    Task<OnlineCheck> ValidateAsync(string purchaseCode, string machineId, CancellationToken ct = default);

    /// <summary>Free the activation of a purchase code on this machine; true when the server did.</summary>
    Task<bool> DeactivateAsync(string purchaseCode, string machineId, CancellationToken ct = default);
}
