/*
 * Rejects a lobby certificate delete request whose LobbyCertificateId is null, empty, whitespace
 * or longer than 256 characters.
 */
using FluentValidation;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1;

namespace DorviLia.FC.ProvisioningAPI.InputValidators {
    public class LobbyCertDeleteRequestV1Validator : AbstractValidator<LobbyCertDeleteRequestV1> {
        public LobbyCertDeleteRequestV1Validator() {
            RuleFor(x => x.LobbyCertificateId).NotEmpty().MaximumLength(256);
        }
    }
}
