/*
 * Each test instance makes a fresh 1024-bit DSA key pair, signs licences with the private half
 * through LicenseManager and checks them with the public half, so no key file is read. The status
 * tests build licences that fail chosen checks. The last test runs the add-in's licence setup by
 * reflection on an AddIn created without its constructor.
 */
using LicenseManagement;
using System;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

namespace Actu.Tests
{
    /// <summary>The licence library's jobs with keys made inside each test, and the add-in's gate.</summary>
    public class LicenseTests
    {
        /// <summary>
        /// The XML text that DSACryptoServiceProvider exports. The private string includes the
        /// private parameters, the public one omits them.
        /// </summary>
        readonly string _privateKey, _publicKey;

        public LicenseTests()
        {
            using (var dsa = new DSACryptoServiceProvider(1024))
            {
                _privateKey = dsa.ToXmlString(true);
                _publicKey = dsa.ToXmlString(false);
            }
        }

        /// <summary>
        /// Fixes the login and machine M-1, so only product and dates vary between licences.
        /// </summary>
        License Addin(string product, DateTime start, DateTime end) =>
            LicenseManager.CreateAddinLicense("jdupont", "M-1", product, start, end, _privateKey);

        [Fact]
        public void ACreatedLicenceRoundTripsThroughJsonAndVerifies()
        {
            // The JSON round trip comes first, so the verified terms are the ones the serialized
            // form kept. An add-in licence carries an empty client email.
            var license = License.DeserializeFromJson(Addin(LicenseManager.ProductBasicAddin, DateTime.Today, DateTime.Today.AddYears(1)).SerializeToJson());
            var terms = LicenseManager.GetLicenseTerms(license, _publicKey);
            Assert.Equal(("jdupont", "M-1", "", LicenseManager.ProductBasicAddin, DateTime.Today, DateTime.Today.AddYears(1)),
                (terms.UserLogin, terms.MachineId, terms.ClientEmail, terms.ProductName, terms.StartDate, terms.EndDate));
            Assert.StartsWith("Terms=" + license.LicenseTerms, license.ToString());
            Assert.Contains("Signature=" + license.Signature, license.ToString());
        }

        [Fact]
        public void StatusesForAGivenUserAndMachineInTheirOrder()
        {
            // Start and end both today still gives Valid, so the end day itself counts. A Premium
            // licence passes the add-in product check.
            var valid = Addin(LicenseManager.ProductPremium, DateTime.Today, DateTime.Today);
            // The default login is the helper's login in upper case, so each Valid result shows
            // the user check ignores case.
            LicenseStatus Status(License l, string user = "JDUPONT", string machine = "M-1") =>
                LicenseManager.GetLicenseInformation(l, _publicKey, user, machine).LicenseStatus;
            // These licences also fail the later checks (product "Other", start after end), so
            // each expected status shows which check runs first: user, machine, product, start,
            // then end.
            Assert.Equal(LicenseStatus.InvalidForCurrentUser, Status(Addin("Other", DateTime.Today.AddDays(1), DateTime.Today), "other"));
            Assert.Equal(LicenseStatus.InvalidForCurrentMachine, Status(Addin("Other", DateTime.Today.AddDays(1), DateTime.Today), machine: "M-2"));
            Assert.Equal(LicenseStatus.InvalidForGivenProduct, Status(Addin(LicenseManager.ProductBasicApi, DateTime.Today.AddDays(1), DateTime.Today)));
            // Start tomorrow and end today gives NotStartedYet, so the start check comes before
            // the expiry check.
            Assert.Equal(LicenseStatus.NotStartedYet, Status(Addin(LicenseManager.ProductBasicAddin, DateTime.Today.AddDays(1), DateTime.Today)));
            Assert.Equal(LicenseStatus.Expired, Status(Addin(LicenseManager.ProductBasicAddin, DateTime.Today.AddDays(-9), DateTime.Today.AddDays(-1))));
            Assert.Equal(LicenseStatus.Valid, Status(valid));
            // An end of DateTime.MaxValue is reported as "Perpetuelle" in the message.
            Assert.Equal("Licence valable jusqu'au Perpetuelle.",
                LicenseManager.GetLicenseInformation(Addin(LicenseManager.ProductBasicAddin, DateTime.Today, DateTime.MaxValue), _publicKey, "jdupont", "M-1").Message);
        }

        [Fact]
        public void StatusForTheCurrentUserAndMachine()
        {
            var other = LicenseManager.CreateAddinLicense("someone-else", "M-1", LicenseManager.ProductBasicAddin, DateTime.Today, DateTime.MaxValue, _privateKey);
            // This overload checks against the current user, whose login is not the one signed
            // into the licence.
            Assert.Equal(LicenseStatus.InvalidForCurrentUser, LicenseManager.GetLicenseInformation(other, _publicKey, "Actu").LicenseStatus);
            // the machine id comes from WMI: another machine's id is refused (under Mono, WMI throws: Error)
            var mine = LicenseManager.CreateAddinLicense(Environment.UserName, "M-1", LicenseManager.ProductBasicAddin, DateTime.Today, DateTime.MaxValue, _privateKey);
            Assert.False(LicenseManager.GetLicenseInformation(mine, _publicKey, "Actu").IsValid);
        }

        [Fact]
        public void ATamperedTermOrSignatureIsAnError()
        {
            var license = Addin(LicenseManager.ProductBasicAddin, DateTime.Today, DateTime.MaxValue);
            var other = LicenseManager.CreateAddinLicense("jdupont", "M-2", LicenseManager.ProductBasicAddin, DateTime.Today, DateTime.MaxValue, _privateKey);
            // Both licences are genuine, and swapping terms and signatures between them must fail
            // verification before any user or date check.
            foreach (var tampered in new[] { new License { LicenseTerms = other.LicenseTerms, Signature = license.Signature },
                                             new License { LicenseTerms = license.LicenseTerms, Signature = other.Signature } })
            {
                var status = LicenseManager.GetLicenseInformation(tampered, _publicKey, "jdupont", "M-1");
                Assert.Equal((LicenseStatus.Error, "Signature Not Verified"), (status.LicenseStatus, status.Message));
            }
        }

        [Fact]
        public void ApiStatuses()
        {
            License Api(string product, DateTime start, DateTime end) =>
                LicenseManager.CreateApiLicense("client@example.org", product, start, end, _privateKey);
            // The default email differs from the signed one only in case, so the email check
            // ignores case.
            LicenseStatus Status(License l, string email = "CLIENT@example.org") => LicenseManager.GetLicenseInformationForApi(l, _publicKey, email).LicenseStatus;
            Assert.Equal(LicenseStatus.InvalidForCurrentUser, Status(Api(LicenseManager.ProductBasicApi, DateTime.Today, DateTime.Today), "other@example.org"));
            // An add-in product is refused for the API, while Premium, below, passes and reaches
            // the date check.
            Assert.Equal(LicenseStatus.InvalidForGivenProduct, Status(Api(LicenseManager.ProductBasicAddin, DateTime.Today, DateTime.Today)));
            Assert.Equal(LicenseStatus.NotStartedYet, Status(Api(LicenseManager.ProductPremium, DateTime.Today.AddDays(1), DateTime.MaxValue)));
            Assert.Equal(LicenseStatus.Expired, Status(Api(LicenseManager.ProductBasicApi, DateTime.Today.AddDays(-9), DateTime.Today.AddDays(-1))));
            Assert.Equal(LicenseStatus.Valid, Status(Api(LicenseManager.ProductBasicApi, DateTime.Today, DateTime.Today)));
        }

        [Fact]
        public void WithoutALicenceFileTheAddInRefuses()
        {
            Assert.NotNull(Excel.App);
            Excel.SetLicense(null);
            // GetUninitializedObject creates an AddIn without running its constructor, so only
            // InitLicenseStatus acts. With no licence file it must leave the static status null.
            typeof(AddIn).GetMethod("InitLicenseStatus", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(AddIn)), null);
            Assert.Null(typeof(AddIn).GetField("_licenseStatusInformation", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
            // With the status null, ax returns error text instead of a number.
            Assert.StartsWith("#ERROR ", (string)ExcelDna.Registration.ExcelRegistration.Call("ax", "TH0002DC", 60.0, 0.01));
        }
    }
}
