using System;
using System.ComponentModel;

namespace EldeTor.Licensing.Exceptions
{
    /// <summary>
    /// Thrown when the calculated machine ID in the license key does not match the protected type’s machine ID.
    /// </summary>
    public class MachineIDException : LicenseException
    {
        /// <summary>
        /// Adds no state; the exception type itself tells handlers the machine ID did not match.
        /// </summary>
        public MachineIDException(Type type, object instance, string message)
            : base(type, instance, message) { }
    }
}
