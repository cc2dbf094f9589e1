/*
 * Runs one licence round trip for the IDE, starting from an emptied licence folder. It registers
 * to get a user code, has the server build an activation code from that code, then parses and
 * applies the activation code. It then deactivates and lets the server read the deactivation code,
 * printing the licence status between steps. The order matters: activation needs the user code
 * that registration writes, and deactivation needs an active licence.
 */
using System;
using Configuration.Infrastructure.LicenseManagement;


namespace LicenseManagementExample
{
    public static class Program
    {
        public static void Main()
        {
            // The IDE's side: a clean machine registers, activates with the server's code and deactivates
            LicenseInfoModel.ClearFolder_License_UserCode();
            var model = new LicenseInfoModel(ProductTypeEnum.IINxpress, IINxpressFunctionTypeEnum.IDE);
            Console.WriteLine("LicenseStatus: " + model.LicenseStatus);

            string userCode = model.IDE_Register();
            Console.WriteLine("IDE_Register: " + userCode + " (UserCode " + model.UserCodeInFile_Orig + ")");

            // The server builds its code from the plain user code in UserCodeInFile_Orig, not from
            // the encrypted string that IDE_Register returned.
            string activationCode = LicenseInfoModel.ServerGenActivateCsvEncryptString(model.ProductType.ToString(), "1.0", model.UserCodeInFile_Orig, model.FunctionCode.ToString(), "1.0");
            Console.WriteLine("ServerGenActivateCsvEncryptString: " + activationCode);

            // Parsing gives back a success flag and the decoded object; IDE_Activated takes that
            // object, not the raw code string.
            var (parsed, serverActivation) = LicenseInfoModel.ParseProtocolString(activationCode);
            Console.WriteLine("ParseProtocolString: " + parsed + " (" + serverActivation + ")");
            Console.WriteLine("IDE_Activated: " + model.IDE_Activated(serverActivation).success);
            Console.WriteLine("LicenseStatus: " + model.LicenseStatus);
            Console.WriteLine("CheckActivationCode: " + model.CheckActivationCode(activationCode).result);

            var (deactivated, deactivationCode) = model.IDE_Deactivate();
            Console.WriteLine("IDE_Deactivate: " + deactivated + " (" + deactivationCode + ")");
            Console.WriteLine("LicenseStatus: " + model.LicenseStatus);

            // The server's side: it reads the deactivation code
            var (parsedDeactivation, serverDeactivation) = LicenseInfoModel.ParseProtocolString(deactivationCode);
            Console.WriteLine("ParseProtocolString: " + parsedDeactivation + " (" + serverDeactivation + ")");
            // The tests show that Server_Deactivated returns the very activation code the server
            // issued, so the server can match the deactivation to it.
            Console.WriteLine("Server_Deactivated: " + serverDeactivation.Server_Deactivated());
        }
    }
}
