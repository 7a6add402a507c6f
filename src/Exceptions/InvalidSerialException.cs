using System;
using System.ComponentModel;

namespace EldeTor.Licensing.Exceptions
{
    /// <summary>
    /// Thrown when the serial is not valid or when no serial at all is provided.
    /// </summary>
    public class InvalidSerialException : LicenseException
    {
        /// <summary>
        /// Adds no state; the exception type itself tells handlers the serial was missing or
        /// invalid.
        /// </summary>
        public InvalidSerialException(Type type, object instance, string message)
            : base(type, instance, message) { }
    }
}
