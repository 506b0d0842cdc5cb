namespace DorviLia.Appliance.Core.Library.Helpers.Text;

/// <summary>
/// MaxPossibleVariants is a uint, so charset size to the power of the length must fit in
/// 4,294,967,295. For example, 36 characters and length 6 give 2,176,782,336.
/// </summary>
public interface IRandomStringGenerator
{
    /// <summary>
    /// Maximum possible output variants of strings from GenerateNewRendomString()
    /// </summary>
    public uint MaxPossibleVariants { get; }

    /// <summary>
    /// Encapsulate: Random.Shared.GetItems(chars, length)
    /// </summary>
    public string GenerateNewRandomString();
}
