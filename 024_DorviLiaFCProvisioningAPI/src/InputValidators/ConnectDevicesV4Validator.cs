/*
 * Checks a V4 connect-devices save request by applying per-item rules to every entry in
 * ConnectDevices.
 */
using FluentValidation;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.Devices.V4;

namespace DorviLia.FC.ProvisioningAPI.InputValidators
{
    public class ConnectDevicesV4Validator : AbstractValidator<ConnectDevicesSaveRequestV4>
    {
        public ConnectDevicesV4Validator()
        {
            // Each device entry needs a non-empty SipUri and SuiteVideoSystemId, each at most 256
            // characters.
            RuleForEach(x => x.ConnectDevices).ChildRules(c =>
            {
                c.RuleFor(x => x.SipUri).NotEmpty().MaximumLength(256);
                c.RuleFor(x => x.SuiteVideoSystemId).NotEmpty().MaximumLength(256);
            });
        }
    }
}
