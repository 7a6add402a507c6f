using System;
using System.ComponentModel;

namespace EldeTor.Licensing.Exceptions
{
    /// <summary>
    /// Thrown when the trial period has ended or no trial is offered and no serial is provided.
    /// </summary>
    public class TrialExpiredException : LicenseException
    {
        public TrialExpiredException(Type type, object instance, string message)
            : base(type, instance, message) { }
    }
}
