/*
 * Validates a V4 device-certificate save request: it requires a device URI and certificate content
 * within length limits and a cloud environment value that passes a validity check.
 */
using FluentValidation;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;
using DorviLia.Core.Integrations.MicrosoftGraph;
using Microsoft.AspNetCore.Http;


namespace DorviLia.FC.ProvisioningAPI.InputValidators
{
    public class DeviceCertSaveRequestV4Validator : AbstractValidator<DeviceCertSaveRequestV4>
    {
        public DeviceCertSaveRequestV4Validator(IHttpContextAccessor httpContextAccessor)
        {
            RuleFor(x => x.DeviceUri).NotEmpty().MaximumLength(256);
            RuleFor(x => x.Certificate).NotEmpty().MaximumLength(65536);
                // The password has no NotEmpty rule, so it may be omitted; only its length is
                // capped.
                RuleFor(x => x.CertificatePassword).MaximumLength(1024);
                RuleFor(x => x.CertificateCloudEnvironment).Must(GraphEnvironmentParser.IsValid);
        }
    }
}
