/*
 * Validates a request to save a lobby certificate: certificate text is required, the password is
 * optional, and the cloud environment must be present and accepted by GraphEnvironmentParser.
 */
using FluentValidation;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1;
using DorviLia.Core.Integrations.MicrosoftGraph;

namespace DorviLia.FC.ProvisioningAPI.InputValidators
{
    public class LobbyCertSaveRequestV1Validator : AbstractValidator<LobbyCertSaveRequestV1>
    {
        public LobbyCertSaveRequestV1Validator()
        {
            RuleFor(x => x.Certificate).NotEmpty().MaximumLength(65536);
            // MaximumLength passes a null value, so the password may be omitted.
            RuleFor(x => x.CertificatePassword).MaximumLength(1024);
            RuleFor(x => x.CertificateCloudEnvironment).NotEmpty().MaximumLength(256);
            // A separate rule chain, so this check runs regardless of whether the NotEmpty and
            // length rules above pass.
            RuleFor(x => x.CertificateCloudEnvironment).Must(GraphEnvironmentParser.IsValid);
        }
    }
}
