/*
 * Declares licence status access, refresh and import from a stream, with a result record that
 * pairs success with an error message or a status. The implementation below keeps one unlicensed
 * status and refuses every import.
 */
namespace Cynovik.RemoteManager.Services;

public interface ILicenseAuthority
{
    LicenseStatus Current { get; }
    Task<LicenseStatus> RefreshAsync(CancellationToken ct);
    Task<LicenseOperationResult> ImportAsync(Stream licenseStream, CancellationToken ct);
}

public sealed record LicenseOperationResult(bool Success, string? ErrorMessage = null, LicenseStatus? Status = null)
{
    public static LicenseOperationResult Ok(LicenseStatus status) => new(true, null, status);
    public static LicenseOperationResult Fail(string message) => new(false, message);
}

/// <summary>
/// The Local workspace holds no licence: the status is always unlicensed and every import fails.
/// </summary>
public sealed class NullLicenseAuthority : ILicenseAuthority
{
    /// <summary>
    /// Created once per instance, so RefreshAsync hands back this same object each time.
    /// </summary>
    public LicenseStatus Current { get; } = LicenseStatus.Unlicensed("Licences are managed by a server workspace.");

    public Task<LicenseStatus> RefreshAsync(CancellationToken ct) => Task.FromResult(Current);

    /// <summary>
    /// The stream is neither read nor disposed here, so its owner must close it.
    /// </summary>
    public Task<LicenseOperationResult> ImportAsync(Stream licenseStream, CancellationToken ct)
        => Task.FromResult(LicenseOperationResult.Fail("Licences are managed by a server workspace."));
}
