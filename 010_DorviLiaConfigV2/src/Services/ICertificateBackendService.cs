/*
 * Verifies a certificate payload and returns a VerifyCertificateResult; the cancellation token is
 * optional.
 */
using DorviLia.Appliance.Core.Library.Models.JobSystem;

namespace DorviLia.ConfigV2.Services {
	public interface ICertificateBackendService {
		Task<VerifyCertificateResult> VerifyCertificate(VerifyCertificatePayload payload, CancellationToken cancellationToken = default);
	}
}
