using System;
using System.ComponentModel;

namespace EldeTor.Licensing.Exceptions
{
    /// <summary>
    /// Thrown when a particular feature is required and not licensed on a protected type.
    /// </summary>
    public class FeatureNotLicensedException : LicenseException
    {
        /// <summary>
        /// Passes the protected type, its instance and the message to LicenseException unchanged.
        /// </summary>
        public FeatureNotLicensedException(Type type, object instance, string message)
            : base(type, instance, message) { }
    }
}
