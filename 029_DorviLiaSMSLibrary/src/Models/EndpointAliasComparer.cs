/*
 * Treats two endpoints as equal when their aliases match without regard to case, and hashes them
 * to match.
 */
using System;
using System.Collections.Generic;
using DorviLia.Appliance.Core.Library.ExtensionMethods;

namespace DorviLia.SMS.Library.Models
{
    public class EndpointAliasComparer : IEqualityComparer<Endpoint>
    {
        public bool Equals(Endpoint? x, Endpoint? y)
        {
            return x.Alias.EqualsIgnoreCase(y.Alias);
        }

        public int GetHashCode(Endpoint obj)
        {
            // The hash must agree with Equals, so "Room1" and "ROOM1" get the same ordinal
            // ignore-case hash.
            var hashCode = StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Alias);
            return hashCode;
        }
    }
}
