/*
 * Extends a calendar connection with a Microsoft environment, a client id, a tenant id and a
 * secret, each limited to 50 characters. It provides a copy constructor and value equality.
 * Equality and hashing use Id, Name and the four Graph settings but not Connected.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.Validation;
using System;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.V2
{
    public class GraphConnection : CalendarConnection
    {
        [Display(Name = "Microsoft Environment")]
        public GraphEnvironment MicrosoftEnvironment { get; set; }

        [Required]
        [StringLength(50)]
        [StigInputValidation]
        [Display(Name = "Client ID")]
        public string ClientId { get; set; } = string.Empty;

        [Required]
        [StringLength(50)]
        [StigInputValidation]
        [Display(Name = "Tenant ID")]
        public string TenantId { get; set; } = string.Empty;

        [Required]
        [PasswordLength(50)]
        [StigInputValidation]
        [Display(Name = "Client Secret")]
        public string ClientSecret { get; set; } = string.Empty;

        /// <summary>
        /// Copies every setting field by field, Connected included. The argument must not be null,
        /// because it is read directly.
        /// </summary>
        public GraphConnection(GraphConnection graphConnection)
        {
            Id = graphConnection.Id;
            Name = graphConnection.Name;
            ClientId = graphConnection.ClientId;
            TenantId = graphConnection.TenantId;
            ClientSecret = graphConnection.ClientSecret;
            MicrosoftEnvironment = graphConnection.MicrosoftEnvironment;
            Connected = graphConnection.Connected;
        }

        /// <summary>
        /// Leaves the strings at their empty defaults and the environment at its default value.
        /// </summary>
        public GraphConnection()
        {
        }

        /// <summary>
        /// Connected is left out, so two connections with the same settings are equal even when
        /// only one of them is connected.
        /// </summary>
        private bool Equals(GraphConnection other)
        {
            return Id == other.Id &&
                   Name == other.Name &&
                   ClientId == other.ClientId &&
                   TenantId == other.TenantId &&
                   ClientSecret == other.ClientSecret &&
                   MicrosoftEnvironment == other.MicrosoftEnvironment;
        }

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check keeps an instance of a subclass from equaling a
            // GraphConnection.
            if (obj.GetType() != GetType()) return false;
            return Equals((GraphConnection)obj);
        }

        /// <summary>
        /// Uses the same six fields as Equals, so equal connections hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(Id, Name, ClientId, TenantId, ClientSecret, MicrosoftEnvironment);
        }
    }
}
