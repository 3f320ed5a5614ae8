using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Callavo;
using SimpleJSON;

namespace JalriMex
{
    /// <summary>
    /// Checks the licence in one folder for a set of products (CallavoNative.IsLicensed and
    /// CheckInLicense build one per call).
    ///
    /// The licence is the file license.dat in that folder, else evaluation.dat (the names
    /// FileUtils.GetLicenseFilename uses). Its text is EncryptionUtils.Encrypt of a JSON object
    /// holding "serial" and "signedlicense" (the signed licence the server's activation request
    /// takes). CheckLicense passes only when every step passes:
    ///  1. the file is there, readable, decrypts, and holds a serial and a signed licence;
    ///  2. the licence server can be contacted: only through the proxy settings file beside the
    ///     plug-in (LicenseUtility.AppPath/proxy.txt, read by APIService.Init), and only on this
    ///     computer (a loopback address), so no request goes to the address APIService names;
    ///  3. the computer's hardware id can be read (Fingerprint, native bkHardwareId);
    ///  4. the server activates the licence for this computer (APIService.PostRequest; the answer,
    ///     an ActivationCodeResponse, is kept beside the licence as &lt;name&gt;.activation), the
    ///     activation code carries a valid signature of serial + hardware id under the public key
    ///     the server sent (EncryptionUtils.VerifySignature), and the server confirms the code
    ///     (APIService.VerifyCode), every time, cache or no cache;
    ///  5. the server's licence record (APIService.GetLicenceInfoRequest) names one of the products
    ///     and has not expired; for an evaluation the evaluation record
    ///     (APIService.GetEvaluationCodeRequest, EvaluationCodeResponse) is for this hardware id and
    ///     has not expired either;
    ///  6. the native library's own check (bkCheckLicense) accepts the licence file.
    /// Anything that fails, throws or cannot be reached refuses, with the reason.
    /// </summary>
    public class LicenseChecker
    {
        public const string LicenseFileName = "license.dat";
        public const string EvaluationFileName = "evaluation.dat";
        public const string ActivationExtension = ".activation";
        /// <summary>The file APIService.Init reads: one line "ip:port", beside the plug-in.</summary>
        public const string ProxySettingsFileName = "proxy.txt";

        [DllImport(CallavoNative.LibraryName)]
        static extern int bkCheckLicense([MarshalAs(UnmanagedType.LPStr)] string licenseFile, [MarshalAs(UnmanagedType.LPStr)] string cacheFile,
            [MarshalAs(UnmanagedType.LPStr)] string feature, int isEval, StringBuilder hwid, int maxstrsize);

        /// <summary>The licence file's content, once read and decrypted.</summary>
        internal class LicenseData
        {
            public string FilePath;
            public string Serial;
            public string SignedLicense;
            public bool IsEvaluation;
        }

        /// <summary>What the server's records say about a licence that passed.</summary>
        class LicenseTerms
        {
            public int Type;
            public DateTime Expiry;
            public int MaxInstall;
            public string HolderName;
            public string HolderOrg;
        }

        readonly string m_licenseDir;
        readonly List<string> m_productIds;
        LicenseData m_licence;
        LicenseTerms m_terms; // set only by a check that passed

        public LicenseChecker(string licenseDir, List<string> productIds)
        {
            m_licenseDir = licenseDir ?? string.Empty;
            m_productIds = productIds != null ? productIds.Where(p => !string.IsNullOrEmpty(p)).ToList() : new List<string>();
        }

        /// <summary>
        /// "Serial &lt;serial&gt;" and a line break, for the head of a licence message; "" when there is
        /// no readable licence file. Never throws.
        /// </summary>
        public string GetSerial()
        {
            try
            {
                string reason;
                LicenseData licence;
                if (ReadLicense(out licence, out reason))
                    return "Serial " + licence.Serial + "\n";
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }

        /// <summary>True when the licence passes every step (see the class); else false and the reason.</summary>
        public bool CheckLicense(ref string reason)
        {
            m_terms = null;
            try
            {
                LicenseData licence;
                string why;
                if (!ReadLicense(out licence, out why))
                    return Refuse(ref reason, why);
                return CheckLicenseData(licence, ref reason);
            }
            catch (Exception ex)
            {
                return Refuse(ref reason, "The licence check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Steps 2 to 6 for licence data already read. CheckLicense calls it after reading the file;
        /// a test may call it to reach the licence server without any licence file.
        /// </summary>
        internal bool CheckLicenseData(LicenseData licence, ref string reason)
        {
            m_terms = null;
            try
            {
                string why;
                if (licence == null || string.IsNullOrEmpty(licence.Serial) || string.IsNullOrEmpty(licence.SignedLicense))
                    return Refuse(ref reason, "There is no licence to check.");
                m_licence = licence;
                if (!ConnectServer(out why))
                    return Refuse(ref reason, why);
                string hwid;
                if (!ReadHardwareId(out hwid, out why))
                    return Refuse(ref reason, why);
                LicenseTerms terms;
                if (!CheckWithServer(licence, hwid, out terms, out why))
                    return Refuse(ref reason, why);
                if (!CheckNative(licence, hwid, out why))
                    return Refuse(ref reason, why);

                m_terms = terms;
                LicensingLogger.Info("Licence " + licence.Serial + " accepted until " + terms.Expiry.ToString("yyyy-MM-dd"));
                return true;
            }
            catch (Exception ex)
            {
                return Refuse(ref reason, "The licence check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Null when the last CheckLicense of this checker passed, with the licence's serial, type,
        /// expiry, number of installs and holder filled in; otherwise the reason, and nothing is
        /// changed.
        /// </summary>
        public string GetLicenseInfo(ref string serial, ref int type, ref DateTime expiry, ref int maxInstall, ref string holderName, ref string holderOrg)
        {
            if (m_terms == null || m_licence == null)
                return "The licence has not passed its check.";
            serial = m_licence.Serial;
            type = m_terms.Type;
            expiry = m_terms.Expiry;
            maxInstall = m_terms.MaxInstall;
            holderName = m_terms.HolderName;
            holderOrg = m_terms.HolderOrg;
            return null;
        }

        /// <summary>
        /// Gives this computer's activation of a floating licence back to the server. "" when the
        /// server took it back; otherwise the reason.
        /// </summary>
        public string CheckInLicense()
        {
            try
            {
                LicenseData licence;
                string why;
                if (!ReadLicense(out licence, out why))
                    return why;
                if (!ConnectServer(out why))
                    return why;
                string hwid;
                if (!ReadHardwareId(out hwid, out why))
                    return why;

                HttpStatusCode status = 0;
                bool timeout = false;
                JSONObject answer = APIService.CheckInLicense(licence.Serial, hwid, ref status, ref timeout);
                if (answer == null)
                    return timeout ? Unreachable() : "The licence server gave no usable answer to the check-in of serial " + licence.Serial + ".";
                if (status != HttpStatusCode.OK || !answer["status"])
                    return "The licence server refused the check-in of serial " + licence.Serial + ": " + MessageOf(answer);

                // The activation went back with the check-in.
                string cache = ActivationFile(licence);
                if (File.Exists(cache))
                    File.Delete(cache);
                LicensingLogger.Info("Licence " + licence.Serial + " checked in");
                return string.Empty;
            }
            catch (Exception ex)
            {
                return "The licence check-in failed: " + ex.Message;
            }
        }

        #region Steps
        /// <summary>Step 1: finds, reads and decrypts the licence file.</summary>
        bool ReadLicense(out LicenseData licence, out string reason)
        {
            licence = null;
            string file = Path.Combine(m_licenseDir, LicenseFileName);
            bool isEval = false;
            if (!File.Exists(file))
            {
                file = Path.Combine(m_licenseDir, EvaluationFileName);
                isEval = true;
            }
            if (!File.Exists(file))
            {
                reason = "No licence file: there is neither " + LicenseFileName + " nor " + EvaluationFileName + " in " + m_licenseDir + ".";
                return false;
            }

            string text;
            try
            {
                text = File.ReadAllText(file);
            }
            catch (Exception ex)
            {
                reason = "The licence file " + file + " could not be read: " + ex.Message;
                return false;
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                reason = "The licence file " + file + " is empty.";
                return false;
            }

            string plain;
            try
            {
                plain = EncryptionUtils.Decrypt(text.Trim());
            }
            catch (Exception)
            {
                reason = "The licence file " + file + " is not a licence: it could not be decrypted.";
                return false;
            }

            JSONNode node;
            try
            {
                node = JSON.Parse(plain);
            }
            catch (Exception)
            {
                node = null;
            }
            if (node == null || !node.IsObject)
            {
                reason = "The licence file " + file + " is not a licence: its content is not licence data.";
                return false;
            }

            string serial = node["serial"];
            string signedLicense = node["signedlicense"];
            if (string.IsNullOrWhiteSpace(serial) || string.IsNullOrWhiteSpace(signedLicense))
            {
                reason = "The licence file " + file + " is not a licence: it holds no serial or no signed licence.";
                return false;
            }

            licence = new LicenseData { FilePath = file, Serial = serial.Trim(), SignedLicense = signedLicense.Trim(), IsEvaluation = isEval };
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Step 2: the server is contacted only through the proxy settings file beside the plug-in,
        /// and only on this computer.
        /// </summary>
        static bool ConnectServer(out string reason)
        {
            string settings = Path.Combine(LicenseUtility.AppPath, ProxySettingsFileName);
            if (!File.Exists(settings))
            {
                reason = "The licence server cannot be contacted: its proxy settings file " + settings + " is missing.";
                return false;
            }
            if (!APIService.Init(settings) || !APIService.UseProxy)
            {
                reason = "The licence server cannot be contacted: its proxy settings file " + settings + " is invalid (one line, ip:port).";
                return false;
            }
            IPAddress proxy;
            if (!IPAddress.TryParse(APIService.ProxyIP, out proxy) || !IPAddress.IsLoopback(proxy))
            {
                APIService.UseProxy = false;
                reason = "The licence server cannot be contacted: the proxy " + APIService.ProxyIP + " in " + settings + " is not on this computer.";
                return false;
            }
            try
            {
                APIService.RhinoVersion = Rhino.RhinoApp.Version.ToString();
            }
            catch (Exception)
            {
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>Step 3: this computer's hardware id.</summary>
        static bool ReadHardwareId(out string hwid, out string reason)
        {
            hwid = string.Empty;
            try
            {
                hwid = Fingerprint.Value();
            }
            catch (Exception ex)
            {
                reason = "The hardware id of this computer could not be read: " + ex.Message;
                return false;
            }
            if (string.IsNullOrEmpty(hwid))
            {
                reason = "The hardware id of this computer could not be read.";
                return false;
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>Steps 4 and 5: activation, its confirmation and the licence's terms, from the server.</summary>
        bool CheckWithServer(LicenseData licence, string hwid, out LicenseTerms terms, out string reason)
        {
            terms = null;
            bool timeout = false;
            bool isEval = licence.IsEvaluation;

            // 4. The activation code for this computer: the one kept from an earlier activation, else
            // a new one from the server.
            string cache = ActivationFile(licence);
            ActivationCodeResponse activation = ReadActivation(cache);
            if (activation != null && !IsSigned(licence, hwid, activation))
            {
                LicensingLogger.Warning("The kept activation " + cache + " does not match this licence and computer; asking the server again");
                activation = null;
            }
            if (activation == null)
            {
                JSONObject answer = APIService.PostRequest(licence.Serial, licence.SignedLicense, hwid, ref timeout, isEval);
                if (answer == null)
                {
                    reason = timeout ? Unreachable() : "The licence server gave no usable answer to the activation of serial " + licence.Serial + ".";
                    return false;
                }
                activation = ActivationCodeResponse.FromJSON(answer);
                if (!activation.Status)
                {
                    reason = "The licence server refused to activate serial " + licence.Serial + ": " + Said(activation.Message);
                    return false;
                }
                if (!IsSigned(licence, hwid, activation))
                {
                    reason = "The licence server's activation of serial " + licence.Serial + " does not carry a valid signature.";
                    return false;
                }
                try
                {
                    File.WriteAllText(cache, answer.ToString());
                }
                catch (Exception ex)
                {
                    LicensingLogger.Warning("Could not keep the activation in " + cache + ": " + ex.Message);
                }
            }

            JSONObject verified = APIService.VerifyCode(licence.Serial, activation.Code, ref timeout, isEval);
            if (verified == null)
            {
                reason = timeout ? Unreachable() : "The licence server gave no usable answer to the check of the activation of serial " + licence.Serial + ".";
                return false;
            }
            if (!verified["status"])
            {
                reason = "The licence server refused the activation of serial " + licence.Serial + ": " + MessageOf(verified);
                return false;
            }

            // 5. The licence's terms.
            JSONObject record = APIService.GetLicenceInfoRequest(licence.Serial, ref timeout);
            if (record == null)
            {
                reason = timeout ? Unreachable() : "The licence server has no licence with serial " + licence.Serial + ".";
                return false;
            }
            var found = new LicenseTerms
            {
                Type = record["type"],
                MaxInstall = record["max_install"],
                HolderName = (string)record["holder_name"] ?? string.Empty,
                HolderOrg = (string)record["holder_org"] ?? string.Empty,
            };
            if (!TryParseDate(record["expiry"], out found.Expiry))
            {
                reason = "The licence record of serial " + licence.Serial + " has no valid expiry date.";
                return false;
            }

            var products = new List<string>();
            JSONNode productNode = record["products"];
            if (productNode != null && productNode.IsArray)
                products.AddRange(productNode.Children.Select(p => (string)p).Where(p => !string.IsNullOrEmpty(p)));
            else if (productNode != null && productNode.IsString)
                products.Add(productNode);
            if (!products.Any(p => m_productIds.Contains(p, StringComparer.OrdinalIgnoreCase)))
            {
                reason = "The licence " + licence.Serial + " is not for " + string.Join(", ", m_productIds)
                    + (products.Count > 0 ? " (it is for " + string.Join(", ", products) + ")." : " (it names no product).");
                return false;
            }

            if (isEval)
            {
                JSONObject evalRecord = APIService.GetEvaluationCodeRequest(activation.Code, ref timeout);
                if (evalRecord == null)
                {
                    reason = timeout ? Unreachable() : "The licence server has no evaluation for serial " + licence.Serial + ".";
                    return false;
                }
                EvaluationCodeResponse evaluation;
                try
                {
                    evaluation = EvaluationCodeResponse.FromJSON(evalRecord);
                }
                catch (Exception)
                {
                    reason = "The evaluation record of serial " + licence.Serial + " has no valid expiry date.";
                    return false;
                }
                if (!string.Equals(evaluation.HardwareID, hwid, StringComparison.Ordinal))
                {
                    reason = "The evaluation of serial " + licence.Serial + " is for another computer.";
                    return false;
                }
                if (evaluation.Expiry < found.Expiry)
                    found.Expiry = evaluation.Expiry;
            }

            if (found.Expiry <= DateTime.Now)
            {
                reason = "The licence " + licence.Serial + " expired on " + found.Expiry.ToString("yyyy-MM-dd") + ".";
                return false;
            }

            terms = found;
            reason = string.Empty;
            return true;
        }

        /// <summary>Step 6: the native library's own check of the licence file.</summary>
        bool CheckNative(LicenseData licence, string hwid, out string reason)
        {
            string feature = m_productIds.Count > 0 ? m_productIds[0] : string.Empty;
            int code;
            try
            {
                var nativeHwid = new StringBuilder(CallavoNative.StringSize);
                code = bkCheckLicense(licence.FilePath ?? string.Empty, ActivationFile(licence), feature, licence.IsEvaluation ? 1 : 0, nativeHwid, CallavoNative.StringSize);
            }
            catch (Exception ex)
            {
                reason = "The native licence check could not run: " + ex.Message;
                return false;
            }
            if (code != CallavoNative.Success)
            {
                string detail = string.Empty;
                try
                {
                    detail = CallavoNative.GetLastError();
                }
                catch (Exception)
                {
                }
                reason = "The native licence check refused the licence (code " + code + ")" + (string.IsNullOrEmpty(detail) ? "." : ": " + detail);
                return false;
            }
            reason = string.Empty;
            return true;
        }
        #endregion

        #region Helpers
        bool Refuse(ref string reason, string why)
        {
            m_terms = null;
            reason = why;
            LicensingLogger.Warning("Licence refused: " + why);
            return false;
        }

        static string ActivationFile(LicenseData licence)
        {
            if (string.IsNullOrEmpty(licence.FilePath))
                return string.Empty;
            return Path.ChangeExtension(licence.FilePath, ActivationExtension);
        }

        /// <summary>The kept activation, or null when there is none that was granted.</summary>
        static ActivationCodeResponse ReadActivation(string cache)
        {
            if (string.IsNullOrEmpty(cache) || !File.Exists(cache))
                return null;
            try
            {
                ActivationCodeResponse kept = ActivationCodeResponse.FromFile(cache);
                if (kept == null || !kept.Status)
                    return null;
                return kept;
            }
            catch (Exception ex)
            {
                LicensingLogger.Warning("Could not read the kept activation " + cache + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>The activation code is a signature of serial + hardware id under the server's public key.</summary>
        static bool IsSigned(LicenseData licence, string hwid, ActivationCodeResponse activation)
        {
            if (string.IsNullOrEmpty(activation.Code) || string.IsNullOrEmpty(activation.PublicKey))
                return false;
            return EncryptionUtils.VerifySignature(licence.Serial + hwid, activation.Code, activation.PublicKey);
        }

        static bool TryParseDate(string text, out DateTime date)
        {
            return DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out date);
        }

        static string MessageOf(JSONObject answer)
        {
            return Said(answer["message"]);
        }

        static string Said(string message)
        {
            return string.IsNullOrWhiteSpace(message) ? "no reason given." : message;
        }

        static string Unreachable()
        {
            return "The licence server could not be reached (through " + APIService.ProxyIP + ":" + APIService.ProxyPort + ").";
        }
        #endregion
    }
}
