namespace DorviLia.Config.Library.Utils
{
  public static class StringCleanup
  {
    /// <summary>
    /// Null or empty gives null. Whitespace only gives an empty string, not null.
    /// </summary>
    public static string? CleanString(string? input)
    {
      if (string.IsNullOrEmpty(input))
      {
        return null;
      }

      //This will remove vertical tabs, like carriage return.. 
      return new string(input.Where(c => !char.IsControl(c)).ToArray()).Trim();
    }

  }
}
