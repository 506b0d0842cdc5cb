using FluentValidation;

namespace DorviLia.FC.ProvisioningAPI.InputValidators;

/// <summary>
/// The gateway id validator of the v3 delete route, injected under its own interface.
/// </summary>
public interface IDeleteGatewayInputV3Validator : IValidator<string>
{
}
