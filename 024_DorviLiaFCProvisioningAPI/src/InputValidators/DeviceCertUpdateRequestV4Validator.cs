/*
 * Validates a V4 device-certificate update request with the same rules as a save, plus a required
 * CertificateId of at most 256 characters.
 */
using FluentValidation;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;
using DorviLia.Core.Integrations.MicrosoftGraph;


namespace DorviLia.FC.ProvisioningAPI.InputValidators
{
    public class DeviceCertUpdateRequestV4Validator : AbstractValidator<DeviceCertUpdateRequestV4>
    {
        public DeviceCertUpdateRequestV4Validator()
        {
            RuleFor(x => x.CertificateId).NotEmpty().MaximumLength(256);
            RuleFor(x => x.DeviceUri).NotEmpty().MaximumLength(256);
            RuleFor(x => x.Certificate).NotEmpty().MaximumLength(65536);
RuleFor(x => x.CertificatePassword).MaximumLength(1024);
// The cloud environment string must be accepted by GraphEnvironmentParser.IsValid.
RuleFor(x => x.CertificateCloudEnvironment).Must(GraphEnvironmentParser.IsValid);
        }
    }
}
