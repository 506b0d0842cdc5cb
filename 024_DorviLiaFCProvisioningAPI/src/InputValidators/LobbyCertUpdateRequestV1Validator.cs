/*
 * Validates a certificate update with the same rules as a save, plus a required LobbyCertificateId
 * of at most 256 characters that identifies the certificate to replace.
 */
using FluentValidation;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1;
using DorviLia.Core.Integrations.MicrosoftGraph;

namespace DorviLia.FC.ProvisioningAPI.InputValidators
{
    public class LobbyCertUpdateRequestV1Validator : AbstractValidator<LobbyCertUpdateRequestV1>
    {
        public LobbyCertUpdateRequestV1Validator()
        {
            RuleFor(x => x.LobbyCertificateId).NotEmpty().MaximumLength(256);
            RuleFor(x => x.Certificate).NotEmpty().MaximumLength(65536);
            RuleFor(x => x.CertificatePassword).MaximumLength(1024);
            RuleFor(x => x.CertificateCloudEnvironment).NotEmpty().MaximumLength(256);
            RuleFor(x => x.CertificateCloudEnvironment).Must(GraphEnvironmentParser.IsValid);
        }
    }
}
