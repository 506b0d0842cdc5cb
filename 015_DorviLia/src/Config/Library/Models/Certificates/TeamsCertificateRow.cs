using System;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.Certificates
{
    /// <summary>
    /// Teams Certificate Storage
    /// </summary>
    public class TeamsCertificateRow
    {
        /// <summary>
        /// Gets or sets the certificate.
        /// </summary>
        /// <value>
        /// The certificate.
        /// </value>
        public string Certificate { get; set; }
/// <summary>
/// Gets or sets the certificate password.
/// </summary>
/// <value>
/// The certificate password.
/// </value>
        public string CertificatePassword { get; set; }

        /// <summary>
        /// Gets or sets the name of the endpoints user principal.
        /// </summary>
        /// <value>
        /// The name of the endpoints user principal.
        /// </value>
        [Display(Name="User Principal Name")]
        public string UserPrincipalName { get; set; }

        /// <summary>
        /// Gets or sets the Azure Cloud Environment to use.
        /// </summary>
        /// <value>
        /// The name of the Azure Cloud environment.
        /// </value>
        [Display(Name="Teams Cloud Environment")]
        public string CertificateCloudEnvironment { get; set; }

        /// <summary>
        /// Creation date
        /// </summary>
        public DateTimeOffset CreatedAt { get; set; }

        /// <summary>
        /// Modified date
        /// </summary>
        public DateTimeOffset ModifiedAt { get; set; }

        /// <summary>
        /// Certificate Expires Date.
        /// </summary>
        [Display(Name="Expiry")]
        public DateTimeOffset ExpiresAt { get; set; }

        /// <summary>
        /// Determines whether the specified row is equal to this instance.
        /// </summary>
        /// <param name="other">The row to compare with the current object.</param>
        /// <returns>
        ///   <c>true</c> if the specified row is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        protected bool Equals(TeamsCertificateRow other)
        {
            return Certificate == other.Certificate && CertificatePassword == other.CertificatePassword &&  UserPrincipalName == other.UserPrincipalName && CertificateCloudEnvironment == other.CertificateCloudEnvironment && ExpiresAt == other.ExpiresAt;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object" /> is equal to this instance.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="T:System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((TeamsCertificateRow) obj);
        }

        /// <summary>Returns a hash code for this instance.</summary>
        /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.</returns>
        public override int GetHashCode()
        {
            return HashCode.Combine(Certificate, CertificatePassword, UserPrincipalName, CertificateCloudEnvironment, ExpiresAt);
        }
    }
}
