using DorviLia.Appliance.Core.Library.Helpers.Text;

namespace DorviLia.ConnectWebSites.Models;

/// <summary>
/// Creates short code strings to be used in an easy to remember link instead of the full GUID
/// </summary>
public class ShortCodeGenerator : RandomStringGeneratorBase
{
    /// <summary>
    /// Leaves out i, l, I, L, 0 and 1. Four characters from these 56 give 9,834,496 possible codes.
    /// </summary>
    private const string AllowedCharacters = "abcdefghjkmnopqrstuvwxyzABCDEFGHJKMNOPQRSTUVWXYZ23456789";
    private const int Length = 4;

    public ShortCodeGenerator() : base(AllowedCharacters, Length)
    {
    }
}
