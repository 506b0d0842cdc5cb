/*
 * Shapes Keycloak role data for Json.NET: the realm and the account each carry a list of role
 * names. KeycloakRolesResolver renames the property that would be named "Realm" to the name given
 * to its constructor, so the realm roles are read from or written under a JSON key chosen at run
 * time.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace DorviLia.ConferenceControl.Models
{
    public class KeycloakRoleRealm
    {
        public Realm Realm { get; set; }
        public Account account { get; set; }
        
    }

    public class Account
    {
        public List<string> roles { get; set; }
    }
    public class Realm
    {
        public List<string> roles { get; set; }
    }

    public class KeycloakRolesResolver : DefaultContractResolver
    {
        public static readonly KeycloakRolesResolver Instance = new KeycloakRolesResolver();
        string propertyName;

        public KeycloakRolesResolver() { }
        public KeycloakRolesResolver(string name)
        {
            propertyName = name;
        }
        protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);

            // The check runs after base naming, so it matches the member name unless an attribute
            // has already renamed the property.
            if (property.PropertyName == "Realm")
            {
                property.PropertyName = propertyName;
             }
            
            return property;
        }
    }
}
