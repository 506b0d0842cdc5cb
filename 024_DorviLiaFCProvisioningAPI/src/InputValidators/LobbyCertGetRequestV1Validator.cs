/*
 * Rejects a lobby certificate get request whose LobbyCertificateId is null, empty, whitespace or
 * longer than 256 characters.
 */
using FluentValidation;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1;

namespace DorviLia.FC.ProvisioningAPI.InputValidators {
    public class LobbyCertGetRequestV1Validator : AbstractValidator<LobbyCertGetRequestV1> {
        public LobbyCertGetRequestV1Validator() {
            RuleFor(x => x.LobbyCertificateId).NotEmpty().MaximumLength(256);
        }
    }
}
