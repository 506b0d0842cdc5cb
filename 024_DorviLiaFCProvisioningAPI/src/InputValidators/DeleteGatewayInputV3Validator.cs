using FluentValidation;

namespace DorviLia.FC.ProvisioningAPI.InputValidators;

/// <summary>
/// Validator for gateway deletion requests (V3). Validates gateway ID format.
/// </summary>
public class DeleteGatewayInputV3Validator : AbstractValidator<string>, IDeleteGatewayInputV3Validator
{
    /// <summary>
    /// By default all three rules run, so an empty id reports every message. Uppercase is rejected,
    /// and dashes may appear anywhere, including at the ends.
    /// </summary>
    public DeleteGatewayInputV3Validator()
    {
        // Gateway ID must be present, reasonable length, and only lowercase alphanumeric with dashes
        RuleFor(gatewayId => gatewayId)
            .NotEmpty().WithMessage("GatewayId cannot be null or empty")
            .Length(30, 60).WithMessage("GatewayId must be between 30 and 60 characters")
            .Matches(@"^[a-z0-9-]+$").WithMessage("Gateway ID must contain only lowercase alphanumeric characters (a-z, 0-9) and dashes (-)");
    }
}
