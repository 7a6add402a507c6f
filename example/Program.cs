/*
 * Runs as a small command-line tool around ExampleLicenseProvider. With no arguments it builds a
 * ProtectedComponent and prints the licence that validation returns. "machine" prints this
 * machine's code, and "issue" signs a new serial with the private key from the provider's
 * decrypted setup. "register" stores a serial only after it validates, and "clear" wipes the
 * stored licence state so the trial starts over. Licence failures never escape PrintLicense,
 * because it catches LicenseException and prints it; only bad arguments give exit code 1.
 */
using System;
using System.ComponentModel;
using EldeTor.Licensing;
using License = EldeTor.Licensing.License;

namespace Example
{
    // The setup of this example product: AppName "EldeTor Example", PrivateKey "example-private-key",
    // TrialDuration 14 and TrialFeature0 true, encrypted under the Key and IV that follow it.
    [LicenseProviderSetup("ZONq0S8-BY981LR-iiGyWZ4VL9BdXkseleQnZ98GNnKcn-ZWlG-e3J8fA1R2dsfjet99G3qA7NKR8iKgI8WAC3t2GDRDUleYpDvKHhFp4aLYe9hBUdo7an79bP811IkrnsL9yB6NiH6_Ren8HfTaAaDxfFWkm_DOKWaUJW5kVXo9zDZXC6mNX1ZmBaCfjdFCBva7GXWWS4PPUQ1NSWZ_qJHVoWnkrsvn6YFqOAtEegYk-YLbDBtUBCNN0XufE4ULwzo7Xx5JiNNvdhxBRv5HWu6UeHuF6aiW1pQ_bm0u-YOB2JVHl7KeFUTBrODt4lXMII7UOVzZmmEESqn8ZgKN6PkCh41Pdii7PtJP0K44FHgf7SpuB2RlPb1m-l6cZEnze4CRdxI_qedf4AiWSwLTlzRJ-I6n1r4EbMPssaC1yvSUve0YGOWjIHmi4YGjLS-3jtXEFiRmhM4Svch5AabC4eOdZMd01exVeSF5gCGzSN10A89bzY-DlBmoO9hwlJBSO61nD45qjkErhPyeXzJ5WxApDNUXnOOyPCYtYrKhIvtCkZjYTargJWERkciNcgM659lGjrp0CcHbVtmpfacwChbNua3vIU0vdve6cDlASP-6DYDfOrXcAA2l3GFBqI_6DfV-ee7d1uwmY_jsygC8a3gICv9gjppnqfuR0wRp5KiXLE7fSpwl4tqUYtvqk1WpVzZpyuBOR0syAQXOMxjg1QzFdVGemVfBDn6t6hCjLsb9hwbLtBXCHCNUDOFbwNaQaFtf_t2sGm95XiL2l2hki-aUCtDmcVRjqTLkuynTLyGTJKUc0KrHguWpSxX8jbIdYb3A1JcsJIGgFHPvLMRlQVycEa7jbF4NZr3Q9WdNjSKeshQUHGfMBl1XoH6ly32R-J_Ird4Q81To_eTafU83RWDV50Qe1IV15hhLAfWeZJGBcmvS2f3jn8YPKo4V3cVfhBrkcjWy8Xef6JVUDYitD4EZNKfmgJodd5D_NIPFTxzD9sKRGoO6EQ_6v1IRGUhoZKZGo_x3xj9BuLHTLMlD78BQ6sifdDwL8MEkKABK2IrlKAOj57oJbTyGoqiRZ1Gdc4Lp7nq9AxvpXHBehhb5pKGkEK_gFgpQQNvIyvH6gH0qBnY1gbFFyjGUBvcPKDHGn390C7K5geZeh4Zj45AMdn",
        new byte[] { 0xFF, 0xFF, 0x32, 0x67, 0xE8, 0xCA, 0xDB, 0x35, 0xF1, 0x90, 0x49, 0x26, 0xED, 0x8F, 0x10, 0x20 },
        new byte[] { 0x62, 0x20, 0xAD, 0x03, 0x18, 0x50, 0x2A, 0x79, 0x77, 0xC2, 0xAE, 0x7D, 0x39, 0xC9, 0x18, 0xA3 })]
    class ExampleLicenseProvider : LicenseProvider<ExampleLicenseProvider> { }

    /// <summary>
    /// The LicenseProvider attribute makes LicenseManager ask ExampleLicenseProvider about this
    /// type. The feature it asks for, User0, is the one set on every serial issued below.
    /// </summary>
    [LicenseProvider(typeof(ExampleLicenseProvider))]
    [LicenseFeature(LicenseFeature.User0)]
    class ProtectedComponent
    {
        public License License { get; private set; }

        public ProtectedComponent()
        {
            // Validate throws a LicenseException subtype when neither a trial nor a stored serial
            // covers this type, so no component exists without a licence; the result is cast to
            // the library's License.
            License = (License)LicenseManager.Validate(typeof(ProtectedComponent), this);
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            ExampleLicenseProvider provider = new ExampleLicenseProvider();
            int days;
            if (args.Length == 0)
                PrintLicense(provider);
            else if (args[0] == "machine")
                Console.WriteLine(provider.CalculateMachineCode());
            else if (args[0] == "issue" && args.Length > 1 && int.TryParse(args[1], out days))
            {
                // The private key comes from the provider's decrypted setup, so serials issued
                // here validate against the same provider; a serial signed with another key fails
                // to decode.
                SerialNumber serial = new SerialNumber(ExampleLicenseProvider.SetupProperties["PrivateKey"] as string);
                serial.Features = SerialNumberFeature.User0;
                // A DAYS of 0 or less issues a serial with no Duration flag; "issue 30" sets the
                // flag and Duration 30.
                if (days > 0)
                {
                    serial.Features |= SerialNumberFeature.Duration;
                    serial.Duration = (ushort)days;
                }
                // The optional third argument is a code printed by "machine" on the target
                // computer; it binds the serial to that computer only.
                if (args.Length > 2)
                {
                    serial.Features |= SerialNumberFeature.MachineID;
                    serial.MachineID = args[2];
                }
                Console.WriteLine(serial.EncodeSerial());
            }
            else if (args[0] == "register" && args.Length > 1)
            {
                // Checking first means a mistyped serial never replaces one that already works.
                if (provider.ValidateSerial(args[1]))
                {
                    // Setting SerialNumber stores it, so later provider instances and the
                    // validation in PrintLicense read it back.
                    provider.SerialNumber = args[1];
                    PrintLicense(provider);
                }
                else
                    Console.WriteLine("The serial is invalid; nothing was stored.");
            }
            else if (args[0] == "clear")
            {
                // Clearing also removes the trial start, so the next run reports a full trial
                // again.
                provider.ClearPropertyBag();
                Console.WriteLine("The stored licence state is cleared.");
            }
            else
            {
                Console.Error.WriteLine("Usage: Example [machine | issue DAYS [MACHINECODE] | register SERIAL | clear]");
                // The non-zero exit code tells scripts that the arguments were not understood.
                return 1;
            }
            return 0;
        }

        static void PrintLicense(ExampleLicenseProvider provider)
        {
            try
            {
                License license = new ProtectedComponent().License;
                // A trial reports TrialLeft and a serial reports SerialDurationLeft; a negative
                // value means no limit. A 30-day serial that was just registered shows 30.
                int daysLeft = license.IsTrial ? license.TrialLeft : provider.SerialDurationLeft;
                Console.WriteLine("LicenseKey: " + license.LicenseKey);
                Console.WriteLine("Trial: " + license.IsTrial);
                Console.WriteLine("Days left: " + (daysLeft < 0 ? "no limit" : daysLeft.ToString()));
                Console.WriteLine("Features: " + license.Features);
            }
            catch (LicenseException ex)
            {
                // The type name tells the user which check failed, such as TrialExpiredException
                // or SerialKeyExpiredException.
                Console.WriteLine(ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
