using System;

namespace EldeTor.Licensing.Exceptions
{
    /// <summary>
    /// Thrown when the LicenseProvider setup is missing, cannot be decrypted or has no PrivateKey.
    /// </summary>
    public class LicenseSetupException : Exception
    {
        public LicenseSetupException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
