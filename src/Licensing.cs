using System;
using System.ComponentModel;
using EldeTor.Licensing.Exceptions;
using System.Management;

namespace EldeTor.Licensing
{
    /// <summary>
    /// This is a matrix of bits used in the serial
    /// </summary>
    [Flags]
    public enum SerialNumberFeature
    {
        /// <summary>
        /// Only the low 16 bits are kept, because EncodeSerial writes the features as a UInt16.
        /// </summary>
        None = 0,
        Duration = 1,       // Has Duration
        MachineID = 2,      // Has Machine ID
        Expiration = 4,     // Has Expiration date
        RESERVED2 = 8,
        RESERVED3 = 16,
        RESERVED4 = 32,
        RESERVED5 = 64,
        RESERVED6 = 128,
        /// <summary>
        /// User bits use the same values as LicenseFeature.User0 through User7, 256 to 32768.
        /// </summary>
        User0 = 256,
        User1 = 512,
        User2 = 1024,
        User3 = 2048,
        User4 = 4096,
        User5 = 8192,
        User6 = 16384,
        User7 = 32768
    }

    /// <summary>
    /// This is a matrix of bits that specify which features are to be licensed. 
    /// You may select LicenseFeature.User0 thru User7 as your own customizable feature set for each project.
    /// You may also do something like LicenseFeature.User0 | LicenseFeature.User6 for better flexibility in your projects.
    /// </summary>
    [Flags]
    public enum LicenseFeature
    {
        None = 0,
        /// <summary>
        /// Use this flag to disable Trials of the protected type.
        /// </summary>
        NoTrial = 1,
        
        /// <summary>
        /// These match SerialNumberFeature's user bits numerically, so the two enums' user flags
        /// line up.
        /// </summary>
        User0 = 256,
        User1 = 512,
        User2 = 1024,
        User3 = 2048,
        User4 = 4096,
        User5 = 8192,
        User6 = 16384,
        User7 = 32768
    }

    /// <summary>
    /// Use this attribute to specify the required license features and version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class LicenseFeatureAttribute : Attribute
    {
        public LicenseFeature Feature { get; private set; }
        /// <summary>
        /// This is a public field that the constructor never sets, so it stays 0 unless given as a
        /// named attribute argument.
        /// </summary>
        public double version;

        public LicenseFeatureAttribute(LicenseFeature feature)
        {
            Feature = feature;
        }
    }
    
    public class License : System.ComponentModel.License
    {
        string _LicenseKey;
        public License(string licenseKey)
        {
            _LicenseKey = licenseKey;
        }

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public override void Dispose() { }

        #region External Properties

        public bool IsTrial { get; set; }
        public int TrialLeft { get; set; }
        public LicenseFeature Features { get; set; }

        public override string LicenseKey
        {
            get { return _LicenseKey; }
        }

        #endregion
    }
    
}
