/// <summary>
/// Single-method contract answering IsStigModeEnabled as a boolean.
/// </summary>
public interface IStigHelper
{
    bool IsStigModeEnabled();
}
