/*
 * Rejects a V4 device-certificate delete request unless CertificateId is non-empty and no longer
 * than 256 characters.
 */
using FluentValidation;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;
using Microsoft.AspNetCore.Http;


namespace DorviLia.FC.ProvisioningAPI.InputValidators
{
    public class DeviceCertDeleteRequestV4Validator : AbstractValidator<DeviceCertDeleteRequestV4>
    {
        public DeviceCertDeleteRequestV4Validator(IHttpContextAccessor httpContextAccessor)
        {
            RuleFor(x => x.CertificateId).NotEmpty().MaximumLength(256);
        }
    }
}
