/*
 * Extends a calendar connection with a client id and secret, a refresh token and an email, each
 * checked by length and input attributes. It also gives the class value equality over those four
 * fields plus the inherited Id and Name.
 */
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Validation;
using System;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.V2
{
    public class GoogleCalendarWithUserAccount : CalendarConnection
    {
        [Required]
        [StringLength(256)]
        [StigInputValidation]
        [Display(Name = "Client ID")]
        public string ClientId { get; set; } = string.Empty;

        [Required]
        [PasswordLength(256)]
        [StigInputValidation]
        [Display(Name = "Client Secret")]
        public string ClientSecret { get; set; } = string.Empty;

        [Display(Name = "Refresh Token")]
        [StigInputValidation]
        public string RefreshToken { get; set; } = string.Empty;

        [Display(Name = "Email")]
        [StigInputValidation]
        public string Email { get; set; } = string.Empty;

        /// <summary>
        /// Compares six fields. Any other inherited state is not compared.
        /// </summary>
        private bool Equals(GoogleCalendarWithUserAccount other)
        {
            return Id == other.Id &&
                   Name == other.Name &&
                   ClientId == other.ClientId &&
                   ClientSecret == other.ClientSecret &&
                   RefreshToken == other.RefreshToken &&
                   Email == other.Email;
        }

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Comparing exact runtime types means an instance of a subclass never equals an
            // instance of this class, even when their fields match.
            if (obj.GetType() != GetType()) return false;
            return Equals((GoogleCalendarWithUserAccount)obj);
        }

        /// <summary>
        /// Hashes the same six fields that Equals compares, so equal objects hash alike. The
        /// properties are settable, so changing one while the object is a dictionary key or set
        /// member changes its hash.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(Id, Name, ClientId, ClientSecret, RefreshToken, Email);
        }
    }
}
