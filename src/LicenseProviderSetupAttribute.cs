using System;

namespace EldeTor.Licensing
{
    /// <summary>
    /// Use this attribute on the concrete LicenseProvider class to give it its encrypted setup and
    /// the Rijndael Key and IV that decrypt it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class LicenseProviderSetupAttribute : Attribute
    {
        public string Setup { get; private set; }
        public byte[] Key { get; private set; }
        public byte[] IV { get; private set; }

        public LicenseProviderSetupAttribute(string setup, byte[] key, byte[] iv)
        {
            Setup = setup;
            Key = key;
            IV = iv;
        }
    }
}
