namespace Microsoft.Extensions.Validation.Embedded
{
    // IL Injection due to a bug with Telerik and the .NET 10 AddValidation() extension method.
    [global::System.AttributeUsage((global::System.AttributeTargets.Class))]
    internal sealed class ValidatableTypeAttribute :global::System.Attribute{}
}
