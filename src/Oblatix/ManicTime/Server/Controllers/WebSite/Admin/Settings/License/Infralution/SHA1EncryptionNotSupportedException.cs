namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution
{
    using System;

    /// <summary>
    /// Thrown when SHA1 encryption is not supported on this system
    /// </summary>
    public class SHA1EncryptionNotSupportedException : Exception
    {
        /// <summary>
        /// Creates a new SHA1EncryptionNotSupportedException
        /// </summary>
        public SHA1EncryptionNotSupportedException()
        {
        }

        /// <summary>
        /// Creates a new SHA1EncryptionNotSupportedException with the specified message
        /// </summary>
        public SHA1EncryptionNotSupportedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Creates a new SHA1EncryptionNotSupportedException with the specified message and inner exception
        /// </summary>
        public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
