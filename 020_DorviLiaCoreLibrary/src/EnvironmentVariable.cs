/*
 * Reads environment variables as bool, int or string, with a fallback when a variable is unset or
 * cannot be parsed.
 */
using System;
using System.Security.Authentication;

namespace DorviLia.Core.Library;

public static class EnvironmentVariable
{
    /// <summary>
    /// Method to Get environment variables
    /// </summary>
    public static bool GetBool(string name, bool defaultValue = false)
    {
        var val = Environment.GetEnvironmentVariable(name);
        if (val == null)
            return defaultValue;
        // A set value is true only if it trims to "true" in any case, so "1" or "yes" give false
        // even when defaultValue is true.
        return val.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
    }

  
    
    public static int GetInt(string name)
    {
        string val = Environment.GetEnvironmentVariable(name);
        int output = 0;
        // Unset and non-numeric values both give 0.
        if (int.TryParse(val, out output))
            return output;
        else
            return 0;
    }

    public static string GetString(string name)
    {
        var val = Environment.GetEnvironmentVariable(name);
        return val;
    }


 
}
