/*
 * Holds certificate settings whose getters fall back to fixed defaults when the stored value is
 * null or empty: name "cert", type ".pfx" and location "Cert/". Because the check is
 * IsNullOrEmpty, setting an empty string reads back as the default and never as an empty value.
 */
namespace DorviLia.ConferenceControl.Models
{
    public class CertSettings
    {
        /// <summary>
        /// Backing fields keep exactly what was set, including null; only the getters substitute
        /// defaults, so the stored state cannot be told apart from an unset one through the
        /// properties.
        /// </summary>
        private string _name;
        private string _type;
        private string _password;
        private string _defaultLocation;
        public string Name
        {
            get
            {
                if (string.IsNullOrEmpty(_name))
                {
                    return "cert";
                }

                return _name;
            }
            set
            {
                _name = value;
            }
        }
        public string Type
        {
            get
            {
                if (string.IsNullOrEmpty(_type))
                {
                    return ".pfx";
                }
                return _type;
            }
            set
            {
                _type = value;
            }
        }
        
        /// <summary>
        /// Like the other properties, reading this returns a fixed built-in string whenever no
        /// non-empty password has been set.
        /// </summary>
        public string Password
        {
            get
            {
                if (string.IsNullOrEmpty(_password))
                {
                    return "CERT_PASSWORD_PLACEHOLDER";
                }
                return _password;
            }
            set
            {
                _password = value;
            }
        }
        /// <summary>
        /// The default location ends in a slash, so a file name can be appended to it directly.
        /// </summary>
        public string DefaultLocation
        {
            get
            {
                if (string.IsNullOrEmpty(_defaultLocation))
                {
                    return "Cert/";
                }
                return _defaultLocation;
            }
            set
            {
                _defaultLocation = value;
            }
        }
    }
}
