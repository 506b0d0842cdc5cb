/*
 * Checks a PEM certificate and private key sent as a job payload, and returns details of the leaf
 * certificate. The payload is validated against its annotations and the chain is loaded. The leaf
 * must then pass the loader's validity check and, if it has an RSA key, be at least 2048 bits. Any
 * exception, payload validation included, is caught, logged as a warning and reported as an error
 * completion carrying its message. All work runs synchronously, and Run returns an already
 * completed task.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Appliance.Core.Library.Models.JobSystem;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JobSystem;

public class CertificateHandler : IJobHandler
{
    private IJobManager _jobManager;
    private readonly PemCertificateLoader _pemCertificateLoader;

    private readonly ILogger<CertificateHandler> _logger;

    public CertificateHandler(IJobManager jobManager, PemCertificateLoader pemCertificateLoader, ILogger<CertificateHandler> logger)
    {
        _jobManager = jobManager;
        _pemCertificateLoader = pemCertificateLoader;
        _logger = logger;
    }

    public JobType JobType => JobType.VerifyCertificate;

    public Task Run(Job job, CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation returns without completing the job, and no progress is reported.
            if (cancellationToken.IsCancellationRequested) return Task.CompletedTask;

            _jobManager.UpdateProgress(job.JobId, "Validating certificate");

            var payload = _jobManager.GetPayload<VerifyCertificatePayload>(job);
            // Whatever this throws for an invalid payload ends up in the catch below, so the job
            // completes in error with that message appended.
            AnnotatedClassValidator.ValidateObject(payload);

            var certChain = _pemCertificateLoader.LoadPemCertificate(payload.PemCertificate, payload.PemPrivateKey, payload.Passphrase);
            if (!_pemCertificateLoader.IsValidLeafCertificate(certChain.LeafCertificate))
            {
                _jobManager.CompleteInError(job.JobId, "Failed to validate certificate");
                return Task.CompletedTask;
            }

            // Only keys whose RSA public key reports the "RSA" exchange algorithm are
            // size-checked; for a non-RSA key GetRSAPublicKey gives null and the check is skipped.
            // For example, a 1024-bit RSA key fails with "too small", while 2048 passes.
            if (certChain.LeafCertificate.GetRSAPublicKey()?.KeyExchangeAlgorithm == "RSA" && certChain.LeafCertificate.GetRSAPublicKey().KeySize < 2048)
            {
                _jobManager.CompleteInError(job.JobId, "Certificate key is too small");
                return Task.CompletedTask;
            }

            // Validity dates are converted to UTC. Each intermediate certificate is reduced to its
            // subject and issuer.
            var result = new VerifyCertificateResult
            {
                Subject = certChain.LeafCertificate.Subject,
                Issuer = certChain.LeafCertificate.Issuer,
                AlternativeSubjectNames = certChain.LeafCertificate.SubjectAlternativeNamesDns(),
                ValidFrom = certChain.LeafCertificate.NotBefore.ToUniversalTime(),
                ValidTo = certChain.LeafCertificate.NotAfter.ToUniversalTime(),
                IntermediateCertificates = certChain.IntermediateCertificates.Select(x => new CertificateInfo
                {
                    Subject = x.Subject,
                    Issuer = x.Issuer
                }).ToList()
            };

            _jobManager.Complete(job.JobId, result, "Finished validating certificate");
        }
        catch (Exception ex)
        {
            _logger.JalviviaWarning($"Failed to validate certificate. {ex}");
            _jobManager.CompleteInError(job.JobId, "Failed to validate certificate. " + ex.Message);
        }

        return Task.CompletedTask;
    }
}
