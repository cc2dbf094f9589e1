/*
 * These xUnit tests drive LicenseInfoModel through registration, activation and deactivation, and
 * check its status, what reaches the licence files, and which inputs it refuses. Every test that
 * calls Register starts from an emptied licence folder. To tell stored state from in-memory state,
 * a test builds a second model, which reads its state back from the files.
 */
using System.IO;
using System.Linq;
using Configuration.Infrastructure.LicenseManagement;
using Xunit;


namespace LicenseManagement.Tests
{
    // One class: every test shares the licence folders, so none may run in parallel
    public class LicenseManagementTests
    {
        /// <summary>
        /// A fresh model loads from the licence files, so its status shows what an earlier action
        /// persisted.
        /// </summary>
        private static LicenseInfoModel NewModel() => new LicenseInfoModel(ProductTypeEnum.IINxpress, IINxpressFunctionTypeEnum.IDE);

        /// <summary>
        /// Builds the code the server would send for a given user code, with product, versions and
        /// function code fixed.
        /// </summary>
        private static string ServerActivationCode(string userCode) => LicenseInfoModel.ServerGenActivateCsvEncryptString("IINxpress", "1.0", userCode, "1", "1.0");

        private static LicenseInfoModel Register()
        {
            // Clearing first keeps each test independent of files earlier tests left behind;
            // afterwards the status is LicenseMissing.
            LicenseInfoModel.ClearFolder_License_UserCode();
            var model = NewModel();
            model.IDE_Register();
            return model;
        }

        private static (LicenseInfoModel model, string activationCode) RegisterAndActivate()
        {
            var model = Register();
            string activationCode = ServerActivationCode(model.UserCodeInFile_Orig);
            // Asserting here stops a test at the helper if activation fails, instead of at a
            // later, less telling check.
            Assert.True(model.IDE_Activated(LicenseInfoModel.ParseProtocolString(activationCode).obj).success);
            return (model, activationCode);
        }

        [Fact]
        public void Register_WritesUserCodeFromFirstNetworkCard()
        {
            LicenseInfoModel.ClearFolder_License_UserCode();
            var model = NewModel();
            Assert.Equal(LicenseStatusEnum.LicenseNone, model.LicenseStatus);

            string encryptedUserCode = model.IDE_Register();

            // The encrypted user code must come back unchanged from a freshly loaded model, which
            // proves registration wrote it to disk.
            Assert.Equal(encryptedUserCode, NewModel().UserCodeInFile_Encrpt);
            string mac = LicenseInfoModel.FilterQualifiedMacAddressesDict.Keys.First().Replace(":", "");
            Assert.Matches("^[0-9A-F]{12}$", model.UserCodeInFile_Orig);
            // For a MAC "00:1A:2B:3C:4D:5E" the key becomes "001A2B3C4D5E", so the user code must
            // end in "2B3C4D5E".
            Assert.EndsWith(mac.Substring(mac.Length - 8), model.UserCodeInFile_Orig);
            Assert.Equal(LicenseStatusEnum.LicenseMissing, model.LicenseStatus);
        }

        [Fact]
        public void Activate_ServerCodeActivatesAndIsReadBackFromFiles()
        {
            var (model, activationCode) = RegisterAndActivate();

            Assert.Equal(LicenseStatusEnum.LicenseActivated, model.LicenseStatus);
            var reloaded = NewModel();
            Assert.Equal(LicenseStatusEnum.LicenseActivated, reloaded.LicenseStatus);
            // The reloaded model must still accept the same activation code it was activated with.
            Assert.True(reloaded.CheckActivationCode(activationCode).result);
        }

        [Fact]
        public void Deactivate_ReturnsDeactivationCodeAndLeavesLicenseDeactivated()
        {
            var (model, _) = RegisterAndActivate();

            var (success, deactivationCode) = model.IDE_Deactivate();

            Assert.True(success);
            Assert.Equal(LicenseStatusEnum.LicenseDeactivated, model.LicenseStatus);
            Assert.Equal(LicenseStatusEnum.LicenseDeactivated, NewModel().LicenseStatus);
            var (parsed, serverObj) = LicenseInfoModel.ParseProtocolString(deactivationCode);
            Assert.True(parsed);
            Assert.Equal(ActionTypeEnum.IDE_Deactivated, serverObj.ActionType);
        }

        [Fact]
        public void ServerDeactivated_ReturnsTheServersActivationCode()
        {
            var (model, activationCode) = RegisterAndActivate();
            string deactivationCode = model.IDE_Deactivate().msg;

            // The deactivation code carries the server's activation code back unchanged.
            Assert.Equal(activationCode, LicenseInfoModel.ParseProtocolString(deactivationCode).obj.Server_Deactivated());
        }

        [Fact]
        public void ParseProtocolString_RefusesEmptyAndMalformedCode()
        {
            Assert.False(LicenseInfoModel.ParseProtocolString("").result);
            Assert.False(LicenseInfoModel.ParseProtocolString("3bm90IGEgY29kZQ==").result);
        }

        [Fact]
        public void IDE_Activated_RefusesCodeForAnotherUserCode()
        {
            var model = Register();
            // Changes only the first character, between '0' and '1', so the code differs by one
            // digit: "0A1B…" becomes "1A1B…".
            string otherUserCode = (model.UserCodeInFile_Orig[0] == '0' ? "1" : "0") + model.UserCodeInFile_Orig.Substring(1);

            Assert.False(model.IDE_Activated(LicenseInfoModel.ParseProtocolString(ServerActivationCode(otherUserCode)).obj).success);
            // A refused activation leaves no licence file behind.
            Assert.False(File.Exists(model.LicenseFilePath));
        }

        [Fact]
        public void IDE_Deactivate_RefusesWhenNotActivated()
        {
            var model = Register();

            Assert.False(model.IDE_Deactivate().success);
            Assert.Equal(LicenseStatusEnum.LicenseMissing, model.LicenseStatus);
        }

        [Fact]
        public void ExpiredTrial_IsNotActivated()
        {
            var model = Register();
            // Builds the trial licence directly from a plain comma-separated string, skipping the
            // server's encryption; the fields follow ServerActivationCode's order, with an action
            // type and one more field appended.
            var trial = LicenseInfoModel.ImportCoreDictFromLicenseString(string.Join(",", "IINxpress", "1.0", model.UserCodeInFile_Orig, "1", "1.0", ActionTypeEnum.Trail_Activated, "2020/01/01"));

            // Success only means IDE_Activated took the licence; the status must still not read
            // activated, neither in memory nor after a reload.
            Assert.True(model.IDE_Activated(trial).success);
            Assert.NotEqual(LicenseStatusEnum.LicenseActivated, model.LicenseStatus);
            Assert.NotEqual(LicenseStatusEnum.LicenseActivated, NewModel().LicenseStatus);
        }
    }
}
