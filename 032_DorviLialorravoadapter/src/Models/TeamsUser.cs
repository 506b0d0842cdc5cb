/*
 * Pairs a user id with an email address; AdditionalRawData holds a list of these.
 */
namespace DorviLia.lorravoadapter.Models;
public class TeamsUser
{
    public string Id { get; set; }
    public string EmailAddress { get; set; }

}
