using System;
using System.ComponentModel;

namespace EldeTor.Licensing.Exceptions
{
    /// <summary>
    /// Thrown when the software expiration date set up for the protected type has passed.
    /// </summary>
    public class SoftwareExpiredException : LicenseException
    {
        public SoftwareExpiredException(Type type, object instance, string message)
            : base(type, instance, message) { }
    }
}
