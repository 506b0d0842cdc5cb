/*
 * Checks a PEM certificate, its private key and a passphrase, and returns a summary of the leaf
 * certificate and its intermediates. The payload's annotations are validated first. The loader
 * then builds the chain and checks the leaf, and only after that is the key size examined.
 * Cancellation and validation errors pass through unchanged, while any other failure is logged and
 * wrapped.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Models.JobSystem;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Core.Library.Log.ModernLog;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography.X509Certificates;

namespace DorviLia.ConfigV2.Services {

	public class CertificateBackendService : ICertificateBackendService {
		private PemCertificateLoader pemCertificateLoader;
		private ILogger<CertificateBackendService> logger;

		public CertificateBackendService(PemCertificateLoader pemCertificateLoader, ILogger<CertificateBackendService> logger) {
			this.pemCertificateLoader = pemCertificateLoader;
			this.logger = logger;
		}

		public Task<VerifyCertificateResult> VerifyCertificate(VerifyCertificatePayload payload, CancellationToken cancellationToken = default) {
			try {
				cancellationToken.ThrowIfCancellationRequested();
				AnnotatedClassValidator.ValidateObject(payload);
				// The passphrase goes through EncryptionHelper.tryDecrypt, so the loader receives
				// that call's output rather than the raw payload value.
				var chain = pemCertificateLoader.LoadPemCertificate(payload.PemCertificate, payload.PemPrivateKey, EncryptionHelper.tryDecrypt(payload.Passphrase));
				if (!pemCertificateLoader.IsValidLeafCertificate(chain.LeafCertificate)) {
					throw new ValidationException("Failed to validate certificate");
				}

				// GetRSAPublicKey returns null for a non-RSA leaf key, so the null-conditional
				// test below skips the size rule for other key types; using disposes the key
				// object.
				using var publicKey = chain.LeafCertificate.GetRSAPublicKey();
				// Example: a 1024-bit RSA key is rejected here, while a 2048-bit or larger key
				// passes.
				if (publicKey?.KeyExchangeAlgorithm == "RSA" && publicKey.KeySize < 2048) {
					throw new ValidationException("Certificate key is too small");
				}

				var result = new VerifyCertificateResult {
					Subject = chain.LeafCertificate.Subject,
					Issuer = chain.LeafCertificate.Issuer,
					AlternativeSubjectNames = chain.LeafCertificate.SubjectAlternativeNamesDns(),
					ValidFrom = chain.LeafCertificate.NotBefore.ToUniversalTime(),
					ValidTo = chain.LeafCertificate.NotAfter.ToUniversalTime(),
					IntermediateCertificates = chain.IntermediateCertificates.Select(x => {
						return new CertificateInfo {
							Subject = x.Subject,
							Issuer = x.Issuer,
						};
					}).ToList()
				};

				// All work is synchronous, so the result is returned as an already completed task.
				return Task.FromResult(result);
			} catch (OperationCanceledException) {
				// Rethrowing these first keeps the general handler below from logging or wrapping
				// them.
				throw;
			} catch (ValidationException) {
				throw;
			} catch (Exception ex) {
				// The full exception text is logged, and the original is kept as the inner
				// exception of the wrapper.
				logger.JalviviaWarning($"Failed to validate certificate. {ex}");
				throw new InvalidOperationException("Failed to validate certificate. " + ex.Message, ex);
			}
		}
	}
}
