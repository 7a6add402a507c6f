using System;
using System.ComponentModel;

namespace EldeTor.Licensing.Exceptions
{
    /// <summary>
    /// Thrown when the duration or the expiration date of the serial has passed.
    /// </summary>
    public class SerialKeyExpiredException : LicenseException
    {
        public SerialKeyExpiredException(Type type, object instance, string message)
            : base(type, instance, message) { }
    }
}
