using System;

namespace NormeVex.AccessRules
{
    /// <summary>
    /// Describes and software access key.
    /// </summary>
    public class SoftwareAccessKey
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="SoftwareAccessKey"/> class by a Bread string.
        /// </summary>
        /// <param name="clientAppCodeBread">The client application code bread.</param>
        /// <exception cref="ArgumentException">
        /// Invalid application identifier.;clientAppCodeBread
        /// or
        /// Invalid software identifier.;clientAppCodeBread
        /// </exception>
        public SoftwareAccessKey(string clientAppCodeBread)
        {
            string[] appNameAndSwID;

            string[] swQualifier;


            appNameAndSwID = clientAppCodeBread.Split(new char[] { '@' },
                StringSplitOptions.RemoveEmptyEntries);

            if (appNameAndSwID == null || appNameAndSwID.Length != 2)
            {
                throw new ArgumentException("Invalid application identifier.", "clientAppCodeBread");
            }

            swQualifier = appNameAndSwID[1].Split(new char[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries);

            if (swQualifier == null || swQualifier.Length < 2)
            {
                throw new ArgumentException("Invalid software identifier.", "clientAppCodeBread");
            }


            int i = 0;

            Identifier = swQualifier[i++].ToUpper();

            Modus = null;

            if (swQualifier.Length > 2)
            {
                Modus = swQualifier[i++].ToUpper();
            }

            Version = swQualifier[i++];

        }

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public string Identifier { get; private set; }

        /// <summary>
        /// Gets the modus.
        /// </summary>
        /// <value>The modus.</value>
        public string Modus { get; private set; }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>The version.</value>
        public string Version { get; private set; }
    }
}
