/*
 * Holds the license status shown by the client and changes it only after the server accepts an
 * imported license file. ImportAsync reads the file under a 16 KiB cap and sends it Base64-encoded
 * through the shared ServerApiSession. It then maps the returned summary to a LicenseStatus.
 * RefreshAsync makes no request and returns the in-memory value, which starts as unlicensed for
 * each new instance.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Cynovik.RemoteManager.Core;

namespace Cynovik.RemoteManager.Services
{
    /// <summary>
    /// Client representation of the server license state. The API server owns activation
    /// persistence and seat arbitration; the UI must not retain or infer a durable local license.
    /// </summary>
    public sealed class ServerLicenseAuthority : ILicenseAuthority
    {
        /// <summary>
        /// Used for empty files and whenever the server gives no error text, so those cases are not
        /// told apart.
        /// </summary>
        private const string GenericImportError = "The license file is invalid, expired, or unsupported.";

        private readonly ServerApiSession _session;

        public LicenseStatus Current { get; private set; } =
            LicenseStatus.Unlicensed("License state is managed by the server.");

        public ServerLicenseAuthority(ServerApiSession session)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
        }

        /// <summary>
        /// No server call: returns the status from the last successful import, or the initial
        /// unlicensed status.
        /// </summary>
        public Task<LicenseStatus> RefreshAsync(CancellationToken ct)
        {
            return Task.FromResult(Current);
        }

        public async Task<LicenseOperationResult> ImportAsync(Stream licenseStream, CancellationToken ct)
        {
            if (licenseStream is null) throw new ArgumentNullException(nameof(licenseStream));

            byte[] bytes;
            try
            {
                // The server parses and verifies the document. The client only imposes
                // a size limit before transmitting it inside an existing TLS API call.
                bytes = await ReadBoundedAsync(licenseStream, 16 * 1024, ct)
                    .ConfigureAwait(false);
            }
            catch (InvalidDataException)
            {
                // Only the size limit is turned into a result here; cancellation and other
                // exceptions reach the caller.
                return LicenseOperationResult.Fail("The license file is too large.");
            }

            if (bytes.Length == 0) return LicenseOperationResult.Fail(GenericImportError);

            // Base64 grows the payload by about a third, so a 16384-byte file becomes 21848
            // characters.
            var request = new ApiLicenseImportRequest(Convert.ToBase64String(bytes));
            var response = await _session.PostJsonAsync<ApiLicenseImportRequest, ApiLicenseImportResponse>(
                "/admin/license/import", request, ct).ConfigureAwait(false);
            // On any failure Current keeps its previous value.
            if (response is null || !response.Success || response.License is null)
                return LicenseOperationResult.Fail(response?.Error ?? GenericImportError);

            Current = ToLicenseStatus(response.License);
            return LicenseOperationResult.Ok(Current);
        }

        private static LicenseStatus ToLicenseStatus(ApiLicenseSummary license)
        {
            // An invalid summary keeps only the server message; seats, customer, plan and dates
            // are dropped.
            return license.IsValid
                ? LicenseStatus.Valid(license.TotalSeats, license.CustomerId, license.Plan,
                    license.IssuedUtc, license.ExpiresUtc, license.Notes)
                : LicenseStatus.Unlicensed(license.Message);
        }

        private static async Task<byte[]> ReadBoundedAsync(Stream stream, int maxBytes, CancellationToken ct)
        {
            // Initial capacity is the smaller of the limit and one chunk.
            using var output = new MemoryStream(Math.Min(maxBytes, 4096));
            var buffer = new byte[4096];

            while (true)
            {
                int read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);
                if (read == 0) return output.ToArray();
                // Checked before each write, so exactly maxBytes bytes are accepted and any more
                // throws.
                if (output.Length + read > maxBytes)
                    throw new InvalidDataException("License document exceeds the permitted size.");
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }
        }
    }
}
