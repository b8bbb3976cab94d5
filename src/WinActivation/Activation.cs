using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ZenriVel.OS.Windows.WinActivation
{
    [Obfuscation(Exclude = false, Feature = "preset(maximum)")]
    public class Activation : IActivation
    {
        #region Constants

        /// <summary>
        /// No issues
        /// </summary>
        public const int ACTIVATION_ISSUE_NONE = 0;

        /// <summary>
        /// The auth token said we were activated, and calling code asked us to activate, but we aren't
        /// (this should never happen)
        /// </summary>
        public const int ACTIVATION_ISSUE_UNKNOWN_ATFL = 1;

        /// <summary>
        /// After calling GenerateAuthToken and setting the registry values, we're still not reading the right stuff
        /// (this should never happen)
        /// </summary>
        public const int ACTIVATION_ISSUE_POST_REG_SET = 2;

        /// <summary>
        /// This feature level on the license + trial period isn't valid
        /// </summary>
        public const int ACTIVATION_ISSUE_UNKNOWN_PAT = 3;

        /// <summary>
        /// The license key in the auth token and the license key passed in didn't match
        /// </summary>
        public const int ACTIVATION_ISSUE_UNEXPECTED_LICENSE_KEY = 4;

        /// <summary>
        /// The license name in the auth token and the license key passed in didn't match
        /// </summary>
        public const int ACTIVATION_ISSUE_UNEXPECTED_LICENSE_NAME = 5;

        /// <summary>
        /// The computer id in the auth token and this computer's did not match
        /// </summary>
        public const int ACTIVATION_ISSUE_UNEXPECTED_COMP_ID = 6;

        /// <summary>
        /// The maximum major version number is earlier than the central logic's major version number
        /// </summary>
        public const int ACTIVATION_ISSUE_UNEXPECTED_MAJOR_VERSION = 7;

        /// <summary>
        /// The major version numbers matched, and the maximum minor version number is earlier than the 
        /// central logic's minor version number
        /// </summary>
        public const int ACTIVATION_ISSUE_UNEXPECTED_MINOR_VERSION = 8;

        /// <summary>
        /// There was an issue getting the product version
        /// </summary>
        public const int ACTIVATION_ISSUE_GET_MODULE_INSTANCE = 9;

        /// <summary>
        /// Activation issue payment license is below the minimum to use this shows software
        /// </summary>
        public const int ACTIVATION_ISSUE_LESS_THAN_BASIC = 10;

        /// <summary>
        /// Activation token can't be less than hex two, token content, and dehexed length
        /// </summary>
        public const int ACTIVATION_ISSUE_AUTH_TOKEN_LEN = 11;

        /// <summary>
        /// No token key
        /// </summary>
        public const int ACTIVATION_ISSUE_NO_TOKEN_KEY = 12;

        /// <summary>
        /// There was an issue getting the safe array of the generated token key
        /// </summary>
        public const int ACTIVATION_ISSUE_TOKEN_KEY_SAFE_ARRAY = 13;

        /// <summary>
        /// HMAC 32 byte wasn't set
        /// </summary>
        public const int ACTIVATION_ISSUE_NO_SHA2HMAC = 14;

        /// <summary>
        /// Couldn't start HMAC
        /// </summary>
        public const int ACTIVATION_ISSUE_SHA2HMAC_START = 15;

        /// <summary>
        /// There was an issue getting the safe array of the encrypted payload
        /// </summary>
        public const int ACTIVATION_ISSUE_ENCR_PAYLOAD_SAFE_ARRAY = 16;

        /// <summary>
        /// SHA2HMAc Update failed 
        /// </summary>
        public const int ACTIVATION_ISSUE_SHA2HMAC_UPDATE = 17;

        /// <summary>
        /// SHA2HMAC Finishing failed
        /// </summary>
        public const int ACTIVATION_ISSUE_SHA2HMAC_FINISH = 18;

        /// <summary>
        /// There was an issue getting the safe array of the HMAC value
        /// </summary>
        public const int ACTIVATION_ISSUE_HMAC_SAFE_ARRAY = 19;

        /// <summary>
        /// HMAC isn't 32 bytes long anymore
        /// </summary>
        public const int ACTIVATION_ISSUE_HMAC_LENGTH = 20;

        /// <summary>
        /// The generated HMAC didn't match the token HMAC
        /// </summary>
        public const int ACTIVATION_ISSUE_HMAC_MISMATCH = 21;

        /// <summary>
        /// There was an issue getting the safe array of the AES iv
        /// </summary>
        public const int ACTIVATION_ISSUE_IV_SAFE_ARRAY = 22;

        /// <summary>
        /// AES algorithm wasn't created
        /// </summary>
        public const int ACTIVATION_ISSUE_NO_AESCFB = 23;

        /// <summary>
        /// AES CFB initialization wasn't done
        /// </summary>
        public const int ACTIVATION_ISSUE_AESCFB_INIT = 24;

        /// <summary>
        /// SEC.Cryptography.Encrypt failed
        /// </summary>
        public const int ACTIVATION_ISSUE_AESCFB_CRYPT = 25;

        /// <summary>
        /// There was an issue getting the safe array of the AES decrypted payload
        /// </summary>
        public const int ACTIVATION_ISSUE_PAYLOAD_SAFE_ARRAY = 26;

        /// <summary>
        /// There was an issue splitting up the token payload and getting all components
        /// </summary>
        public const int ACTIVATION_ISSUE_PAYLOAD_LENGTH = 27;

        /// <summary>
        /// There was an issue converting the License Key field back to a string
        /// </summary>
        public const int ACTIVATION_ISSUE_PARSE_LICENSE_KEY = 28;

        /// <summary>
        /// There was an issue converting the License Name field back to a string
        /// </summary>
        public const int ACTIVATION_ISSUE_PARSE_LICENSE_NAME = 29;

        /// <summary>
        /// There was an issue converting the computer id field back to a string
        /// </summary>
        public const int ACTIVATION_ISSUE_PARSE_COMP_ID = 30;

        /// <summary>
        /// There was an issue converting the feature levelfield back to a number
        /// </summary>
        public const int ACTIVATION_ISSUE_PARSE_FEATURE_LEVEL = 31;

        /// <summary>
        /// There was an issue converting the major version field back to a number
        /// </summary>
        public const int ACTIVATION_ISSUE_PARSE_MAJOR_VERSION = 32;

        /// <summary>
        /// There was an issue converting the minor version field back to a number
        /// </summary>
        public const int ACTIVATION_ISSUE_PARSE_MINOR_VERSION = 33;

        public const int ACTIVATION_ISSUE_PARSE_REVISION = 34;

        /// <summary>
        /// There was an exception in the ParseAuthToken method
        /// </summary>
        public const int ACTIVATION_ISSUE_PARSE_AUTH_TOKEN_EXCEPTION = 35;

        /// <summary>
        /// No registry key could be looked up for the Licensing section
        /// </summary>
        public const int ACTIVATION_ISSUE_NO_REGISTRY_KEY = 36;

        #endregion

        #region Registry Sub-Keys and Value Names

        /// <summary>
        /// Registry sub-key that holds the licensing data
        /// </summary>
        private const string RegKeyLicensing = "Licensing";


        /// <summary>
        /// Registry sub-key that is set with the final license for fast access
        /// </summary>
        private const string RegKeyLicensingNonauthoritativeHints = "Licensing\\NonauthoritativeHints";

        /// <summary>
        /// Registry value name for the license key
        /// </summary>
        private const string RegValLicenseKey = "LicenseKey";

        /// <summary>
        /// Registry value name for the license name
        /// </summary>
        private const string RegValLicenseName = "LicenseName";

        /// <summary>
        /// Registry value name for the license token
        /// </summary>
        private const string RegValLicenseToken = "LicenseToken";

        /// <summary>
        /// Registry value name for the feature level
        /// </summary>
        private const string RegValUnreliablePossiblyUntrueLicenseLevel = "UnreliablePossiblyUntrueLicenseLevel";

        /// <summary>
        /// Registry value name for the superstar level
        /// </summary>
        private const string RegValUnreliablePossiblyUntrueSuperstarLevel = "UnreliablePossiblyUntrueSuperStarLevel";

        /// <summary>
        /// Registry value name for the version major
        /// </summary>
        private const string RegValUnreliablePossiblyUntrueVersionMajor = "UnreliablePossiblyUntrueVersionMajor";

        /// <summary>
        /// Registry value name for the version minor
        /// </summary>
        private const string RegValUnreliablePossiblyUntrueVersionMinor = "UnreliablePossiblyUntrueVersionMinor";

        private const string RegValUnreliablePossiblyUntrueVersionRevision = "UnreliablePossiblyUntrueVersionRevision";

        #endregion

        #region Log

        private readonly ILogger logger = Global.LogFactory.CreateLogger<Activation>();

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public Activation()
        {
            FeatureLevel = EnumFeatureLevel.Demo;
            SuperStarFeatureLevel = EnumSuperStarFeatureLevel.None;
            LicenseKey = string.Empty;
            LicenseName = string.Empty;

            BetaFeatureLevelBumped = false;
            BetaVersionBumped = false;

            // Must be assigned before InitFromRegistry, which compares the token's computer id
            // against it.
            computerId = new ComputerId();
            ComputerID = computerId.ToString();
            InitFromRegistry(false);
        }

        #endregion

        #region Properties

        public string FeatureLevelName
        {
            get
            {
                string retVal;
                // After construction this is a no-op, since the constructor already ran the check;
                // only a forced call re-reads.
                InitFromRegistry(false);
                switch (FeatureLevel)
                {
                    case EnumFeatureLevel.Demo:
                        retVal = "Demo";
                        break;

                    case EnumFeatureLevel.Basic:
                        retVal = "Basic";
                        break;

                    case EnumFeatureLevel.BasicPlus:
                        retVal = "Basic Plus";
                        break;

                    case EnumFeatureLevel.Standard:
                        retVal = "Standard";
                        break;

                    case EnumFeatureLevel.Advanced:
                        retVal = "Advanced";
                        break;

                    case EnumFeatureLevel.Pro:
                        retVal = "Pro";
                        break;

                    default:
                        retVal = $"Unknown Feature Level ({(int)FeatureLevel})";
                        break;
                }

                return retVal;
            }
        }

        /// <summary>
        /// License name, read from registry
        /// </summary>
        public string LicenseName { get; private set; }

        /// <summary>
        /// The key name associated with this activation
        /// </summary>
        public string LicenseKey { get; private set; }

        /// <summary>
        /// True if activated, false otherwise
        /// </summary>
        public bool IsActivated
        {
            get
            {
                InitFromRegistry(false);
                return FeatureLevel != EnumFeatureLevel.Demo;
            }
        }

        /// <summary>
        /// Maximum number of tracks
        /// </summary>
        public int MaxTracks
        {
            get
            {
                // Demo falls in the first bracket, so unactivated installs get 2 tracks. Unlike
                // most members this does not call InitFromRegistry; it relies on the constructor
                // having loaded the levels.
                if (FeatureLevel <= EnumFeatureLevel.BasicPlus)
                    return 2;

                if (FeatureLevel <= EnumFeatureLevel.Standard)
                    return 4;

                return int.MaxValue;
            }
        }

        /// <summary>
        /// Maximum number of grids in a single timing sheet
        /// </summary>
        public int MaxTimingGrids => int.MaxValue;

        /// <summary>
        /// Returns true if we are required to encrypt save files
        /// </summary>
        public bool EncryptSaveFiles => FeatureLevel == EnumFeatureLevel.Demo;


        /// <summary>
        /// Returns true if this activation is capable of supporting DMX Intensity, false if it
        /// isn't.
        /// </summary>
        public bool SupportsDMXIntensity => SupportsFeature(EnumFeatureLevel.Advanced);

        /// <summary>
        /// Returns true if this activation is capable of supporting shell commands, false if it isn't
        /// </summary>
        public bool SupportsShellCommands => SupportsFeature(EnumFeatureLevel.Advanced);

        /// <summary>
        /// Returns true if this activation is capable of supporting creating protected (from animation)
        /// sequences, false otherwise
        /// </summary>
        public bool SupportsCreatingProtectedSequences => SupportsFeature(EnumFeatureLevel.Advanced);
        /// <summary>
        /// Returns true if this activation is capable of supporting network export, false if it isn't
        /// </summary>
        public bool SupportsNetworkExport => SupportsFeature(EnumFeatureLevel.Advanced);

        /// <summary>
        /// Returns true if this activation is capable of supporting subsequences, false if it isn't
        /// </summary>
        public bool SupportsSubsequence => SupportsFeature(EnumFeatureLevel.Advanced);

        /// <summary>
        /// Returns true if this activation is capable of supporting background sequences, false otherwise
        /// </summary>
        public bool SupportsShowBackgroundSequences => SupportsFeature(EnumFeatureLevel.Standard);

        /// <summary>
        /// Returns true if this activation is capable of supporting start sequences, false otherwise
        /// </summary>
        public bool SupportsShowStartSequences => SupportsFeature(EnumFeatureLevel.Basic);

        /// <summary>
        /// Returns true if this activation is capable of supporting end sequences, false otherwise
        /// </summary>
        public bool SupportsShowEndSequences => SupportsFeature(EnumFeatureLevel.Basic);

        /// <summary>
        /// Returns true if this activation is capable of supporting interactive sequences, false otherwise
        /// </summary>
        public bool SupportsShowInteractiveGroups => SupportsFeature(EnumFeatureLevel.Advanced);

        /// <summary>
        /// Returns true if this activation is capable of supporting OnDemand control of shows
        /// </summary>
        public bool SupportsShowOnDemand => SupportsFeature(EnumFeatureLevel.Basic);

        /// <summary>
        /// True if this activation supports live shows, false otherwise
        /// </summary>
        public bool SupportsLiveShows => SupportsFeature(EnumFeatureLevel.Pro);

        /// <summary>
        /// True if this activation supports timecode, false otherwise
        /// </summary>
        public bool SupportsTimecode => SupportsFeature(EnumFeatureLevel.Pro);

        /// <summary>
        /// During the beta period, Advanced licenses also gain this through BetaFeatureLevelBumped.
        /// </summary>
        public bool SupportsIntensityBlobs => SupportsFeature(EnumFeatureLevel.Pro) || BetaFeatureLevelBumped;

        /// <summary>
        /// True if the feature level has been bumped by the Beta period
        /// </summary>
        public bool BetaFeatureLevelBumped { get; private set; }

        /// <summary>
        /// True if the version number has been bumped by the Beta period
        /// </summary>
        public bool BetaVersionBumped { get; private set; }

        public EnumFeatureLevel FeatureLevel { get; private set; }

        public EnumSuperStarFeatureLevel SuperStarFeatureLevel { get; private set; }

        public string SuperStarFeatureLevelName
        {
            get
            {
                string retVal;
                switch (SuperStarFeatureLevel)
                {
                    case EnumSuperStarFeatureLevel.None:
                        // None is shown as "Demo".
                        retVal = "Demo";
                        break;
                    case EnumSuperStarFeatureLevel.NoneBasicPlus:
                        retVal = "2_CCR";
                        break;
                    case EnumSuperStarFeatureLevel.NoneAdvancedPlus:
                        retVal = "4_CCR";
                        break;
                    case EnumSuperStarFeatureLevel.NoneProPlus:
                        retVal = "8_CCR";
                        break;
                    case EnumSuperStarFeatureLevel.NoneProSSPlus:
                        retVal = "16_CCR";
                        break;
                    case EnumSuperStarFeatureLevel.NonePronSSS1Plus:
                        retVal = "24_CCR";
                        break;
                    case EnumSuperStarFeatureLevel.NonePronSSS3Plus:
                        retVal = "40_CCR";
                        break;
                    case EnumSuperStarFeatureLevel.NonePronSSS5Plus:
                        retVal = "60_CCR";
                        break;
                    case EnumSuperStarFeatureLevel.NonePronSSS6Plus:
                        retVal = "80_CCR";
                        break;
                    case EnumSuperStarFeatureLevel.NonePronSSS8Plus:
                        retVal = "160_CCR";
                        break;
                    case EnumSuperStarFeatureLevel.NonePronSSS9Plus:
                        retVal = "320_CCR";
                        break;
                    default:
                        retVal = $"Unknown SuperStarFeature Level ({SuperStarFeatureLevel})";
                        break;
                }

                return retVal;
            }
        }

        public string ComputerID { get; }

        /// <summary>
        /// Indicates why this activation is in this state 
        /// </summary>
        public int ActivationIssue
        {
            get { return activationIssue; }
            private set
            {
                // The first non-zero issue sticks. Later non-zero values are ignored until the
                // issue is set back to ACTIVATION_ISSUE_NONE, so the recorded code is the earliest
                // failure, not the latest.
                if (value == ACTIVATION_ISSUE_NONE || activationIssue == ACTIVATION_ISSUE_NONE)
                    activationIssue = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns true if compId matches the computer id of the computer we're running on, false otherwise
        /// </summary>
        public bool ThisComputerMatchesId(string compId)
        {
            if (computerId == null)
                return false;

            // A null id is compared as empty.
            return computerId.MatchesId(compId ?? string.Empty);
        }

        /// <summary>
        /// Activates this computer with license token
        /// </summary>
        public void ActivateLOR(string authToken, string licenseName, string licenseKey)
        {
            // Clears any earlier issue; otherwise the sticky setter would keep an old code and
            // hide the outcome of this activation.
            ActivationIssue = ACTIVATION_ISSUE_NONE;

            // Checks the token against the supplied name and key before anything is written, so a
            // token that fails leaves the stored license untouched. The check records its own
            // specific issue first, so UNKNOWN_ATFL below is only kept when it recorded none.
            if (AuthTokenFeatureLevelPair(authToken, licenseName, licenseKey).FeatureLevel ==
                EnumFeatureLevel.Demo)
            {
                ActivationIssue = ACTIVATION_ISSUE_UNKNOWN_ATFL;
                return;
            }

            string sk = LORRegistry.SharedSubKeyName(RegKeyLicensing);
            LORRegistry.SetStringValue(sk, RegValLicenseKey, licenseKey);
            LORRegistry.SetStringValue(sk, RegValLicenseName, licenseName);
            LORRegistry.SetStringValue(sk, RegValLicenseToken, authToken);

            // Set before the forced re-read; under the first-issue-wins setter, issues found by
            // the re-read are not recorded over this one.
            ActivationIssue = ACTIVATION_ISSUE_POST_REG_SET;
            InitFromRegistry(true);
        }

        /// <summary>
        /// Activates this computer with an offline activation key
        /// </summary>
        public void ActivateLOROffline(string offlineAuthKey, string licenseName, string licenseKey)
        {
            // If no token can be built, nothing is written and ActivationIssue keeps its previous
            // value.
            string authToken = GenerateAuthToken(offlineAuthKey, licenseName, licenseKey);

            if (!string.IsNullOrEmpty(authToken))
            {
                ActivateLOR(authToken, licenseName, licenseKey);
            }
        }

        /// <summary>
        /// Given license name and license key, returns the offline registration
        /// key that can be passed to the clients
        /// </summary>
        /// <param name="licenseName"></param>
        /// <param name="licenseKey"></param>
        /// <returns>registration key, null on error</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public string OfflineRegistrationKey(string licenseName, string licenseKey)
        {
            if (string.IsNullOrEmpty(licenseName))
                throw new ArgumentNullException(nameof(licenseName));

            if (string.IsNullOrEmpty(licenseKey))
                throw new ArgumentNullException(nameof(licenseKey));

            // Plaintext layout: three 2-byte version numbers (6 bytes), the compressed computer
            // id, then one CRC-8 byte over everything before it. With padding off this has to fill
            // exactly one 16-byte AES block. The offline auth key format places the id at bytes
            // 6-14, and a 9-byte id fills the block exactly.
            List<byte> list = new();

            //version major, minor, revision
            Version version = GetProductVersion() ?? throw new InvalidOperationException();
            list.AddRange(BitConverter.GetBytes((short)version.Major));
            list.AddRange(BitConverter.GetBytes((short)version.Minor));
            // A file version with fewer than four parts gives Revision -1, written as FF FF.
            // Values above 32767 wrap when cast to short.
            list.AddRange(BitConverter.GetBytes((short)version.Revision));

            //computer id
            var arr = computerId?.Compress() ?? throw new InvalidOperationException("Invalid computer id");
            list.AddRange(arr);

            //crc1
            byte crc1 = NotReallyCRC_8_0x4D_Normal(list, list.Count * 8);
            list.Add(crc1);

            //now do this AES thing
            byte[] aesKey = GenerateOfflineCryptoKey(licenseName, licenseKey, true) ?? throw new InvalidOperationException();
            byte[] result;
            using (Aes aes = Aes.Create())
            {
                aes.Key = aesKey;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;

                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] inBytes = list.ToArray();
                    result = encryptor.TransformFinalBlock(inBytes, 0, inBytes.Length);
                }
            }

            // With padding off, a plaintext that is not a multiple of 16 bytes makes
            // TransformFinalBlock throw. This check rejects a longer plaintext that happens to
            // align, such as 32 bytes.
            if (result.Length != 16)
                return null;

            // The output is eight groups joined by '-', each four hex digits for two bytes plus
            // one check digit, 47 characters in all. ParseOfflineAuthKey uses the same per-group
            // check but expects ten groups without separators.
            StringBuilder sb = new();
            for(int i = 0; i < 8; i++)
            {
                if (i > 0)
                    sb.Append('-');

                byte[] block = result.Skip(i * 2).Take(2).ToArray();

                string temp = TextUtils.ByteArrayToHexString(block);

                sb.Append(temp);

                // Worked example: the block 10 00 gives check value 0xF, so that group ends in
                // 'F'.
                byte crc4 = NotReallyCRC_4_0x3_Normal(block);

                char crcChar = "0123456789ABCDEF"[crc4 & 0x0F];
                sb.Append(crcChar);
            }

            return sb.ToString();
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Same construction as GenerateOfflineCryptoKey, with the token's IV mixed into every
        /// round. Each token therefore gets its own key, and the parser can rebuild it from the IV
        /// stored at the front of the token.
        /// </summary>
        private static byte[] GenerateTokenKey(byte[] iv)
        {
            byte[] tk = Encoding.ASCII.GetBytes("TOKEN_KEY_SEED_PLACEHOLDER");


            //do the NIST thing
            using (SHA256 sha2Hmac = SHA256.Create())
            {
                sha2Hmac.Initialize();
                for (int i = 0; i < 4096; i++)
                {
                    sha2Hmac.TransformBlock(tk, 0, tk.Length, null, 0);
                    sha2Hmac.TransformBlock(iv, 0, iv.Length, null, 0);
                }
                // A zero-length final block only finalizes the hash so that Hash can be read.
                sha2Hmac.TransformFinalBlock(tk, 0, 0);

                return sha2Hmac.Hash;
            }
        }

        /// <summary>
        /// All 4096 repetitions feed a single SHA-256 computation, so the result is one 32-byte
        /// digest used as an AES-256 key. The seed text, the UTF-16LE encoding of name and key, the
        /// round count and the order of inputs fix every key already issued; changing any of them
        /// makes existing keys fail to decrypt.
        /// </summary>
        private static byte[] GenerateOfflineCryptoKey(string licenseName, string licenseKey, bool forRegistrationKey)
        {
            byte[] tk = Encoding.ASCII.GetBytes("OFFLINE_KEY_SEED_PLACEHOLDER");

            //convert name and key to byte arrays
            byte[] name = Encoding.Unicode.GetBytes(licenseName);
            byte[] key = Encoding.Unicode.GetBytes(licenseKey);

            //do the NIST thing
            using (SHA256 sha2Hmac = SHA256.Create())
            {
                sha2Hmac.Initialize();
                for (int i = 0; i < 4096; i++)
                {
                    // The registration-key variant feeds the license key twice per round, so it
                    // yields a different key from the offline auth key variant. Each direction
                    // must pass its own flag.
                    if (forRegistrationKey)
                    {
                        //prove to the client they have the key and name
                        sha2Hmac.TransformBlock(key, 0, key.Length, null, 0);
                    }
                    sha2Hmac.TransformBlock(tk, 0, tk.Length, null, 0);
                    sha2Hmac.TransformBlock(name, 0, name.Length, null, 0);
                    sha2Hmac.TransformBlock(key, 0, key.Length, null, 0);

                }

                sha2Hmac.TransformFinalBlock(tk, 0, 0);

                return sha2Hmac.Hash;
            }
        }

        /// <summary>
        /// Parses the auth token into its fields.  Problems are reported
        /// through the result's ActivationIssue.
        /// </summary>
        /// <param name="authToken"></param>
        /// <returns></returns>
        private static ParseResult ParseAuthToken(string authToken)
        {
            int step = 0;
            ParseResult retVal = new();

            try
            {
                ParseAuthToken(authToken, out string payload, out int activationIssue, out step);
                step = 40;

                if (activationIssue != ACTIVATION_ISSUE_NONE)
                {
                    retVal.ActivationIssue = activationIssue;
                    return retVal;
                }

                if (string.IsNullOrEmpty(payload))
                {
                    retVal.ActivationIssue = ACTIVATION_ISSUE_PAYLOAD_LENGTH;
                    return retVal;
                }

                //split up the payload
                step = 41;
                // Each field is UTF-16LE text, hex encoded. Fewer than seven parts is rejected,
                // and extra parts are ignored.
                string[] parts = payload.Split('+');
                if (parts.Length < 7)
                {
                    retVal.ActivationIssue = ACTIVATION_ISSUE_PAYLOAD_LENGTH;
                    return retVal;
                }
                step = 42;
                string[] fields = new string[7];
                for (int i = 0; i < 7; i++)
                {
                    //best be a hex string
                    fields[i] = Encoding.Unicode.GetString(TextUtils.HexStringToByteArray(parts[i]));
                }

                step = 43;
                //set up the return values
                retVal.LicenseKey = fields[0];
                retVal.LicenseName = fields[1];
                retVal.ComputerId = fields[2];
                step = 44;
                if (int.TryParse(fields[3], out int rawFeatureLevels))
                    retVal.FeatureLevels = new FeatureLevelPair(rawFeatureLevels);
                else
                    retVal.ActivationIssue = ACTIVATION_ISSUE_PARSE_FEATURE_LEVEL;

                if (int.TryParse(fields[4], out int major) &&
                    int.TryParse(fields[5], out int minor) &&
                    int.TryParse(fields[6], out int revision))
                {
                    // Build is always 0; the token's third number is the revision.
                    retVal.MaxVersion = new Version(major, minor, 0, revision);
                }
                else
                    retVal.ActivationIssue = ACTIVATION_ISSUE_PARSE_MAJOR_VERSION;
            }
            catch(Exception)
            {
                // The out parameter keeps the last step the inner parser reached even when it
                // throws, so the code records where parsing stopped. A null token fails at step 1
                // and gives 1035. A hex conversion that throws at step 7 gives 7035. A bad field
                // at step 42 gives 42035.
                retVal.ActivationIssue = 1000 * step + ACTIVATION_ISSUE_PARSE_AUTH_TOKEN_EXCEPTION;
            }

            return retVal;
        }

        /// <summary>
        /// Token layout, all hex: characters 0-31 hold the 16-byte IV, 32-95 the 32-byte
        /// HMAC-SHA256, and the rest the encrypted payload. So 96 characters is the minimum, and
        /// exactly 96 gives an empty payload. The HMAC is checked over the ciphertext before
        /// anything is decrypted.
        /// </summary>
        private static void ParseAuthToken(string authToken, out string payload, out int activationIssue, out int debuggingStep)
        {
            payload = null;
            activationIssue = ACTIVATION_ISSUE_NONE;

            debuggingStep = 1;
            int len = authToken.Length;

            debuggingStep = 2;
            if(len < 96)
            {
                activationIssue = ACTIVATION_ISSUE_AUTH_TOKEN_LEN;
                return;
            }

            debuggingStep = 3;
            string rawIV = authToken[..32];

            debuggingStep = 4;
            string rawSha2Hmac = authToken.Substring(32, 64);
            
            debuggingStep = 5;
            string rawPayload = authToken[96..];
            
            debuggingStep = 6;
            byte[] iv = TextUtils.HexStringToByteArray(rawIV);
            
            debuggingStep = 7;
            byte[] sha2Hmac = TextUtils.HexStringToByteArray(rawSha2Hmac);
            
            debuggingStep = 8;
            byte[] encrPayload = TextUtils.HexStringToByteArray(rawPayload);
            
            debuggingStep = 9;
            byte[] tokenKey = GenerateTokenKey(iv);

            debuggingStep = 10;
            if (tokenKey == null)
            {
                activationIssue = ACTIVATION_ISSUE_NO_TOKEN_KEY;
                return;
            }

            //do the HMAC Thing
            
            debuggingStep = 11;
            byte[] computedSha2Hmac;
            using (HMACSHA256 hmacCheck = new HMACSHA256(tokenKey))
            {
                computedSha2Hmac = hmacCheck.ComputeHash(encrPayload);
            }

            debuggingStep = 29;
            if(!computedSha2Hmac.SequenceEqual(sha2Hmac))
            {
                activationIssue = ACTIVATION_ISSUE_HMAC_MISMATCH;
                return;
            }


            debuggingStep = 30;
            //HMAC Matches - so it hasn't been munged.  Let's decrypt the payload
            byte[] raw;
            using (Aes aes = Aes.Create())
            {
                debuggingStep = 31;
                aes.IV = iv;
                aes.Key = tokenKey;
                aes.Mode = CipherMode.CFB;
                // Eight-bit feedback makes CFB work one byte at a time. With no padding, the
                // ciphertext is exactly as long as the payload, and a payload of any length
                // decrypts. GenerateAuthToken must use the same mode, feedback size and key, or
                // the tokens it writes will not decrypt here.
                aes.FeedbackSize = 8; //this is key!
                aes.Padding = PaddingMode.None;

                using (var decryptor = aes.CreateDecryptor())
                {
                    debuggingStep = 32;
                    raw = decryptor.TransformFinalBlock(encrPayload, 0, encrPayload.Length);
                }
            }


            //load the bytes into the payload
            debuggingStep = 33;
            payload = Encoding.Unicode.GetString(raw);
        }

        private static Version GetProductVersion()
        {
            string fn = Environment.ProcessPath;
            
            if (fn == null)
                return null;

            string version = FileVersionInfo.GetVersionInfo(fn).FileVersion;

            return version != null ? new Version(version) : null;
        }

        //really easy-to-calc crc
        private static byte NotReallyCRC_4_0x3_Normal(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            int count = data.Length * 8;

            //dividing by 0 not allowed, return 0
            if (count == 0)
                return 0;

            //if there are four or fewer bits, return them
            if (count <= 4)
                return (byte)(data[0] >> (8 - count));

            byte retVal = (byte)(data[0] >> 4);

            int pos = 0;
            bool useLow = true;

            int whichBit = 7;
            while(count > 4)
            {
                if(whichBit == 7)
                {
                    retVal <<= 4;
                    if (useLow)
                        retVal |= (byte)(data[pos] & 0x0F);
                    else
                        retVal |= (byte)(data[pos] >> 4);

                    if (useLow)
                        ++pos;
                    useLow = !useLow;
                }

                byte testMask = (byte)(1 << whichBit);
                if ((retVal & testMask) != 0)
                {
                    //shift 10011 left (whichBit - 4) times and XOR
                    byte xorMask = (byte)(0x13 << (whichBit - 4));
                    retVal = (byte)(retVal ^ xorMask);
                }

                --count;
                --whichBit;
                if (whichBit == 3)
                    whichBit = 7;
            }

            if (whichBit != 7)
                retVal >>= (whichBit - 3);

            return retVal;
        }

        //tweaked for a non-looped byte and arbitary bit length
        //maybe efficient on some platforms and not on others
        //we are doing this once for the few bytes, probably not our max bottleneck
        private static byte NotReallyCRC_8_0x4D_Normal(IReadOnlyList<byte> data, int bitLen)
        {
            //we assume earlier bits are most significant
            if (data == null || bitLen == 0)
                return 0;

            if (bitLen <= 8)
                return (byte)(data[0] >> (8 - bitLen));

            ushort retVal = data[0];
            int index = 1;

            int whichBit = 15;
            //use the 9 test
            while(bitLen > 8)
            {
                if(whichBit == 15)
                {
                    retVal <<= 8;
                    retVal |= data[index];
                    ++index;
                }

                ushort testMask = (ushort)(1 << whichBit);
                if ((retVal & testMask) != 0)
                {
                    // Aligns the 9-bit polynomial so its top bit sits on the bit being tested.
                    ushort xorMask = (ushort)((0x14D) << (whichBit - 8));
                    retVal ^= xorMask;
                }

                --bitLen;
                --whichBit;
                if (whichBit == 7)
                    whichBit = 15;

            }

            if (whichBit != 15)
                retVal >>= (whichBit - 7);

            return (byte)retVal;
        }

        private static string GenerateAuthTokenField(string unencoded)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(unencoded);
            return TextUtils.ByteArrayToHexString(bytes);
        }

        /// <summary>
        /// Builds a token in the layout ParseAuthToken reads: hex IV, hex HMAC over the ciphertext,
        /// hex ciphertext. The fields must stay in the order the parser indexes them. Returns null
        /// on any failure, which ActivateLOROffline treats as nothing to activate.
        /// </summary>
        private static string GenerateAuthToken(ParseResult parseResult)
        {
            if (parseResult == null || parseResult.FeatureLevels == null)
                return null;

            string retVal = null;
            try
            {
                //compute a few fields and convert them to hex strings
                Version mv = GetProductVersion();
                if (mv == null)
                    return null;

                int oMajor, oMinor;
                //use the license's max version when it's in the same major version
                //and not too far ahead of this one
                if (parseResult.MaxVersion != null
                    && parseResult.MaxVersion.Major == mv.Major
                    && parseResult.MaxVersion.Minor <= mv.Minor + 6)
                {
                    oMajor = parseResult.MaxVersion.Major;
                    oMinor = parseResult.MaxVersion.Minor;
                }
                else
                {
                    oMajor = mv.Major;
                    oMinor = mv.Minor;
                }

                //covert all the fields to hex strings
                List<string> raw = new()
                {
                    //the token fields
                    GenerateAuthTokenField(parseResult.LicenseKey),
                    GenerateAuthTokenField(parseResult.LicenseName),
                    GenerateAuthTokenField(parseResult.ComputerId),
                    GenerateAuthTokenField(parseResult.FeatureLevels.Raw.ToString()),
                    GenerateAuthTokenField(oMajor.ToString()),
                    GenerateAuthTokenField(oMinor.ToString()),
                    GenerateAuthTokenField("0")
                };

                //combine into, and then convert to, The Payload
                string p = string.Join("+", raw);
                byte[] bytePayload = Encoding.Unicode.GetBytes(p);

                //generate a random IV
                using Aes aes = Aes.Create();
                aes.GenerateIV();

                //hashed token key used for both HMAC and encrypting payload
                aes.Key = GenerateTokenKey(aes.IV) ?? throw new InvalidOperationException();
                aes.Mode = CipherMode.CFB;
                // Matches the parser's mode, feedback size and padding; with 8-bit feedback a
                // payload of any length needs no padding.
                aes.FeedbackSize = 8; //this is key!
                aes.Padding = PaddingMode.None;

                using ICryptoTransform encryptor = aes.CreateEncryptor();
                byte[] encrypted = encryptor.TransformFinalBlock(bytePayload, 0, bytePayload.Length);

                //use the hash of encrypted payload to know we've made it this far
                using HMACSHA256 hmac = new(aes.Key);
                byte[] hmacBytes = hmac.ComputeHash(encrypted);

                retVal = TextUtils.ByteArrayToHexString(aes.IV) + TextUtils.ByteArrayToHexString(hmacBytes) + TextUtils.ByteArrayToHexString(encrypted);
            }
            catch (Exception)
            {
                retVal = null;
            }

            return retVal;
        }

        private string GenerateAuthToken(string offlineAuthKey, string licenseName, string licenseKey)
        {
            if (string.IsNullOrEmpty(offlineAuthKey))
                return null;

            if (string.IsNullOrEmpty(licenseName))
                return null;

            if (string.IsNullOrEmpty(licenseKey))
                return null;

            ParseResult parseResult = ParseOfflineAuthKey(offlineAuthKey, licenseName, licenseKey);

            return GenerateAuthToken(parseResult);
        }

        /// <summary>
        /// Expects ten groups of five characters, 50 in all, with no separators: four hex digits
        /// for two bytes, then one hex digit holding their 4-bit check value. A malformed group, a
        /// failed check or a wrong size returns null.
        /// </summary>
        private ParseResult ParseOfflineAuthKey(string offlineAuthKey, string licenseName, string licenseKey)
        {
            //can't be empty, also needs to be divisble by 5
            if (string.IsNullOrEmpty(offlineAuthKey) || offlineAuthKey.Length % 5 != 0)
                return null;

            //grab bytes
            List<byte> data = new();
            for (int i = 0; i < offlineAuthKey.Length; i += 5)
            {
                // Because the length is a multiple of 5, each four-digit slice and the check digit
                // after it are in range.
                string bytes = offlineAuthKey.Substring(i, 4);
                byte[] raw;
                try
                {
                    raw = TextUtils.HexStringToByteArray(bytes);
                }
                catch (Exception)
                {
                    return null;
                }

                byte crcCheck;
                try
                {
                    crcCheck = Convert.ToByte(offlineAuthKey.Substring(4 + i, 1), 16);
                }
                catch (Exception)
                {
                    return null;
                }

                byte crc = NotReallyCRC_4_0x3_Normal(raw);
                if (crc != crcCheck)
                    return null;

                data.AddRange(raw);
            }

            // 20 bytes: one 16-byte AES block, then 4 masked bytes carrying the maximum major and
            // minor version.
            if (data.Count != 20)
                return null;

            byte[] key = null;
            key = GenerateOfflineCryptoKey(licenseName, licenseKey, false);
            if (key == null)
                return null;

            byte[] buffer = data.Take(16).ToArray();
            byte[] decrypt = null;

            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;

                using (ICryptoTransform encryptor = aes.CreateDecryptor())
                {
                    decrypt = encryptor.TransformFinalBlock(buffer, 0, buffer.Length);
                }
            }

            if (decrypt.Length != 16)
                return null;

            //validate the computer
            byte[] mz = computerId?.Compress();
            if (mz == null)
                return null;

            // Both halves of the decrypted block are XORed with the same first 8 bytes of the
            // compressed computer id. A key decrypted on another machine comes out scrambled and
            // fails the checks below.
            for (int i = 0; i < 2; i++)
            {
                for(int j = 0; j < 8; j++)
                {
                    int k = (8 * i) + j;
                    byte tmp = decrypt[k];
                    byte mzVal = mz[j];
                    decrypt[k] = (byte)(tmp ^ mzVal);
                }
            }

            // Bytes 0-1 hold the raw feature level. Bytes 2-3 and 4-5 hold the same value XORed
            // with fixed constants, and all three must agree.
            short v1 = BitConverter.ToInt16(decrypt, 0);
            short v2 = BitConverter.ToInt16(decrypt, 2);
            short v3 = BitConverter.ToInt16(decrypt, 4);
            if (v1 != (v2 ^ 0x2525))
                return null;
            if (v1 != (v3 ^ 0x307))
                return null;

            //check the computer id
            string compId = new ComputerId(decrypt.Skip(6).Take(9).ToArray()).ToString();
            if (computerId == null || !computerId.MatchesId(compId))
                return null;

            //crc2
            byte crc2 = decrypt[15];
            // The check byte at index 15 covers bytes 0-14 after unmasking, which is why only 15*8
            // bits are passed.
            if (NotReallyCRC_8_0x4D_Normal(decrypt, 15 * 8) != crc2)
                return null;

            //grab the uncoverted numbers
            byte[] numberBuffer = data.Skip(16).ToArray();
            byte[] deobfNumbers = new byte[4];

            //deobfuscate them
            for (int i = 0; i < 4; i++)
            {
                byte tmp = numberBuffer[i];
                byte mzVal = mz[i];
                deobfNumbers[i] = (byte)(tmp ^ mzVal);
            }

            short major = BitConverter.ToInt16(deobfNumbers, 0);
            short minor = BitConverter.ToInt16(deobfNumbers, 2);

            return new ParseResult
            {
                LicenseKey = licenseKey,
                LicenseName = licenseName,
                MaxVersion = new Version(major, minor),
                ComputerId = compId,
                FeatureLevels = new FeatureLevelPair(v1)
            };
        }

        private void InitFromRegistry(bool force)
        {
            if (!force && registryCheckDone)
                return;

            // Set before reading so that WriteNonauthoritativeHintsToRegistry, which reads
            // FeatureLevelName and so calls back in here with force false, returns at once instead
            // of recursing. A failed read is not retried until a forced call.
            registryCheckDone = true;

            using RegistryKey k = Registry.CurrentUser.OpenSubKey(LORRegistry.SharedSubKeyName(RegKeyLicensing));
            if (k != null)
            {
                LicenseKey = k.GetValue(RegValLicenseKey) as string ?? string.Empty;
                LicenseName = k.GetValue(RegValLicenseName) as string ?? string.Empty;
                string token = k.GetValue(RegValLicenseToken) as string ?? string.Empty;

                // With no token stored, the empty string fails the length check and yields Demo
                // with ACTIVATION_ISSUE_AUTH_TOKEN_LEN.
                FeatureLevelPair pair = AuthTokenFeatureLevelPair(token, LicenseName, LicenseKey);
                FeatureLevel = pair.FeatureLevel;
                SuperStarFeatureLevel = pair.SuperStarFeatureLevel;

                WriteNonauthoritativeHintsToRegistry();
            }
            else
            {
                ActivationIssue = ACTIVATION_ISSUE_NO_REGISTRY_KEY;
            }
        }

        private FeatureLevelPair AuthTokenFeatureLevelPair(string authToken, string expectedLicenseName, string expectedLicenseKey)
        {
            FeatureLevelPair retVal = new(EnumFeatureLevel.Demo, EnumSuperStarFeatureLevel.None);

            ParseResult parseResult = ParseAuthToken(authToken);
            if (parseResult.ActivationIssue != ACTIVATION_ISSUE_NONE)
            {
                ActivationIssue = parseResult.ActivationIssue;
                return retVal;
            }

            // Runs before the version checks, so a lifted MaxVersion can let an older license pass
            // them. It also runs before the key, name and computer checks, so the bump flags are
            // set for any token that parsed, even one rejected below.
            HandleBetaPeriodLicensing(Global.IsBeta, parseResult);

            if (!parseResult.LicenseKey.Equals(expectedLicenseKey, StringComparison.Ordinal))
            {
                ActivationIssue = ACTIVATION_ISSUE_UNEXPECTED_LICENSE_KEY;
                return retVal;
            }

            if (!parseResult.LicenseName.Equals(expectedLicenseName, StringComparison.Ordinal))
            {
                ActivationIssue = ACTIVATION_ISSUE_UNEXPECTED_LICENSE_NAME;
                return retVal;
            }

            if (!ThisComputerMatchesId(parseResult.ComputerId))
            {
                ActivationIssue = ACTIVATION_ISSUE_UNEXPECTED_COMP_ID;
                return retVal;
            }

            // new Version throws on a malformed FileVersion string, which lands in the catch
            // below.
            try
            {
                Version mv = GetProductVersion();
                // An older running major passes whatever its minor; the minor only matters when
                // the majors are equal. Example: a 6.1 license allows 5.9 and 6.1 but rejects 6.2
                // and 7.0.
                if (mv == null ||
                    parseResult.MaxVersion == null ||
                    mv.Major > parseResult.MaxVersion.Major)
                {
                    ActivationIssue = ACTIVATION_ISSUE_UNEXPECTED_MAJOR_VERSION;
                    return retVal;
                }

                if (mv.Major == parseResult.MaxVersion.Major &&
                    mv.Minor > parseResult.MaxVersion.Minor)
                {
                    ActivationIssue = ACTIVATION_ISSUE_UNEXPECTED_MINOR_VERSION;
                    return retVal;
                }
            }
            catch(Exception)
            {
                ActivationIssue = ACTIVATION_ISSUE_GET_MODULE_INSTANCE;
                return retVal;
            }

            // A null pair falls back to Demo, which the next check rejects.
            EnumFeatureLevel featureLevel = (parseResult.FeatureLevels == null) ? retVal.FeatureLevel : parseResult.FeatureLevels.FeatureLevel;
            EnumSuperStarFeatureLevel ssFeatureLevel = (parseResult.FeatureLevels == null) ? retVal.SuperStarFeatureLevel : parseResult.FeatureLevels.SuperStarFeatureLevel;

            // Round both levels down to the nearest known level
            if (featureLevel < EnumFeatureLevel.Basic)
            {
                ActivationIssue = ACTIVATION_ISSUE_LESS_THAN_BASIC;
                return retVal;
            }
            if (featureLevel < EnumFeatureLevel.BasicPlus)
                featureLevel = EnumFeatureLevel.Basic;
            else if (featureLevel < EnumFeatureLevel.Standard)
                featureLevel = EnumFeatureLevel.BasicPlus;
            else if (featureLevel < EnumFeatureLevel.Advanced)
                featureLevel = EnumFeatureLevel.Standard;
            else if (featureLevel < EnumFeatureLevel.Pro)
                featureLevel = EnumFeatureLevel.Advanced;
            else
                featureLevel = EnumFeatureLevel.Pro;

            if (ssFeatureLevel < EnumSuperStarFeatureLevel.NoneBasicPlus) ssFeatureLevel = EnumSuperStarFeatureLevel.None;
            else if (ssFeatureLevel < EnumSuperStarFeatureLevel.NoneAdvancedPlus) ssFeatureLevel = EnumSuperStarFeatureLevel.NoneBasicPlus;
            else if (ssFeatureLevel < EnumSuperStarFeatureLevel.NoneProPlus) ssFeatureLevel = EnumSuperStarFeatureLevel.NoneAdvancedPlus;
            else if (ssFeatureLevel < EnumSuperStarFeatureLevel.NoneProSSPlus) ssFeatureLevel = EnumSuperStarFeatureLevel.NoneProPlus;
            else if (ssFeatureLevel < EnumSuperStarFeatureLevel.NonePronSSS1Plus) ssFeatureLevel = EnumSuperStarFeatureLevel.NoneProSSPlus;
            else if (ssFeatureLevel < EnumSuperStarFeatureLevel.NonePronSSS3Plus) ssFeatureLevel = EnumSuperStarFeatureLevel.NonePronSSS1Plus;
            else if (ssFeatureLevel < EnumSuperStarFeatureLevel.NonePronSSS5Plus) ssFeatureLevel = EnumSuperStarFeatureLevel.NonePronSSS3Plus;
            else if (ssFeatureLevel < EnumSuperStarFeatureLevel.NonePronSSS6Plus) ssFeatureLevel = EnumSuperStarFeatureLevel.NonePronSSS5Plus;
            else if (ssFeatureLevel < EnumSuperStarFeatureLevel.NonePronSSS8Plus) ssFeatureLevel = EnumSuperStarFeatureLevel.NonePronSSS6Plus;
            else if (ssFeatureLevel < EnumSuperStarFeatureLevel.NonePronSSS9Plus) ssFeatureLevel = EnumSuperStarFeatureLevel.NonePronSSS8Plus;
            else ssFeatureLevel = EnumSuperStarFeatureLevel.NonePronSSS9Plus;


            retVal = new FeatureLevelPair(featureLevel, ssFeatureLevel);

            return retVal;
        }

        private void HandleBetaPeriodLicensing(bool isBeta, ParseResult parseResult)
        {
            // Reset on every check so flags from an earlier token do not carry over.
            BetaVersionBumped = false;
            BetaFeatureLevelBumped = false;

            // Beta licensing only applies to Beta iterations
            if (!isBeta)
                return;

            // Only applies while the ILPLevel value under the shared Hardware key is 25 (the default);
            // once the Beta period ends it is set to 37
            string levelKey = LORRegistry.GetStringValue(LORRegistry.SharedSubKeyName("Hardware"), "ILPLevel") ?? "25";
            if (levelKey != "25")
                return;

            // Local time, compared against the beta dates.
            DateTime now = DateTime.Now;

            if (now > AssemblyConstants.BetaEndDate)
            {
                LORRegistry.SetStringValue(LORRegistry.SharedSubKeyName("Hardware"), "ILPLevel", "37");
                return;
            }

            if (now < AssemblyConstants.BetaStartDate)
                return;

            if (parseResult.MaxVersion == null || parseResult.FeatureLevels == null)
                return;
            
            // Raises 3.12 and later, all of 4.x and 5.x, and 6.0 to 6.1; only a raise from below
            // major 6 counts as a version bump. This changes the parse result that the version
            // check reads next.
            if ((parseResult.MaxVersion.Major == 3 && parseResult.MaxVersion.Minor >= 12) || 
                    parseResult.MaxVersion.Major == 4 || 
                    parseResult.MaxVersion.Major == 5 || 
                    (parseResult.MaxVersion.Major == 6 && parseResult.MaxVersion.Minor == 0))
            {
                if (parseResult.MaxVersion.Major < 6)
                    BetaVersionBumped = true;

                parseResult.MaxVersion = new Version(6, 1);
            }

            // Compared before rounding, so only a value exactly equal to Advanced counts.
            if (parseResult.FeatureLevels.FeatureLevel == EnumFeatureLevel.Advanced)
            {
                BetaFeatureLevelBumped = true;
            }
        }

        private bool SupportsFeature(EnumFeatureLevel requiredLevel)
        {
            InitFromRegistry(false);
            return FeatureLevel >= requiredLevel;
        }

        /// <summary>
        /// These hints are for other readers; this class never reads them back, and failures are
        /// only logged. The version written is the running one, not the license's.
        /// </summary>
        private void WriteNonauthoritativeHintsToRegistry()
        {
            try
            {
                //nonauth hint no. 1 is the feature level
                string val = FeatureLevelName;
                LORRegistry.SetStringValue(LORRegistry.SharedSubKeyName(RegKeyLicensingNonauthoritativeHints), RegValUnreliablePossiblyUntrueLicenseLevel, val);
                val = SuperStarFeatureLevelName;
                LORRegistry.SetStringValue(LORRegistry.SharedSubKeyName(RegKeyLicensingNonauthoritativeHints), RegValUnreliablePossiblyUntrueSuperstarLevel, val);
                Version mv = GetProductVersion() ?? throw new InvalidOperationException();
                LORRegistry.SetIntegerValue(LORRegistry.SharedSubKeyName(RegKeyLicensingNonauthoritativeHints), RegValUnreliablePossiblyUntrueVersionMajor, mv.Major);
                LORRegistry.SetIntegerValue(LORRegistry.SharedSubKeyName(RegKeyLicensingNonauthoritativeHints), RegValUnreliablePossiblyUntrueVersionMinor, mv.Minor);
                LORRegistry.SetIntegerValue(LORRegistry.SharedSubKeyName(RegKeyLicensingNonauthoritativeHints), RegValUnreliablePossiblyUntrueVersionRevision, mv.Revision);
            }
            catch(Exception)
            {
                logger.LogWarning("Unable to write non-authoritative hints");
            }
        }


        private class FeatureLevelPair
        {
            public FeatureLevelPair(EnumFeatureLevel featureLevel, EnumSuperStarFeatureLevel ssFeatureLevel)
            {
                FeatureLevel = featureLevel;
                SuperStarFeatureLevel = ssFeatureLevel;
            }

            /// <summary>
            /// raw = 100 * feature level + the superstar level with its two digits swapped.
            /// Example: 512 gives feature level 5, and digits 12 swapped give superstar level 21.
            /// </summary>
            public FeatureLevelPair(int raw)
            {
                //integer division removes the remainder
                int levels = raw / 100;
                FeatureLevel = (EnumFeatureLevel) levels;

                //magic to convert superstarlevel that was packed in the reverse
                long sslPairL = raw % 100;
                long ones = sslPairL % 10;
                long tens = (sslPairL - ones) / 10;
                long remapSSL = (10 * ones) + tens;

                SuperStarFeatureLevel = (EnumSuperStarFeatureLevel) remapSSL;
            }

            public EnumFeatureLevel FeatureLevel { get; }

            public EnumSuperStarFeatureLevel SuperStarFeatureLevel { get; }

            /// <summary>
            /// Inverse of the int constructor: feature level 5 with superstar level 21 encodes back
            /// to 512. Superstar levels above 99 lose their hundreds digit, and feature levels
            /// above 327 overflow the short.
            /// </summary>
            public short Raw
            {
                get
                {
                    //swaps the two digits of the superstar level
                    int sslPair = (int) SuperStarFeatureLevel;
                    int ones = sslPair % 10;
                    int tens = (sslPair % 100 - ones) / 10;
                    int remapSSL = (10 * ones) + tens;

                    int raw = (100 * (int) FeatureLevel) + remapSSL;
                    return (short)raw;
                }
            }

        }

        /// <summary>
        /// String fields start empty, so the ordinal comparisons in AuthTokenFeatureLevelPair never
        /// see null.
        /// </summary>
        class ParseResult
        {
            private int activationIssue = Activation.ACTIVATION_ISSUE_NONE;

            public string LicenseKey { get; set; } = string.Empty;
            public string LicenseName { get; set; } = string.Empty;
            public string ComputerId { get; set; } = string.Empty;
            public FeatureLevelPair FeatureLevels { get; set; }
            public Version MaxVersion { get; set; }

            public int ActivationIssue 
            { 
                get { return activationIssue; }
                set
                {
                    // Same first-failure-wins rule as Activation.ActivationIssue. When the feature
                    // level and the version both fail to parse, the result keeps
                    // PARSE_FEATURE_LEVEL.
                    if (value == Activation.ACTIVATION_ISSUE_NONE || activationIssue == Activation.ACTIVATION_ISSUE_NONE)
                        activationIssue = value;
                }
            }

        }

        #endregion
        #region Private Data

        private readonly ComputerId computerId;

        private bool registryCheckDone;

        private int activationIssue;

        #endregion
    }
}
