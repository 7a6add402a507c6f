/*
 * Enforces component licensing through the .NET LicenseProvider model. The first instance decrypts
 * and deserializes setup settings from a class attribute. It then opens an isolated-storage
 * property bag named after the application and decodes the stored serial into a shared
 * SerialNumber. GetLicense checks these in order: software expiry, requested feature flags, the
 * stored serial (validity, duration or expiry, machine binding), and finally trial state. It
 * returns a License or throws a specific exception. The static state exists once per closed
 * generic type, so the constructor must run before any member that locks PropertyBag. Timestamps
 * kept in the bag are compared with the clock to treat a clock set backwards as expiry.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Management;
using EldeTor.Licensing.Utils;
using EldeTor.Licensing.Exceptions;

namespace EldeTor.Licensing
{
    public class LicenseProvider<T> : LicenseProvider
    {
        /// <summary>
        /// Persistent per-user store for the serial, trial start and last-check timestamps; it also
        /// serves as the lock object for every member, so it must be non-null before they are used.
        /// </summary>
        public static IsolatedStoragePropertyBag PropertyBag;
        /// <summary>
        /// Decrypted setup settings, such as AppName, PrivateKey, TrialDuration, the
        /// TrialFeature0..7 flags and the software expiration settings; they are read only after
        /// the constructor fills them.
        /// </summary>
        public static PropertyBag SetupProperties;
        /// <summary>
        /// Decoded form of the stored serial; it is re-decoded whenever the stored serial changes,
        /// so its IsValid, Features, Duration, Expiration and MachineID reflect the bag's
        /// "SerialNumber" entry.
        /// </summary>
        static SerialNumber _SerialNumber;

        public LicenseProvider() : base()
        {
            if (SetupProperties == null)
            {
                string serialization = null;
                byte[] Key = null;
                byte[] IV = null;
                // Attributes are read from the runtime type of the instance, so the setup
                // attribute is expected on the derived provider class; if several are present, the
                // last one wins.
                Attribute[] attributes = Attribute.GetCustomAttributes(this.GetType());
                foreach (Attribute attr in attributes)
                {
                    if (attr is LicenseProviderSetupAttribute)
                    {
                        serialization = (attr as LicenseProviderSetupAttribute).Setup;
                        Key = (attr as LicenseProviderSetupAttribute).Key;
                        IV = (attr as LicenseProviderSetupAttribute).IV;
                    }
                }
                try
                {
                    // Decoding, AES-family decryption with the attribute's Key and IV
                    // (RijndaelManaged defaults to CBC with PKCS7 padding), and XML
                    // deserialization all sit in one try, so any failure, including a missing
                    // attribute, surfaces as a LicenseSetupException wrapping the cause.
                    byte[] bytes = Base64Url.FromBase64ForUrlString(serialization);
                    RijndaelManaged rijAlg = new RijndaelManaged();
                    rijAlg.Key = Key;
                    rijAlg.IV = IV;
                    RijndaelManagedTransform decryptor=(RijndaelManagedTransform) rijAlg.CreateDecryptor();
                    byte[] pbArray=decryptor.TransformFinalBlock(bytes, 0, bytes.Length);
                    using (MemoryStream stream = new MemoryStream(pbArray))
                    {
                        XmlSerializer xs = new XmlSerializer(typeof(PropertyBag));
                        SetupProperties = (PropertyBag)xs.Deserialize(stream);
                    }
                }
                catch (Exception ex)
                {
                    throw new LicenseSetupException("An exception occured while processing LicenseProvider setup information.", ex);
                }
                // Deserialization can yield null without throwing, so this separate check is still
                // needed before any member indexes SetupProperties.
                if (SetupProperties == null)
                {
                    throw new LicenseSetupException("Invalid or missing LicenseProvider setup information.", null);
                }
            }
            if (PropertyBag == null)
            {
                //PropertyBag is shared across all instances of the same type
                string PropertyBagFileName = "LicProperties";
                // With an AppName, the file name becomes the Base32 form of the 4 bytes of its
                // CRC32. Different applications therefore get separate bags, and the name carries
                // no readable text; without AppName every provider shares "LicProperties".
                if (SetupProperties["AppName"] != null)
                {
                    Crc32 crc32 = new Crc32();
                    UInt32 crc32Value = crc32.ComputeChecksum(Encoding.UTF8.GetBytes(SetupProperties["AppName"] as string));
                    PropertyBagFileName = Base32Url.ToBase32String(BitConverter.GetBytes(crc32Value));
                }
                PropertyBag = new IsolatedStoragePropertyBag(PropertyBagFileName);
                if (SetupProperties["PrivateKey"] == null)
                {
                    throw new LicenseSetupException("Invalid or missing PrivateKey setup information.", null);
                }
                // The serial decoder needs the private key from setup, so the key check must come
                // first; decoding the stored serial here means the validity properties are ready
                // before the first GetLicense call.
                _SerialNumber = new SerialNumber(SetupProperties["PrivateKey"] as string);
                _SerialNumber.DecodeSerial(PropertyBag.Properties["SerialNumber"] as string, '-');
            }
        }

        ~LicenseProvider()
        {

        }
        /// <summary>
        /// Lock and save go through the shared bag, so every instance of this closed type persists
        /// to the same file.
        /// </summary>
        public void SavePropertyBag()
        {
            lock (PropertyBag)
            {
                //Save property bag when available
                if (PropertyBag != null)
                {
                    PropertyBag.Save();
                }
            }
        }

        /// <summary>
        /// Clearing removes all stored data, including the serial and trial timestamps. Re-decoding
        /// afterwards resets the shared serial state so IsValidSerial agrees with the emptied bag.
        /// The nested SavePropertyBag call takes the same lock again on the same thread, which
        /// Monitor allows.
        /// </summary>
        public void ClearPropertyBag()
        {
            lock (PropertyBag)
            {
                //Clear property bag when available
                if (PropertyBag != null)
                {
                    PropertyBag.Clear();
                    _SerialNumber.DecodeSerial(PropertyBag.Properties["SerialNumber"] as string, '-');
                    SavePropertyBag();
                }
            }
        }

        public override System.ComponentModel.License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            lock (PropertyBag)
            {
                //Get the license feature attribute
                LicenseFeature licenseFeature = LicenseFeature.None;
                // The last LicenseFeatureAttribute on the licensed type wins; a type without one
                // requests LicenseFeature.None, which passes the feature comparison below
                // trivially.
                Attribute[] attributes = Attribute.GetCustomAttributes(type);
                foreach (Attribute attr in attributes)
                {
                    if (attr is LicenseFeatureAttribute)
                    {
                        licenseFeature = (attr as LicenseFeatureAttribute).Feature;
                    }
                }
                // Expiry is checked before anything else, so an expired build rejects even a valid
                // serial or active trial.
                if (this.IsSoftwareExpired)
                {
                    //Software has expired
                    throw new SoftwareExpiredException(type, instance, "The software license has expired.");
                }


                //First see if feature requested has matching license features
                LicenseFeature licenseFeatureFeaturesMatch = licenseFeature & this.Features & (LicenseFeature.User0 | LicenseFeature.User1 | LicenseFeature.User2 | LicenseFeature.User3 | LicenseFeature.User4 | LicenseFeature.User5 | LicenseFeature.User6 | LicenseFeature.User7);
                //Now see if all feature requested is in the license
                LicenseFeature licenseFeatureFeaturesChecked = licenseFeature & (LicenseFeature.User0 | LicenseFeature.User1 | LicenseFeature.User2 | LicenseFeature.User3 | LicenseFeature.User4 | LicenseFeature.User5 | LicenseFeature.User6 | LicenseFeature.User7);

                //License features does not match. Either a different version of the component and/or wrong/missing PropertyBag
                if (licenseFeatureFeaturesChecked != licenseFeatureFeaturesMatch)
                {
                    // Only the User0..User7 bits are compared, so flags like NoTrial do not affect
                    // this check. For example, a request for User0|User2 against licensed User0
                    // gives match User0 but checked User0|User2, so it throws; licensed
                    // User0|User2|User5 gives equal values and passes.
                    throw new FeatureNotLicensedException(type, instance, "Feature not licensed.");
                }

                //Is there a serial
                if (!string.IsNullOrEmpty(PropertyBag.Properties["SerialNumber"] as string))
                {
                    //Check serial
                    if (this.IsValidSerial)
                    {
                        // SerialDurationLeft returns 0 only for an ended duration or expiry; -1
                        // (no time limit) and positive days both pass.
                        if (this.SerialDurationLeft == 0)
                        {
                            throw new SerialKeyExpiredException(type, instance, "Serial key has expired.");
                        }
                        if (!this.SerialMachineIDMatch)
                        {
                            throw new MachineIDException(type, instance, "Machine ID does not match the serial.");
                        }
                        else
                        {
                            // The returned license carries only the requested user feature bits,
                            // not everything the serial enables.
                            return new License(this.SerialNumber) { IsTrial = false, Features = licenseFeatureFeaturesChecked };
                        }
                    }

                    // A stored serial that fails validation throws here and never falls back to
                    // the trial, so a bad serial must be cleared before the trial can apply again.
                    throw new InvalidSerialException(type, instance, "The provided serial key is invalid.");
                }

                // The trial path is reached only when no serial string is stored at all.
                if (this.IsTrial)
                {
                    if ((licenseFeature & LicenseFeature.NoTrial) != 0)
                    {
                        throw new FeatureNotLicensedException(type, instance, "Feature not allowed in trial.");
                    }
                    else
                    {
                        // TrialLeft re-runs the IsTrial checks and saves the bag again before
                        // computing the remaining days.
                        return new License("Trial") { IsTrial = true, TrialLeft = this.TrialLeft, Features = licenseFeatureFeaturesChecked };
                    }
                }
                throw new TrialExpiredException(type, instance, "The trial period has expired or no trial offered for this license.");
            }
        }

        public LicenseFeature Features
        {
            get
            {
                lock (PropertyBag)
                {
                    LicenseFeature licenseFeature = LicenseFeature.None;
                    // A valid serial maps its SerialNumberFeature User0..7 bits one-to-one onto
                    // LicenseFeature User0..7; otherwise an active trial takes its bits from the
                    // TrialFeature0..7 setup flags, and with neither the result is None.
                    if (IsValidSerial)
                    {
                        if ((_SerialNumber.Features & SerialNumberFeature.User0) != 0)
                        {
                            licenseFeature = licenseFeature | LicenseFeature.User0;
                        }
                        if ((_SerialNumber.Features & SerialNumberFeature.User1) != 0)
                        {
                            licenseFeature = licenseFeature | LicenseFeature.User1;
                        }
                        if ((_SerialNumber.Features & SerialNumberFeature.User2) != 0)
                        {
                            licenseFeature = licenseFeature | LicenseFeature.User2;
                        }
                        if ((_SerialNumber.Features & SerialNumberFeature.User3) != 0)
                        {
                            licenseFeature = licenseFeature | LicenseFeature.User3;
                        }
                        if ((_SerialNumber.Features & SerialNumberFeature.User4) != 0)
                        {
                            licenseFeature = licenseFeature | LicenseFeature.User4;
                        }
                        if ((_SerialNumber.Features & SerialNumberFeature.User5) != 0)
                        {
                            licenseFeature = licenseFeature | LicenseFeature.User5;
                        }
                        if ((_SerialNumber.Features & SerialNumberFeature.User6) != 0)
                        {
                            licenseFeature = licenseFeature | LicenseFeature.User6;
                        }
                        if ((_SerialNumber.Features & SerialNumberFeature.User7) != 0)
                        {
                            licenseFeature = licenseFeature | LicenseFeature.User7;
                        }
                    }
                    else if (IsTrial)
                    {
                        // Each trial flag is optional; a missing entry leaves its bit clear, and
                        // the cast to bool assumes any present entry holds a boolean.
                        if (SetupProperties["TrialFeature0"] != null)
                        {
                            if ((bool)SetupProperties["TrialFeature0"])
                            {
                                licenseFeature = licenseFeature | LicenseFeature.User0;
                            }
                        }
                        if (SetupProperties["TrialFeature1"] != null)
                        {
                            if ((bool)SetupProperties["TrialFeature1"])
                            {
                                licenseFeature = licenseFeature | LicenseFeature.User1;
                            }
                        }
                        if (SetupProperties["TrialFeature2"] != null)
                        {
                            if ((bool)SetupProperties["TrialFeature2"])
                            {
                                licenseFeature = licenseFeature | LicenseFeature.User2;
                            }
                        }
                        if (SetupProperties["TrialFeature3"] != null)
                        {
                            if ((bool)SetupProperties["TrialFeature3"])
                            {
                                licenseFeature = licenseFeature | LicenseFeature.User3;
                            }
                        }
                        if (SetupProperties["TrialFeature4"] != null)
                        {
                            if ((bool)SetupProperties["TrialFeature4"])
                            {
                                licenseFeature = licenseFeature | LicenseFeature.User4;
                            }
                        }
                        if (SetupProperties["TrialFeature5"] != null)
                        {
                            if ((bool)SetupProperties["TrialFeature5"])
                            {
                                licenseFeature = licenseFeature | LicenseFeature.User5;
                            }
                        }
                        if (SetupProperties["TrialFeature6"] != null)
                        {
                            if ((bool)SetupProperties["TrialFeature6"])
                            {
                                licenseFeature = licenseFeature | LicenseFeature.User6;
                            }
                        }
                        if (SetupProperties["TrialFeature7"] != null)
                        {
                            if ((bool)SetupProperties["TrialFeature7"])
                            {
                                licenseFeature = licenseFeature | LicenseFeature.User7;
                            }
                        }
                    }
                    return licenseFeature;
                }
            }
        }

        public string SerialNumber
        {
            get
            {
                lock (PropertyBag)
                {
                    string serial = PropertyBag.Properties["SerialNumber"] as string;
                    return serial;
                }
            }

            set
            {
                // Setting the serial stores it, decodes it into the shared state and persists it
                // in one locked step, so readers never see the bag and decoded state disagree.
                lock (PropertyBag)
                {
                    PropertyBag.Properties["SerialNumber"] = value;
                    _SerialNumber.DecodeSerial(PropertyBag.Properties["SerialNumber"] as string, '-');
                    this.SavePropertyBag();
                }

            }
        }

        public bool IsValidSerial
        {
            get
            {
                lock (PropertyBag)
                {
                    // A structurally valid serial still counts as invalid once the software itself
                    // has expired.
                    if (_SerialNumber.IsValid)
                    {
                        return this.IsSoftwareExpired ? false : true;
                    }
                    return false;
                }
            }
        }

        public bool IsSoftwareExpired
        {
            get
            {
                lock (PropertyBag)
                {
                    if (SetupProperties["SoftwareExpiration"] != null)
                    {
                        if ((bool)SetupProperties["SoftwareExpiration"])
                        {
                            try
                            {
                                // The last-check time is written only when absent, so it records
                                // the first check, and later calls compare the clock against that
                                // first moment.
                                if (PropertyBag.Properties["SoftwareExpiration_LastCheck"] == null)
                                {
                                    PropertyBag.Properties["SoftwareExpiration_LastCheck"] = DateTime.Now;
                                }

                                //If last check is still in the future. Assume clock was turned back and software has expired
                                if ((DateTime)PropertyBag.Properties["SoftwareExpiration_LastCheck"] > DateTime.Now)
                                {
                                    return true;
                                }
                                // Saving persists the first-check timestamp written above.
                                this.SavePropertyBag();

                                // Expiry needs both the SoftwareExpiration flag and a
                                // SoftwareExpirationDate; with the flag but no date, only a clock
                                // before the first check expires the software.
                                if (SetupProperties["SoftwareExpirationDate"] != null && DateTime.Now > (DateTime)SetupProperties["SoftwareExpirationDate"])
                                {
                                    return true;
                                }
                            }
                            catch
                            {
                                // Any failure, such as a stored value that is not a DateTime, is
                                // treated as expired.
                                return true;
                            }
                        }
                    }
                    return false;
                }
            }
        }

        public bool SerialMachineIDMatch
        {
            get
            {
                lock (PropertyBag)
                {
                    //Skip check if serial is not machine specific
                    if ((_SerialNumber.Features & SerialNumberFeature.MachineID) != 0)
                    {
                        if (_SerialNumber.MachineID != MachineInfo.GetMachineID())
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
        }

        /// <returns>
        /// +ve value if duration is still valid or
        /// -1  if serial does not contain any duration or expiration
        ///  0  when duration or expiration has expired
        /// </returns>
        public int SerialDurationLeft
        {
            get
            {
                lock (PropertyBag)
                {
                    // The time-limited branch runs for a valid serial with the Duration feature,
                    // or for any serial with the Expiration feature; other serials report -1.
                    if ((IsValidSerial && (_SerialNumber.Features & SerialNumberFeature.Duration) != 0) || ((_SerialNumber.Features & SerialNumberFeature.Expiration) != 0))
                    {
                        // Timestamps are keyed by the serial string itself, so entering a
                        // different serial starts its own last-check and start times.
                        if (PropertyBag.Properties[this.SerialNumber + "_LastCheck"] == null)
                        {
                            PropertyBag.Properties[this.SerialNumber + "_LastCheck"] = DateTime.Now;
                        }

                        //If last check is still in the future. Assume clock was turned back and serial has expired
                        if ((DateTime)PropertyBag.Properties[this.SerialNumber + "_LastCheck"] > DateTime.Now)
                        {
                            return 0;
                        }
                        if (PropertyBag.Properties[this.SerialNumber + "_Start"] == null)
                        {
                            PropertyBag.Properties[this.SerialNumber + "_Start"] = DateTime.Now;
                        }

                        // Saving persists whichever timestamps were just created, so the duration
                        // keeps counting across restarts.
                        this.SavePropertyBag();

                        if ((_SerialNumber.Features & SerialNumberFeature.Duration) != 0)
                        {
                            //Calculate number of days since start
                            TimeSpan ts = DateTime.Now - (DateTime)PropertyBag.Properties[this.SerialNumber + "_Start"];
                            // Whole days only: with Duration 30 and a start 10 days 20 hours ago,
                            // ts.Days is 10 and 20 is returned; from day 30 onward 0 is returned.
                            if (ts.Days >= _SerialNumber.Duration)
                            {
                                return 0;
                            }
                            else
                            {
                                return _SerialNumber.Duration - ts.Days;
                            }
                        }
                        else if ((_SerialNumber.Features & SerialNumberFeature.Expiration) != 0)
                        {
                            //Calculate number of days from now till expiration
                            TimeSpan ts = _SerialNumber.Expiration - DateTime.Now;
                            // TimeSpan.Days truncates toward zero. An expiration 2.5 days away
                            // returns 2, but 0.9 days away gives 0 and reports expired even though
                            // hours remain.
                            if (ts.Days <= 0)
                            {
                                return 0;
                            }
                            else
                            {
                                return ts.Days;
                            }
                        }

                        return 0;
                    }

                    return -1;
                }
            }
        }

        public bool IsTrial
        {
            get
            {
                lock (PropertyBag)
                {
                    try
                    {
                        //Valid serial so no trial
                        if (this.IsValidSerial)
                        {
                            return false;
                        }

                        //Check if trial feature is enabled in component
                        if (SetupProperties["TrialDuration"] != null && (int)SetupProperties["TrialDuration"] > 0)
                        {
                            if (PropertyBag.Properties["TrialLastCheck"] != null)
                            {
                                //If last check is still in the future. Assume clock was turned back and trial has ended
                                if ((DateTime)PropertyBag.Properties["TrialLastCheck"] > DateTime.Now)
                                {
                                    return false;
                                }
                            }
                            // The stored time is one minute behind now. A clock adjusted back by
                            // less than a minute is therefore not taken as rollback on the next
                            // call.
                            PropertyBag.Properties["TrialLastCheck"] = DateTime.Now.AddMinutes(-1);

                            if (PropertyBag.Properties["TrialStart"] == null)
                            {
                                PropertyBag.Properties["TrialStart"] = DateTime.Now;
                            }

                            this.SavePropertyBag();

                            //Calculate number of days since start
                            TimeSpan ts = DateTime.Now - (DateTime)PropertyBag.Properties["TrialStart"];
                            // Example: TrialDuration 14 and a start 13 days 23 hours ago give
                            // ts.Days 13, still trial; one hour later ts.Days is 14 and the trial
                            // ends.
                            if (ts.Days < (int)SetupProperties["TrialDuration"])
                            {
                                return true;
                            }
                        }
                    }
                    catch
                    {
                    }
                    // Exceptions, such as a non-int TrialDuration or a non-DateTime timestamp, are
                    // swallowed, so any malformed data reads as no trial.
                    return false;
                }
            }
        }

        /// <returns>
        /// +ve value if trial is still valid or
        ///  0   if trial has expired
        /// </returns>
        public int TrialLeft
        {
            get
            {
                lock (PropertyBag)
                {
                    if (this.IsTrial)
                    {
                        // IsTrial has already created TrialStart when true, so this branch only
                        // guards the cast below.
                        if (PropertyBag.Properties["TrialStart"] == null)
                        {
                            PropertyBag.Properties["TrialStart"] = DateTime.Now;
                        }

                        this.SavePropertyBag();

                        //Calculate number of days since start
                        TimeSpan ts = DateTime.Now - (DateTime)PropertyBag.Properties["TrialStart"];
                        // Remaining whole days: TrialDuration 14 with a start 3 days 5 hours ago
                        // gives 14 - 3 = 11.
                        return (int)SetupProperties["TrialDuration"] - ts.Days;
                    }

                    return 0;
                }
            }
        }

        public bool ValidateSerial(string serial, LicenseFeature feature = LicenseFeature.None)
        {
            if (SetupProperties["PrivateKey"] != null)
            {
                if (!string.IsNullOrEmpty(serial))
                {
                    // A separate decoder checks the candidate serial without touching the shared
                    // decoded state or the stored bag; only the SerialNumber setter installs a
                    // serial.
                    SerialNumber _SerialNumber = new SerialNumber(SetupProperties["PrivateKey"] as string);
                    return _SerialNumber.DecodeSerial(serial, '-');
                }
            }
            return false;
        }
        public string CalculateMachineCode()
        {
            // Returns the same machine ID that SerialMachineIDMatch compares, so a user can report
            // it for issuing a machine-bound serial.
            return MachineInfo.GetMachineID();

        }
    }

}
