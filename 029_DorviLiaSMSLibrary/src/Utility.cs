using System;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Net.Mail;

namespace DorviLia.SMS.Library;

public static class Utility
{
    /// <summary>
    /// Generates an 8 character string of alphanumerics.
    /// Async functionality is not enabled for this method.
    /// </summary>
    /// <returns> New randomish string 8 chars long.</returns>
    public static string Get8CharacterRandomString()
    {
        // GetRandomFileName yields 8 characters, a dot and 3 more. Dropping the dot and taking the
        // first 8 keeps the name part, which holds lowercase letters and digits.
        return Path.GetRandomFileName().Replace(".", "").Substring(0, 8);
    }

    /// <summary>
    /// Gets the domain from an email address.
    /// </summary>
    /// <param name="emailAddress"> Any email address</param>
    /// <returns> Domain, if any, from the provided email address.</returns>
    public static string GetDomainFromEmailAddress(string emailAddress)
    {
        string domain = "";
        // Null, empty or malformed input is swallowed, and the method then returns an empty
        // string, never null.
        try
        {
            var address = new MailAddress(emailAddress);
            domain = address.Host.ToLower();
        }
        catch (Exception)
        {

        }
        return domain;
    }

    /// <summary>
    /// Get description from an enum
    /// </summary>
    /// <param name="value">Enum to be processed</param>
    /// <returns>Description property of enum</returns>
    public static string GetEnumDescription(this Enum value)
    {
        // Returns null when the value is not a single named member, such as a combined flag or a
        // cast number, or when the member has no Description attribute.
        Type type = value.GetType();
        var name = Enum.GetName(type, value);
        if (name != null)
        {
            var field = type.GetField(name);
            if (field != null)
            {
                if (Attribute.GetCustomAttribute(field,
                        typeof(DescriptionAttribute)) is DescriptionAttribute attr)
                {
                    return attr.Description;
                }
            }
        }
        return null;
    }

}
