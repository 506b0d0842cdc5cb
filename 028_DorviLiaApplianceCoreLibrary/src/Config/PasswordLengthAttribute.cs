/*
 * Length check applied to a string value after it passes through tryDecrypt.
 */
using System.ComponentModel.DataAnnotations;
using DorviLia.Appliance.Core.Library.Config;


namespace DorviLia.Appliance.Core.Library.Config;

/// <summary>
///     Validates the StringLength the Model's PropertyInfo once decrypted.
/// </summary>
public class PasswordLengthAttribute : StringLengthAttribute
{
    public PasswordLengthAttribute(int maximumLength) : base(maximumLength)
    {
    }

    /// <summary>
    /// Null passes and non-strings fail. A string is run through tryDecrypt first, so the maximum
    /// length applies to the decrypted text.
    /// </summary>
    public override bool IsValid(object value)
    {
        if (value == null)
            return true;

        if (value is not string content)
            return false;

        content = content.tryDecrypt();

        return base.IsValid(content);
    }
}
