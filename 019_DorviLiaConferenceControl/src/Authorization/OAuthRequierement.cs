/*
 * Authorization requirement holding a read-only group id, set once in the constructor, for a
 * handler to evaluate.
 */
using Microsoft.AspNetCore.Authorization;

namespace DorviLia.ConferenceControl.Authorization
{
    public class OAuthRequierement : IAuthorizationRequirement
    {
        public string GroupId { get; }

        public OAuthRequierement(string groupId)
        {
            GroupId = groupId;
        }
    }
}
