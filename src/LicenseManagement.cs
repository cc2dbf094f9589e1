/*
 * Keeps a per-function license file and a device-bound user code file on disk, both encrypted by
 * XOR against one of twelve rotated key books, and derives a license status from them.
 * LicenseInfoModel holds its data in a string dictionary keyed by CSV column names. Constructing
 * it with a product and function loads both files, and IDE_Register, IDE_Activated and
 * IDE_Deactivate then move it through the registered, activated and deactivated states, writing or
 * deleting files as they go. Strings exchanged with the server are the encrypted six-column
 * protocol CSV. A corrupt file makes loading show a dialog and end the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Text;
using System.Windows;


namespace Configuration.Infrastructure.LicenseManagement
{
    /// <summary>
    /// Action values are stored in the "Action" column by member name and read back with
    /// Enum.TryParse. EncryptString also searches content for the literal names SRV_Activated and
    /// IDE_Deactivated. Renaming a member therefore changes stored files and exchanged strings.
    /// </summary>
    public enum ActionTypeEnum {IDE_Registered, SRV_Activated, IDE_Activated, IDE_Deactivated, SRV_Deactivated, Trail_Activated}
    public enum ActivationTypeEnum {None, License, BundleSelf, Bundle_None, Bundle_License, Bundle_DeLicense}
    /// <summary>
    /// FunctionCode is stored as the integer value, so 1 names the IDE function and 99999 names
    /// Bundle. FileBaseName uses that number in file names.
    /// </summary>
    public enum IINxpressFunctionTypeEnum {None = 0, IDE = 1, Bundle = 99999}
    /// <summary>
    /// LicenseStatus returns these values, testing them in a fixed order rather than in numeric
    /// order.
    /// </summary>
    public enum LicenseStatusEnum {LicenseNone = 0, LicenseMissing = 1, UserCodeMissing = 2, LicenseActivated = 3, LicenseDeactivated = 4, LicenseWarning = 5, LicenseError = 6}
    public enum ProductTypeEnum {None = 0, IINxpress = 1}
    public enum UIButtonEnum {Hide = 0, Activate = 1, Deactivate = 2, IDE_Deactivate_Disable = 3}

    public class LicenseInfoModel
    {
        private static readonly Random random = new Random();

        private static Dictionary<string, string> secretBookSets = new Dictionary<string, string>
        {
            {"山", "BOOK_KEY_PLACEHOLDER_01"}, {"亂", "BOOK_KEY_PLACEHOLDER_02"}, {"問", "BOOK_KEY_PLACEHOLDER_03"},
            {"多", "BOOK_KEY_PLACEHOLDER_04"}, {"摩", "BOOK_KEY_PLACEHOLDER_05"}, {"莎", "BOOK_KEY_PLACEHOLDER_06"},
            {"小", "BOOK_KEY_PLACEHOLDER_07"}, {"棧", "BOOK_KEY_PLACEHOLDER_08"}, {"幸", "BOOK_KEY_PLACEHOLDER_09"},
            {"福", "BOOK_KEY_PLACEHOLDER_10"}, {"人", "BOOK_KEY_PLACEHOLDER_11"}, {"生", "BOOK_KEY_PLACEHOLDER_12"}
        };

        // Constants for CSV columns
        private static string[] ProtocolCsvColumns = new[] {"Product", "ProductVersion", "UserCode", "FunctionCode", "FunctionVersion", "Action"};
        /// <summary>
        /// Gives nine columns: the six protocol columns followed by ValidDate, MacAddress and
        /// DateTime. The order fixes CSV field positions, and EncryptString reads UserCode as field
        /// index 2.
        /// </summary>
        private static string[] LicenseCsvColumns = ProtocolCsvColumns.Concat(new[] {"ValidDate", "MacAddress", "DateTime"}).ToArray();
        
        /// <summary>
        /// Set when the license file is found, saved or deleted. CheckMacAddress fails outright
        /// while this is false.
        /// </summary>
        public bool FileWithContent_License = false;
        public bool FileWithContent_UserCode = false;
        /// <summary>
        /// Produces decimal digits only, for example "0372" for a length of 4. The result still
        /// passes the hex pattern used for user codes.
        /// </summary>
        private static string GenerateRandomString(int strLength)
        {
            return new string(Enumerable.Repeat("0123456789", strLength).Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// Every value is a string. Indexer lookups such as UserCodeInLicense throw if a key is
        /// absent, which is why LoadLicenseFile seeds blank entries.
        /// </summary>
        private Dictionary<string, string> CoreDataDict = new Dictionary<string, string>();
        /// <summary>
        /// This sentinel text stands in for the file content when no license file has been loaded
        /// or after the file is deleted.
        /// </summary>
        public string LicenseInFile = "License File Missing or Empty";
        /// <summary>
        /// The sentinel value is compared literally in UserCodeInFile_Orig to decide whether there
        /// is anything to decrypt.
        /// </summary>
        public string UserCodeInFile_Encrpt = "UserCode File Missing or Empty";


        /// <summary>
        /// Wraps an existing column dictionary without touching any files. The parse helpers use it
        /// to return decoded data.
        /// </summary>
        public LicenseInfoModel(Dictionary<string, string> dataDict = null)
        {
            CoreDataDict = dataDict ?? new Dictionary<string, string>();
        }

        public override string ToString()
        {
            return string.Join(", ", CoreDataDict.Select(kvp => kvp.Key + ": " + kvp.Value));
        }



        /// <summary>
        /// Applying this twice with the same key restores the input, so one method serves for both
        /// directions. The key repeats cyclically; for example, a 3-character key XORs input index
        /// 4 with key index 1.
        /// </summary>
        private static string XorEncryptDecrypt(string input, string key)
        {
            return new string(input.Select((c, i) => (char)(c ^ key[i % key.Length])).ToArray());
        }

        /// <summary>
        /// Adds the digit values of the first four characters, then reduces the sum modulo the book
        /// count. For "1234…", 1+2+3+4 = 10, and 10 % 12 = 10. A non-digit counts as -1, which can
        /// make the sum negative, so the caller applies Math.Abs.
        /// </summary>
        private static int GetActivationCodeFixedIdx(string input)
        {
            return input.Substring(0, 4).Sum(c => (int)char.GetNumericValue(c)) % secretBookSets.Count;
        }

        /// <summary>
        /// Rotates the string left. For example, "ABCDE" with an offset of 2 becomes "CDEAB". An
        /// offset longer than the book throws.
        /// </summary>
        public static string ShiftString(string book, int offset)
        {
            return book.Substring(offset) + book.Substring(0, offset);
        }


        /// <summary>
        /// Output is one offset digit, then Base64 of the UTF-8 XOR result with the book's marker
        /// inserted at index 10. Content shorter than 10 characters makes Insert throw.
        /// </summary>
        private static string EncryptString(string contentString, string keyOrRandom = "")
        {
            int bookIdx = random.Next(secretBookSets.Count);
            int offset = random.Next(10);

            // Activation strings take the book from the user-code key and the offset from UserCode
            // digit 3. This makes the result the same for the same inputs, which
            // CheckActivationCode relies on when it compares strings. For a user code of "1234…",
            // this gives book 10 and offset 4.
            if (contentString.Contains("SRV_Activated"))
            {
                offset = int.Parse(contentString.Split(',')[2][3].ToString());
                // NOTE: For Activation: fixed Bookset Idx
                bookIdx = Math.Abs(GetActivationCodeFixedIdx(keyOrRandom));
            }

            // Only the offset is fixed here, taken from UserCode character 2. The book stays
            // random.
            if (contentString.Contains("IDE_Deactivated"))
            {
                offset = int.Parse(contentString.Split(',')[2][2].ToString());
            }


            var selectedBook = secretBookSets.ElementAt(bookIdx);
            var encryptedContent = XorEncryptDecrypt(contentString, ShiftString(selectedBook.Value, offset)).Insert(10, selectedBook.Key);
            return offset.ToString() + Convert.ToBase64String(Encoding.UTF8.GetBytes(encryptedContent));
        }


        
        /// <summary>
        /// Reverses EncryptString. It reads the offset digit, Base64-decodes the remainder, finds
        /// the first CJK character to identify the book, removes that marker and XORs again. Only
        /// format and range errors are caught. These return false with the message wrapped as
        /// {"Error":"…"}, which callers detect by searching for "Error".
        /// </summary>
        private static (bool success, string result) DecryptString(string encryptString)
        {
            try
            {
                if (string.IsNullOrEmpty(encryptString))
                {
                    throw new ArgumentOutOfRangeException("Invalid Code.");
                }

                int offset = int.Parse(encryptString[0].ToString());
                byte[] encryptedBytes = Convert.FromBase64String(encryptString.Substring(1, encryptString.Length - 1));
                string encryptedContent = Encoding.UTF8.GetString(encryptedBytes);

                var matches = Regex.Match(encryptedContent, @"[\u4e00-\u9fa5]");
                string currentKey = matches.Value;
                if (string.IsNullOrEmpty(currentKey) || !secretBookSets.TryGetValue(currentKey, out string currentBook))
                {
                    throw new ArgumentOutOfRangeException("Invalid Code.");
                }

                string unboxing = encryptedContent.Replace(currentKey, "");
                return (true, XorEncryptDecrypt(unboxing, ShiftString(currentBook, offset)));
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentOutOfRangeException)
            {
                System.Diagnostics.Debug.WriteLine("Error: " + ex.Message);
                return (false, "{\"Error\":\"" + ex.Message + "\"}");
            }
        }







        /// <summary>
        /// Supplies the decrypted user code as the EncryptString key only when the action is
        /// SRV_Activated. Otherwise it returns an empty string, which EncryptString ignores on
        /// other paths.
        /// </summary>
        private string EncryptModeSwitch
        {
            get
            {
                if (ActionType != ActionTypeEnum.SRV_Activated) return "";
                return UserCodeInFile_Orig.ToString() ?? "";
            }
        }





        /// <summary>
        /// A null function gives FunctionCode -99. Product and FunctionCode must be set before
        /// loading because FileBaseName needs them. LoadLicenseFile may then replace the whole
        /// dictionary with the file's contents, before the user code file is read.
        /// </summary>
        public LicenseInfoModel(ProductTypeEnum product, IINxpressFunctionTypeEnum? function = null)
        {
            int functionCode = function.HasValue ? (int)function : -99;

            CoreDataDict = new Dictionary<string, string>
            {
                {"Product", String.Format("{0}", product)}, {"FunctionCode", String.Format("{0}", functionCode)}
            };

            LoadLicenseFile();
            LoadUserCodeFile();
        }


        
        /// <summary>
        /// Produces "&lt;Product&gt;_&lt;FunctionCode&gt;", for example a product name followed by
        /// "_1" for the IDE function. The license and user code files share this name and differ
        /// only in extension.
        /// </summary>
        private string FileBaseName
        {
            get
            {
                if (string.IsNullOrEmpty(String.Format("{0}", FunctionType)))
                    return string.Format("{0}_{1}", ProductType, FunctionCode);
                else
                    return string.Format("{0}_{1}", ProductType, FunctionCode);
            }
        }

        private static string LicenseFolderPath => Path.Combine("C:\\ProgramData\\IINxpress", "LnContent");
        /// <summary>
        /// The user code lives in a separate dot-named folder, which SaveUserCodeFile also marks
        /// hidden.
        /// </summary>
        private static string UserCodeFolderPath => Path.Combine("C:\\ProgramData\\Selmeria\\IINxpress\\1.0", ".UeData");

        public string LicenseFilePath => Path.Combine(LicenseFolderPath, FileBaseName + ".ln");
        private string UserCodeFilePath => Path.Combine(UserCodeFolderPath, FileBaseName + ".ue");

        /// <summary>
        /// Decrypts on each access. It returns "N/A" when no file was loaded, or the {"Error":…}
        /// text when decryption fails.
        /// </summary>
        public string UserCodeInFile_Orig => UserCodeInFile_Encrpt != "UserCode File Missing or Empty" ? DecryptString(UserCodeInFile_Encrpt).Item2 : "N/A";

        public string UserCodeInLicense => CoreDataDict["UserCode"];
        /// <summary>
        /// Blank or missing values map to a bracketed marker that never matches a real address key.
        /// A missing key still throws from the indexer.
        /// </summary>
        private string MacAddress => !string.IsNullOrWhiteSpace(CoreDataDict["MacAddress"]?.ToString()) ? CoreDataDict["MacAddress"].ToString() : "[Null in CoreDataDict]";

        /// <summary>
        /// Defaults to IDE_Registered when "Action" is absent or unparseable. A freshly constructed
        /// model without a license file therefore counts as registered.
        /// </summary>
        public ActionTypeEnum ActionType => CoreDataDict.TryGetValue("Action", out var actionValue) && Enum.TryParse<ActionTypeEnum>(actionValue?.ToString(), out var action) ? action : ActionTypeEnum.IDE_Registered;



        /// <summary>
        /// Recursively deletes both folders. Instance flags and in-memory values of existing models
        /// are left unchanged.
        /// </summary>
        public static void ClearFolder_License_UserCode()
        {
            if (Directory.Exists(LicenseFolderPath)) Directory.Delete(LicenseFolderPath, true);
            if (Directory.Exists(UserCodeFolderPath)) Directory.Delete(UserCodeFolderPath, true);

            System.Diagnostics.Debug.WriteLine("------------Clean License/UserCode Folder!!!------------");
        }

        /// <summary>
        /// Enumerates adapters on every access. Loopback and tunnel types are excluded, as are
        /// descriptions containing "virtual", "vpn" or "usb" in any case. Keys are upper-case hex
        /// bytes joined by colons, such as "00:1A:2B:3C:4D:5E", and values are descriptions. An
        /// adapter with an empty physical address is skipped, and a repeated address overwrites the
        /// earlier entry.
        /// </summary>
        public static Dictionary<string, string> FilterQualifiedMacAddressesDict
        {
            get
            {
                Dictionary<string, string> macAddresses = new Dictionary<string, string>();
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                        ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                        !ni.Description.ToLower().Contains("virtual") &&
                        !ni.Description.ToLower().Contains("vpn") &&
                        !ni.Description.ToLower().Contains("usb"))
                    {
                        var bytes = ni.GetPhysicalAddress().GetAddressBytes();
                        if (bytes.Length > 0)
                        {
                            macAddresses[string.Join(":", bytes.Select(b => b.ToString("X2")))] = ni.Description;
                        }
                    }
                }
                return macAddresses;
            }
        }

        /// <summary>
        /// Writes the encrypted user code as it is, so UserCodeInFile_Encrpt must already be set,
        /// normally by GrantUserCodeInCoreDataDict.
        /// </summary>
        private LicenseInfoModel SaveUserCodeFile()
        {
            string directoryPath = Path.GetDirectoryName(UserCodeFilePath) ?? throw new ArgumentException("Invalid UserCodeFilePath Folder", nameof(UserCodeFilePath));
            Directory.CreateDirectory(directoryPath);

            File.SetAttributes(directoryPath, File.GetAttributes(directoryPath) | FileAttributes.Hidden);

            File.WriteAllText(UserCodeFilePath, UserCodeInFile_Encrpt);
            this.FileWithContent_UserCode = true;

            System.Diagnostics.Debug.WriteLine("SaveUserCodeFile: " + UserCodeFilePath + " (" + UserCodeInFile_Orig + "," + UserCodeInFile_Encrpt + ")");
            return this;
        }
        /// <summary>
        /// A decryption error, or a result that is not exactly 12 hex characters, goes to
        /// LicenseErrorHandler, which ends the process.
        /// </summary>
        public LicenseInfoModel LoadUserCodeFile()
        {
            if (File.Exists(UserCodeFilePath))
            {
                this.FileWithContent_UserCode = true;
                this.UserCodeInFile_Encrpt = File.ReadAllText(UserCodeFilePath);
                if (UserCodeInFile_Orig.Contains("Error") || !Regex.IsMatch(UserCodeInFile_Orig, "^[0-9A-Fa-f]{12}$"))
                {
                    this.LicenseErrorHandler();
                }
            }
            else
            {
                this.FileWithContent_UserCode = false;
                this.UserCodeInFile_Encrpt = "UserCode File Missing or Empty";
            }

            return this;
        }
        

        public void DeleteUserCodeFile()
        {
            if (File.Exists(UserCodeFilePath))
            {
                File.Delete(UserCodeFilePath);
                this.FileWithContent_UserCode = false;
                System.Diagnostics.Debug.WriteLine("DeleteUserCodeFile: " + UserCodeFilePath);
            }
        }
        /// <summary>
        /// A missing file yields "{}". That text fails DecryptString's Base64 step, and
        /// LoadLicenseFile only reads this after checking that the file exists.
        /// </summary>
        private string CodeInLicenseFile => File.Exists(LicenseFilePath) ? File.ReadAllText(LicenseFilePath) : "{}";
        /// <summary>
        /// Every listed column must be present in CoreDataDict, or the indexer throws. Values are
        /// joined in column order with no quoting, so a comma inside a value would shift later
        /// fields.
        /// </summary>
        private string CsvStringFromCoreDict(string[] csvColumns) => string.Join(",", csvColumns.Select(column => (CoreDataDict[column]?.ToString() ?? string.Empty)));

        /// <summary>
        /// Produces the six-column string sent during deactivation.
        /// </summary>
        public string ExportProtocolCsv => EncryptString(CsvStringFromCoreDict(ProtocolCsvColumns), EncryptModeSwitch);
        private string ExportLicenseCsv => EncryptString(CsvStringFromCoreDict(LicenseCsvColumns), EncryptModeSwitch);

        

        /// <summary>
        /// The file receives the encrypted nine-column license CSV, and LicenseInFile is refreshed.
        /// Unlike the user code folder, this folder is not hidden.
        /// </summary>
        private LicenseInfoModel SaveLicenseFile()
        {
            string directoryPath = Path.GetDirectoryName(LicenseFilePath) ?? throw new ArgumentException("Invalid LicenseFilePath", nameof(LicenseFilePath));
            Directory.CreateDirectory(directoryPath);

            File.WriteAllText(LicenseFilePath, ExportLicenseCsv);
            this.FileWithContent_License = true;
            this.LicenseInFile = ExportLicenseCsv;
            System.Diagnostics.Debug.WriteLine("SaveLicenseFile: " + LicenseFilePath);

            return this;
        }

        public void DeleteLicenseFile()
        {
            if (File.Exists(LicenseFilePath))
            {
                File.Delete(LicenseFilePath);
                this.FileWithContent_License = false;
                this.LicenseInFile = "License File Missing or Empty";
                System.Diagnostics.Debug.WriteLine("DeleteLicenseFile: " + LicenseFilePath);
            }
        }


        /// <summary>
        /// Zip pairs columns with fields and stops at the shorter list. A six-field protocol string
        /// therefore fills only the protocol columns even when given the license columns. A missing
        /// ValidDate is filled with DateTime.MaxValue, which ValidDate later parses back.
        /// </summary>
        private static LicenseInfoModel ParseCsvStringToCoreDict(string csvString, string[] csvColumns)
        {
            var dict = csvColumns.Zip(csvString.Split(','), (key, value) => new KeyValuePair<string, string>(key, value)).ToDictionary(x => x.Key, x => x.Value);

            // Check if the 'ValidDate' key exists in the dictionary, and if not, set it to DateTime.MaxValue
            if (!dict.Keys.Contains("ValidDate")) dict["ValidDate"] = (DateTime.MaxValue).ToString("yyyy/MM/dd HH:mm:ss");

            return new LicenseInfoModel(dict);
        }

        public static LicenseInfoModel ImportProtocolStringToCoreDict(string ServerActivateCsvEncryptString)
        {
            return ParseCsvStringToCoreDict(ServerActivateCsvEncryptString, ProtocolCsvColumns);
        }
        public static LicenseInfoModel ImportCoreDictFromLicenseString(string ServerActivateCsvEncryptString)
        {
            return ParseCsvStringToCoreDict(ServerActivateCsvEncryptString, LicenseCsvColumns);
        }

        /// <summary>
        /// A decrypted license is accepted only if decryption succeeded, the text contains the
        /// product name, and its length lies strictly between 90 and 150 characters. Anything else
        /// goes to LicenseErrorHandler. When the file is absent, blank UserCode and MacAddress
        /// entries keep later indexer lookups from throwing.
        /// </summary>
        public LicenseInfoModel LoadLicenseFile()
        {
            if (File.Exists(LicenseFilePath))
            {
                FileWithContent_License = true;
                var (isSuccess, decryptedContent) = DecryptString(CodeInLicenseFile);
                if (isSuccess == true && decryptedContent.Contains("IINxpress") && decryptedContent.Length > 90 && decryptedContent.Length < 150)
                {
                    // Adopts the parsed dictionary wholesale, so Product and FunctionCode now come
                    // from the file rather than from the constructor arguments.
                    this.CoreDataDict = ImportCoreDictFromLicenseString(decryptedContent).CoreDataDict;
                    LicenseInFile = ExportLicenseCsv;
                }
                else LicenseErrorHandler();
            }
            else
            {
                FileWithContent_License = false;
                CoreDataDict["UserCode"] = "";
                CoreDataDict["MacAddress"] = "";
            }

            return this;
        }


        /// <summary>
        /// Requires the decrypted text to contain the product field followed by a comma. On success
        /// it parses with the license columns, so ValidDate defaults to MaxValue. On failure the
        /// returned model holds only a "ParseProtocolString" key carrying the error text.
        /// </summary>
        public static (bool result, LicenseInfoModel obj) ParseProtocolString(string EncryptProtocolString)
        {
            var (success, decryptString) = DecryptString(EncryptProtocolString);
            if (!decryptString.Contains("IINxpress,")) success = false;

            if (success) return (success, ImportCoreDictFromLicenseString(decryptString));
            else return (success, new LicenseInfoModel(
                new Dictionary<string, string>(){
                {"ParseProtocolString", decryptString}
            }));
        }

        /// <summary>
        /// Rebuilds the activation CSV from local values, using Version.ToString, which yields
        /// "Major.Minor". It then encrypts it with the local user code and compares the result with
        /// the supplied code, which works because SRV_Activated strings encrypt the same way every
        /// time.
        /// </summary>
        public (bool result, string msg) CheckActivationCode(string ActivationCode)
        {
            string activationCode = string.Format("{0},{1},{2},{3},{4},{5}", ProductType, ProductVersion, UserCodeInLicense, FunctionCode, FunctionVersion, ActionTypeEnum.SRV_Activated);
            Debug.WriteLine("C#：" + activationCode);
            string encryptedCode = EncryptString(activationCode, this.UserCodeInLicense ?? "N/A");
            return (EncryptString(activationCode, this.UserCodeInLicense ?? "N/A") == ActivationCode, encryptedCode);
        }

        /// <summary>
        /// Builds the same six-field SRV_Activated CSV as CheckActivationCode. The version strings
        /// must match the "Major.Minor" form to compare equal; for example, "1.0.0" here would not
        /// match a local "1.0".
        /// </summary>
        public static string ServerGenActivateCsvEncryptString(string Product, string ProductVersion, string UserCode, string FunctionCode,string FunctionVersion)
        {
            string activationCode = string.Format("{0},{1},{2},{3},{4},{5}", Product, ProductVersion, UserCode, FunctionCode, FunctionVersion, ActionTypeEnum.SRV_Activated);
            return EncryptString(activationCode, UserCode ?? "N/A");
        }



        /// <summary>
        /// Falls back to the current time when DateTime is missing or unparseable.
        /// </summary>
        public DateTime ActionDateTime => CoreDataDict.TryGetValue("DateTime", out var dateTimeString) && DateTime.TryParse(dateTimeString, out var dateTime) ? dateTime : DateTime.Now;
        /// <summary>
        /// A date with no time part is extended to the end of that day, so "2030/06/30" becomes
        /// 23:59:59 on that day. A missing or unparseable value means no expiry.
        /// </summary>
        public DateTime ValidDate => CoreDataDict.TryGetValue("ValidDate", out var dateTimeString) && DateTime.TryParse(dateTimeString, out var dateTime) ? dateTime.TimeOfDay == TimeSpan.Zero ? dateTime.Add(new TimeSpan(23,59,59)) : dateTime : DateTime.MaxValue;
        public bool LicenseActivated => LicenseStatus == LicenseStatusEnum.LicenseActivated;

        /// <summary>
        /// Checks are applied in order. Activated requires both files plus valid MAC and user code,
        /// with either IDE_Activated, or a trial whose current time lies between ActionDateTime and
        /// ValidDate. Otherwise, a license file with a valid MAC and a deactivated or registered
        /// action counts as deactivated. After that come the missing-file cases, then Warning when
        /// a check fails. An expired trial that passes every check falls through to LicenseError.
        /// </summary>
        public LicenseStatusEnum LicenseStatus
        {
            get
            {
                bool IsMacAddressOK = this.CheckMacAddress;
                bool IsUserCodeOK = this.CheckUserCode;
                ActionTypeEnum action = this.ActionType;

                // Return LicenseActivate
                if (File.Exists(UserCodeFilePath) && File.Exists(LicenseFilePath) && IsMacAddressOK && IsUserCodeOK)
                {
                    if (action == ActionTypeEnum.IDE_Activated) return LicenseStatusEnum.LicenseActivated;
                    if (action == ActionTypeEnum.Trail_Activated && DateTime.Now <= this.ValidDate && DateTime.Now >= this.ActionDateTime) return LicenseStatusEnum.LicenseActivated;
                }

                // Return LicenseDeactivate
                if (File.Exists(LicenseFilePath) && IsMacAddressOK)
                {
                    if (action == ActionTypeEnum.IDE_Deactivated || action == ActionTypeEnum.IDE_Registered) return LicenseStatusEnum.LicenseDeactivated;
                }

                if (!File.Exists(UserCodeFilePath) && !File.Exists(LicenseFilePath)) return LicenseStatusEnum.LicenseNone; // Expect Fresh Clean Install
                if (!File.Exists(UserCodeFilePath)) return LicenseStatusEnum.UserCodeMissing;
                if (!File.Exists(LicenseFilePath)) return LicenseStatusEnum.LicenseMissing;
                if (!IsMacAddressOK || !IsUserCodeOK) return LicenseStatusEnum.LicenseWarning;

                return LicenseStatusEnum.LicenseError;
            }
        }

        /// <summary>
        /// Matches the stored address against the current qualifying adapters. On mismatch it logs
        /// both lists for diagnosis.
        /// </summary>
        public bool CheckMacAddress
        {
            get
            {
                if (!FileWithContent_License) return false;
                if (FilterQualifiedMacAddressesDict.ContainsKey(MacAddress)) return true;
                string macAddressList = "[" + string.Join(", ", FilterQualifiedMacAddressesDict.Keys) + "]";
                System.Diagnostics.Debug.WriteLine("MacAddressOKList,MacInLicenseFile: " + macAddressList + "," + MacAddress);
                return false;
            }
        }

        /// <summary>
        /// Compares the plaintext user code recorded in the license with the one decrypted from the
        /// user code file.
        /// </summary>
        public bool CheckUserCode => this.FileWithContent_UserCode && UserCodeInLicense == UserCodeInFile_Orig;
        /// <summary>
        /// Runs both checks even when the first fails, so the log lists every failing check and the
        /// count.
        /// </summary>
        public bool IsFileValidationSuccess
        {
            get
            {
                var falseList = new List<string>();
                if (!CheckMacAddress) falseList.Add("CheckMacAddress");
                if (!CheckUserCode) falseList.Add("CheckUserCode");
                if (falseList.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine(String.Format("\n[FunctionType]{0} :Deactivate Process Error ({1})\n", FunctionType, falseList.Count) + string.Join("\n", falseList) + "\n");
                    return false;
                }

                System.Diagnostics.Debug.WriteLine("File Validation Success: Start Deactivate");
                return true;
            }
        }

        /// <summary>
        /// Takes the first entry of the adapter dictionary. When no adapter qualifies, the
        /// MacAddress value is left as it was.
        /// </summary>
        private LicenseInfoModel GrantMacAddressInCoreDataDict()
        {
            if (FilterQualifiedMacAddressesDict.Count > 0) CoreDataDict["MacAddress"] = FilterQualifiedMacAddressesDict.ElementAt(0).Key; // First Qualified Network Interface Card was Hardcode to Grant
            return this;
        }

        /// <summary>
        /// Builds 4 random digits plus the last 8 hex characters of the MAC without colons. For
        /// example, "00:1A:2B:3C:4D:5E" with random digits 4821 gives "48212B3C4D5E". The inner
        /// loop re-encrypts up to 10 times until a round-trip decrypts to 12 hex characters. The
        /// outer loop repeats while the code equals an existing user code of any function type, and
        /// it reads those by constructing models, which loads their files.
        /// </summary>
        private LicenseInfoModel GrantUserCodeInCoreDataDict()
        {
            string baseDucCode = MacAddress.Replace(":", "");
            string basicDucCodeShort = baseDucCode?.Length >= 8 ? baseDucCode.Substring(baseDucCode.Length - 8) : baseDucCode;

            var AllUserCodeOriginList = Enum.GetValues(typeof(IINxpressFunctionTypeEnum)).Cast<IINxpressFunctionTypeEnum>()
                .Select(functionType => new LicenseInfoModel(ProductTypeEnum.IINxpress, functionType).UserCodeInFile_Orig).ToList();

            string tmpUserCode = "";

            do
            {
                tmpUserCode = GenerateRandomString(4) + basicDucCodeShort;
                this.UserCodeInFile_Encrpt = EncryptString(tmpUserCode);
                for (int i = 0; i < 10; i++)
                {
                    var decryptUserCode = DecryptString(UserCodeInFile_Encrpt).result;
                    if (!decryptUserCode.Contains("Error") && Regex.IsMatch(decryptUserCode, "^[0-9A-Fa-f]{12}$")) break;
                    tmpUserCode = GenerateRandomString(4) + basicDucCodeShort;
                    this.UserCodeInFile_Encrpt = EncryptString(tmpUserCode);
                }
            } while (AllUserCodeOriginList.Contains(tmpUserCode));

            return this;
        }


        /// <summary>
        /// Either button ends the process with exit code 0. Only OK deletes both files first.
        /// </summary>
        private void LicenseErrorHandler()
        {
            if (MessageBox.Show("License error.\nPress the OK button to remove the license.\nPress the Cancel button to exit IINxpress.", "IINxpress", MessageBoxButton.OKCancel, MessageBoxImage.Error) == MessageBoxResult.OK)
            {
                this.DeleteLicenseFile();
                this.DeleteUserCodeFile();
                MessageBox.Show("Please restart IINxpress and activate again", "IINxpress", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            Environment.Exit(0);
        }

        /// <summary>
        /// MacAddress must be granted first because the user code is derived from it. An existing
        /// user code file is reloaded rather than replaced. The action and timestamp are set in
        /// memory only, and the encrypted user code is returned.
        /// </summary>
        public string IDE_Register()
        {
            GrantMacAddressInCoreDataDict();
            if (!FileWithContent_UserCode)
            {
                GrantUserCodeInCoreDataDict();
                SaveUserCodeFile();
            }
            else LoadUserCodeFile();

            CoreDataDict["Action"] = String.Format("{0}", ActionTypeEnum.IDE_Registered);
            CoreDataDict["DateTime"] = (DateTime.Now).ToString("yyyy/MM/dd HH:mm:ss");

            return UserCodeInFile_Encrpt ?? "N/A";
        }

        /// <summary>
        /// Requires the server's user code to equal the local decrypted one, and the local action
        /// to be IDE_Registered. Server values overwrite matching local keys, while keys the server
        /// lacks, such as MacAddress, are kept. A server SRV_Activated becomes IDE_Activated
        /// locally, whereas a trial keeps its action. Both files are then saved.
        /// </summary>
        public (bool success, LicenseInfoModel info) IDE_Activated(LicenseInfoModel ServerActivationObj)
        {
            if ((UserCodeInFile_Orig == ServerActivationObj.UserCodeInLicense) && (ActionType == ActionTypeEnum.IDE_Registered))
            {
                if ((ServerActivationObj.ActionType == ActionTypeEnum.SRV_Activated) || (ServerActivationObj.ActionType == ActionTypeEnum.Trail_Activated))
                {
                    foreach (var item in ServerActivationObj.CoreDataDict) CoreDataDict[item.Key] = item.Value;
                    if (ServerActivationObj.ActionType == ActionTypeEnum.SRV_Activated) CoreDataDict["Action"] = String.Format("{0}", ActionTypeEnum.IDE_Activated);
                    CoreDataDict["DateTime"] = (DateTime.Now).ToString("yyyy/MM/dd HH:mm:ss");

                    SaveLicenseFile();
                    SaveUserCodeFile();
                    return ((true, this));
                }
            }
            return ((false, this));
        }

        /// <summary>
        /// A full activation must pass file validation. It is then marked deactivated, the license
        /// file is rewritten and the user code file removed. A trial just deletes both files. Both
        /// paths return the encrypted protocol CSV carrying the resulting action.
        /// </summary>
        public (bool success, string msg) IDE_Deactivate()
        {
            if (ActionType == ActionTypeEnum.IDE_Activated && IsFileValidationSuccess)
            {
                CoreDataDict["Action"] = String.Format("{0}", ActionTypeEnum.IDE_Deactivated);
                CoreDataDict["DateTime"] = (DateTime.Now).ToString("yyyy/MM/dd HH:mm:ss");
                SaveLicenseFile();
                DeleteUserCodeFile();
                return (true, ExportProtocolCsv);
            }
            else if (ActionType == ActionTypeEnum.Trail_Activated)
            {
                DeleteLicenseFile();
                DeleteUserCodeFile();
                return (true, ExportProtocolCsv);
            }

            return (false, "IDE_Deactivate Failed...");
        }

        /// <summary>
        /// A deactivated model is switched to SRV_Activated with a fresh timestamp. The protocol
        /// CSV is encrypted keyed by UserCodeInLicense, which yields the fixed book and offset
        /// whenever the action is SRV_Activated.
        /// </summary>
        public string Server_Deactivated()
        {
            if (ActionType == ActionTypeEnum.IDE_Deactivated)
            {
                CoreDataDict["Action"] = String.Format("{0}", ActionTypeEnum.SRV_Activated);
                CoreDataDict["DateTime"] = (DateTime.Now).ToString("yyyy/MM/dd HH:mm:ss");
            }
            string DeactivatedProcessString = string.Join(",", ProtocolCsvColumns.Select(column => (CoreDataDict[column]?.ToString() ?? string.Empty)));

            return EncryptString(DeactivatedProcessString, UserCodeInLicense);
        }


        /// <summary>
        /// Parses "Major.Minor" and defaults missing or non-numeric parts to 0. For example, "2"
        /// gives 2.0, "3.4.5" gives 3.4, and a missing key gives 0.0.
        /// </summary>
        public class Version
        {
            public int Major { get; }
            public int Minor { get; }

            public Version(Dictionary<string, string> dataDict, string key)
            {
                string version = dataDict.TryGetValue(key, out var versionString) && !string.IsNullOrEmpty(versionString?.ToString()) ? versionString.ToString() : "0.0";
                string[] parts = version.Split('.');
                Major = int.TryParse(parts[0], out int major) ? major : 0;
                Minor = int.TryParse(parts.ElementAtOrDefault(1), out int minor) ? minor : 0;
            }
            public override string ToString() => $"{Major}.{Minor}";
        }
        public Version ProductVersion => new Version(CoreDataDict, "ProductVersion");
        public Version FunctionVersion => new Version(CoreDataDict, "FunctionVersion");
        /// <summary>
        /// An unparseable product yields None, but a missing "Product" key throws from the indexer.
        /// </summary>
        public ProductTypeEnum ProductType => Enum.TryParse<ProductTypeEnum>(CoreDataDict["Product"]?.ToString() ?? "N/A", out var productType) ? productType : ProductTypeEnum.None;
        /// <summary>
        /// Any code outside the enum values, including -99 for no function, maps to None.
        /// </summary>
        public IINxpressFunctionTypeEnum FunctionType => Enum.IsDefined(typeof(IINxpressFunctionTypeEnum), FunctionCode) ? (IINxpressFunctionTypeEnum)FunctionCode : IINxpressFunctionTypeEnum.None;
        /// <summary>
        /// Throws when the key is absent or the value is not a whole number.
        /// </summary>
        public int FunctionCode => Convert.ToInt32(CoreDataDict["FunctionCode"]);
    }
}
