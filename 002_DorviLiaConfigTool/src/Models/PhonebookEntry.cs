/*
 * A phonebook contact record whose string fields start as empty strings rather than null.
 */
namespace DorviLia.ConfigTool.Models;

public class PhonebookEntry
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string SipUri { get; set; } = string.Empty;
    public string H323Address { get; set; } = string.Empty;
}
