using DorviLia.Appliance.Core.Library.Helpers.Text;

namespace DorviLia.Appliance.Core.Library.Helpers;

/// <summary>
/// Random strings for generated SIP URIs and ids.
/// </summary>
public static class RandomStringGenerator
{
    // Lower-case letters and digits only: valid in a SIP URI's user part and unchanged by the
    // lower-casing that URI washing does.
    private const string _sipUriCharacters = "abcdefghijklmnopqrstuvwxyz0123456789";

    public static string GenerateOnlySipUriCharacters(int length)
        => new RandomStringGeneratorBase(_sipUriCharacters, length).GenerateNewRandomString();
}
