using System.Security.Cryptography;
using System.Text;

namespace DorviLia.Appliance.Core.Library.Helpers.Text;

   
/// <summary>Generates a length # string containing random characters
/// made up for chars from the given string</summary>
public class RandomStringGeneratorBase:IRandomStringGenerator
{

    #region Construction
    public RandomStringGeneratorBase(string allowedCharacters, int length)
    {
        // A null or empty character set, or a length of zero or less, throws ArgumentException.
        if (string.IsNullOrEmpty(allowedCharacters))
        {
            throw new ArgumentException("Character set cannot be null or empty.", nameof(allowedCharacters));
        }
        if (length <= 0)
        {
            throw new ArgumentException("Length must be greater than 0.", nameof(length));
        }

        _allowedCharacters = allowedCharacters;
        _length = length;

        //Have to use Math.Pow and cast, since Math.Pow() accepts and returns double values
        MaxPossibleVariants = (uint)Math.Pow(_allowedCharacters.Length,_length);
    }
    #endregion Construction

    #region Public methods
    // Public methods
    #region GenerateRandomString()
    /// <summary>Returns a random string with a given length</summary>
    /// <returns>Returns a random string with a given length</returns>
    public string GenerateNewRandomString()
    {
        var resultString = new StringBuilder(_length);

        for (int count = 0; count < _length; count++)
        {
            // Each pick is uniform over 0..Length-1 from the cryptographic random source, so a
            // character listed twice in the set comes up twice as often.
            var charPosition = RandomNumberGenerator.GetInt32(_allowedCharacters.Length);
            resultString.Append(_allowedCharacters[charPosition]);
        }

        return resultString.ToString();
    }
    #endregion GenerateRandomString()

    #endregion Public methods


    #region Props
    private readonly string _allowedCharacters;
    private readonly int _length;
    public uint MaxPossibleVariants { get; }
    #endregion Props
}
