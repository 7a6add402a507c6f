/*
 * Uses xUnit to exercise trials, serials and stored state through small Protected subclasses. Each
 * of these subclasses validates in its constructor under its own attributes. Providers keep shared
 * static state in PropertyBag, so test parallelization is off, and each test instance clears the
 * store first. Tests move stored dates backwards or forwards to simulate time passing without
 * waiting.
 */
using System;
using System.ComponentModel;
using EldeTor.Licensing.Exceptions;
using EldeTor.Licensing.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldeTor.Licensing.Tests
{
    /// <summary>
    /// Provider and WrongKeyProvider share this text and IV, so only their keys differ.
    /// </summary>
    public static class Setup
    {
        // AppName "EldeTor.Licensing.Tests", PrivateKey "tests-private-key", TrialDuration 14, TrialFeature0 true.
        public const string Text = "sR5FdVpVsEc5moChF9Ws988IEPKDhy4w_yCIQgTGlZNGSLIMNzeHi-7hw7YSKgyUjZ0dYFkAKPokLYpT6A1yGEItLshzKPB71i8v1XUiYX3N8DaOclGGq3gnvi-ru2Le8D03IYckZiexCZ5ReHKnKCP5v26gJPBXi6zvJFOkeeZDNZywuBuOIbbGLcdcOzMuvMqTdUP_GM6OeV-Ubepnc1uwWlV80P5RbqlWoz2fJ_UPRanBYqB6ngTwzYpuNn9PCaYoMho0ZlGyV-B_d34ImECbyZ7CA58lC_ZljX249IS8lQCmehjfaAL8ZC1-uyIiu9MUN0UpsPb4ewOpVOsl2Nz90sMReElkqO59Vxe1renhNImzwd24kDePNRweFhVv3c1JqE6FA1TLGpqKIfJBb5zxljGyPBrQXXOveHbw8QRPVXHAJti_1YT9CwwLoW_laqfrm38A8duO1o7jHmAgY-cg-MLKn6VzKD-4JppSU6DAcaX_ptqSX5I63t278trDF-_L7wBJWp8CDwsQ5ThTn1e1JZHhr2kNFfD8XYzzYygM1zCim0KmC7mLtpMwuwiD5RTJrZfg12DNPyNuAbKHyYy7UbzXxL_F_UlJEzTbCvV_K7WamLLccXUjKO3_7TPLiesgAyEguOjjjSBzLz9D5ejYbwrslecO4hb04guxSzh14giWpH_iluGhtOL7wmfRUBcF13hB5HrgiWYKhXIRLesDAl36sSFZ0zn_F23ZzqulvGk_xoq7bZeVPCWMXydm-xpopLWjP9AXN3KyrH31QhHre6xQty2-5ez6ArbXdKIpJ89Cta8KVPvmSJx5Zndl7ET7fvXBvlNntXX6o9ucgGpI2_RcPp7y_z32-XdsnapmkYEspsZZRjLN1d3xyWybN58TMZf1TV2AGl1jLvuzVsWX9tjQBqc1pVypDN9bX3USkN1BG2X4ElTYVQputLJAWGqBGaffyds3jLumuOrDNcjNmIJ8nNgrKkeSaVppzshbIv1U1ivGQ9v5wMvkOl6CDBROe3AqQwiyki-fwaT3atsh7MuTNmkssQItPP6BPUuZ8zN8H9JgQfN7JvdRIBGFOQ9KGSTvua7hAq-B-oijW1Bf8MHWHzSGI8mnouf0j_EXs_fRDXYi63me5Zdybpl1wn6lhRVU5qa7Ndz92CKZIt9FmYTDl6Lemfm5RJTSknE";
    }

    [LicenseProviderSetup(Setup.Text,
        new byte[] { 0x33, 0xCF, 0x7F, 0xC1, 0xB8, 0x4C, 0x33, 0x23, 0x23, 0x59, 0xE2, 0xE1, 0x85, 0x9C, 0x2F, 0x34 },
        new byte[] { 0xBB, 0xCA, 0xDE, 0xB4, 0x43, 0xD3, 0x95, 0x71, 0x38, 0x3F, 0x34, 0xBE, 0x13, 0x45, 0xD2, 0xF7 })]
    public class Provider : LicenseProvider<Provider> { }

    /// <summary>
    /// Decrypting with this key fails, so its constructor throws LicenseSetupException.
    /// </summary>
    [LicenseProviderSetup(Setup.Text,
        new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 },
        new byte[] { 0xBB, 0xCA, 0xDE, 0xB4, 0x43, 0xD3, 0x95, 0x71, 0x38, 0x3F, 0x34, 0xBE, 0x13, 0x45, 0xD2, 0xF7 })]
    public class WrongKeyProvider : LicenseProvider<WrongKeyProvider> { }

    /// <summary>
    /// Without any setup attribute the constructor throws LicenseSetupException.
    /// </summary>
    public class NoSetupProvider : LicenseProvider<NoSetupProvider> { }

    /// <summary>
    /// It has no attribute; the software-expiry test assigns its SetupProperties directly before
    /// constructing it.
    /// </summary>
    public class ExpiringProvider : LicenseProvider<ExpiringProvider> { }

    public abstract class Protected
    {
        public License License;
        /// <summary>
        /// GetType() makes each subclass's own LicenseProvider and LicenseFeature attributes drive
        /// validation.
        /// </summary>
        protected Protected() { License = (License)LicenseManager.Validate(GetType(), this); }
    }

    [LicenseProvider(typeof(Provider))]
    public class Plain : Protected { }

    [LicenseProvider(typeof(Provider)), LicenseFeature(LicenseFeature.User0)]
    public class User0 : Protected { }

    [LicenseProvider(typeof(Provider)), LicenseFeature(LicenseFeature.User1)]
    public class User1 : Protected { }

    /// <summary>
    /// NoTrial keeps the trial from covering User0 here, so only a serial can license this type.
    /// </summary>
    [LicenseProvider(typeof(Provider)), LicenseFeature(LicenseFeature.User0 | LicenseFeature.NoTrial)]
    public class User0NoTrial : Protected { }

    [LicenseProvider(typeof(ExpiringProvider))]
    public class Expiring : Protected { }

    public class LicenseProviderTests
    {
        const string PrivateKey = "tests-private-key";
        readonly Provider provider = new Provider();

        public LicenseProviderTests()
        {
            // xUnit creates a new instance for each test, so every test starts with no serial and
            // a fresh trial.
            provider.ClearPropertyBag();
        }

        /// <summary>
        /// The default arguments let callers pass only the fields that their chosen feature flags
        /// need.
        /// </summary>
        static string Issue(SerialNumberFeature features, ushort duration = 0, DateTime expiration = default(DateTime), string machineID = null)
        {
            SerialNumber serial = new SerialNumber(PrivateKey) { UserID = 42, Features = features, Duration = duration, Expiration = expiration, MachineID = machineID };
            return serial.EncodeSerial();
        }

        [Fact]
        public void SetupIsDecryptedOrRefused()
        {
            Assert.Equal("EldeTor.Licensing.Tests", Provider.SetupProperties["AppName"]);
            Assert.Equal(14, Provider.SetupProperties["TrialDuration"]);
            Assert.Equal(true, Provider.SetupProperties["TrialFeature0"]);

            Assert.Throws<LicenseSetupException>(() => new WrongKeyProvider());
            Assert.Throws<LicenseSetupException>(() => new NoSetupProvider());
        }

        [Fact]
        public void TrialGrantsTrialFeaturesUntilItEnds()
        {
            License license = new User0().License;
            Assert.Equal("Trial", license.LicenseKey);
            Assert.True(license.IsTrial);
            // A fresh trial reports the full 14 days from TrialDuration in the setup.
            Assert.Equal(14, license.TrialLeft);
            Assert.Equal(LicenseFeature.User0, license.Features);
            Assert.Throws<FeatureNotLicensedException>(() => new User0NoTrial());
            Assert.Throws<FeatureNotLicensedException>(() => new User1());

            // A start 15 days back puts the 14-day trial past its end.
            Provider.PropertyBag.Properties["TrialStart"] = DateTime.Now.AddDays(-15);
            Assert.Throws<TrialExpiredException>(() => new Plain());
            // After the trial ends, a type that needs a feature reports the missing feature
            // instead of the expired trial.
            Assert.Throws<FeatureNotLicensedException>(() => new User0());
        }

        [Fact]
        public void TrialEndsWhenTheClockIsTurnedBack()
        {
            // A last check stored one day in the future looks like a clock that was turned back,
            // and that ends the trial.
            Provider.PropertyBag.Properties["TrialLastCheck"] = DateTime.Now.AddDays(1);
            Assert.Throws<TrialExpiredException>(() => new Plain());
        }

        [Fact]
        public void SerialRoundTrips()
        {
            SerialNumberFeature features = SerialNumberFeature.User0 | SerialNumberFeature.User7 | SerialNumberFeature.Duration | SerialNumberFeature.Expiration | SerialNumberFeature.MachineID;
            DateTime expiration = new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            SerialNumber issued = new SerialNumber(PrivateKey) { UserID = 42, Features = features, Duration = 30, Expiration = expiration, MachineID = provider.CalculateMachineCode(), UserData = new byte[] { 1, 2, 3 } };
            string serial = issued.EncodeSerial();

            SerialNumber read = new SerialNumber(PrivateKey);
            // The lower-cased serial still decodes, so case does not matter to DecodeSerial.
            Assert.True(read.DecodeSerial(serial.ToLower()));
            Assert.Equal(42u, read.UserID);
            Assert.Equal(features, read.Features);
            Assert.Equal(30, read.Duration);
            Assert.Equal(expiration, read.Expiration);
            // Four CRC bytes make 32 bits: 6 whole Base32 characters plus 1 padded character,
            // giving 7.
            Assert.Equal(7, read.MachineID.Length);
            Assert.Equal(provider.CalculateMachineCode(), read.MachineID);
            Assert.Equal(new byte[] { 1, 2, 3 }, read.UserData);

            // A wrong key, shifted text, and '1' (which is outside the Base32 alphabet) all give
            // false rather than an exception.
            Assert.False(new SerialNumber("another-key").DecodeSerial(serial));
            Assert.False(new SerialNumber(PrivateKey).DecodeSerial(serial.Substring(1) + "A"));
            Assert.False(new SerialNumber(PrivateKey).DecodeSerial("1" + serial.Substring(1)));
        }

        [Fact]
        public void RegisteredSerialLicensesItsFeatures()
        {
            string serial = Issue(SerialNumberFeature.User0);
            Assert.True(provider.ValidateSerial(serial));
            // Validating a serial stores nothing, as the null check below shows.
            Assert.False(provider.ValidateSerial(serial.Substring(5)));
            Assert.Null(provider.SerialNumber);

            provider.SerialNumber = serial;
            License license = new User0().License;
            Assert.Equal(serial, license.LicenseKey);
            Assert.False(license.IsTrial);
            Assert.Equal(LicenseFeature.User0, license.Features);
            // A new Provider instance reads the same serial, which shows the serial was stored.
            Assert.Equal(serial, new Provider().SerialNumber);
            Assert.Throws<FeatureNotLicensedException>(() => new User1());

            provider.SerialNumber = "AAAAA-BBBBB";
            // A stored serial that is invalid is refused outright; validation does not fall back
            // to the trial.
            Assert.Throws<InvalidSerialException>(() => new Plain());
        }

        [Fact]
        public void TimeLimitedSerialExpires()
        {
            string serial = Issue(SerialNumberFeature.User0 | SerialNumberFeature.Duration, 30);
            provider.SerialNumber = serial;
            Assert.Equal(30, provider.SerialDurationLeft);
            // The serial's start is stored under its text plus "_Start"; moving it back 31 days
            // exceeds the 30-day duration.
            Provider.PropertyBag.Properties[serial + "_Start"] = DateTime.Now.AddDays(-31);
            Assert.Throws<SerialKeyExpiredException>(() => new User0());

            // An expiration date of yesterday is refused even though this serial has no duration
            // limit.
            provider.SerialNumber = Issue(SerialNumberFeature.User0 | SerialNumberFeature.Expiration, expiration: DateTime.Now.AddDays(-1));
            Assert.Throws<SerialKeyExpiredException>(() => new User0());
        }

        [Fact]
        public void MachineBoundSerialOnlyLicensesItsMachine()
        {
            provider.SerialNumber = Issue(SerialNumberFeature.User0 | SerialNumberFeature.MachineID, machineID: provider.CalculateMachineCode());
            Assert.False(new User0().License.IsTrial);

            provider.SerialNumber = Issue(SerialNumberFeature.User0 | SerialNumberFeature.MachineID, machineID: "AAAAAAA");
            Assert.Throws<MachineIDException>(() => new User0());
        }

        [Fact]
        public void ExpiredSoftwareRefusesEvenAValidSerial()
        {
            PropertyBag setup = new PropertyBag();
            setup["AppName"] = "EldeTor.Licensing.Tests.Expiring";
            setup["PrivateKey"] = PrivateKey;
            // The software expiry date is already past, so validation refuses even though the
            // serial below is valid.
            setup["SoftwareExpiration"] = true;
            setup["SoftwareExpirationDate"] = DateTime.Now.AddDays(-1);
            ExpiringProvider.SetupProperties = setup;
            ExpiringProvider expiring = new ExpiringProvider();
            expiring.ClearPropertyBag();
            expiring.SerialNumber = Issue(SerialNumberFeature.None);

            Assert.Throws<SoftwareExpiredException>(() => new Expiring());
        }

        [Fact]
        public void StoreKeepsValuesUntilCleared()
        {
            DateTime start = DateTime.Now.AddDays(-20);
            Provider.PropertyBag.Properties["TrialStart"] = start;
            Provider.PropertyBag.Properties["Text"] = "text";
            Provider.PropertyBag.Properties["Number"] = 5;
            Provider.PropertyBag.Properties["Flag"] = true;
            // The values are saved and then read back through a new IsolatedStoragePropertyBag, so
            // each one must keep its type (DateTime, string, int, bool) on the way through
            // storage.
            provider.SavePropertyBag();

            PropertyBag saved = new IsolatedStoragePropertyBag(Provider.PropertyBag.StoreName).Properties;
            Assert.Equal(start, saved["TrialStart"]);
            Assert.Equal("text", saved["Text"]);
            Assert.Equal(5, saved["Number"]);
            Assert.Equal(true, saved["Flag"]);

            provider.ClearPropertyBag();
            // Clearing also empties the saved store, and the next validation starts a new 14-day
            // trial.
            Assert.Equal(0, new IsolatedStoragePropertyBag(Provider.PropertyBag.StoreName).Properties.Count);
            Assert.Equal(14, new Plain().License.TrialLeft);
        }
    }
}
