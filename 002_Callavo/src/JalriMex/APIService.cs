/*
 * Wraps the licensing server's HTTP API as static calls. Each call builds an HttpWebRequest,
 * attaches the fixed Authorization header and, when Init has turned it on, a proxy, then parses
 * the JSON reply. Init must run first for proxy settings to apply, because every request reads the
 * shared static UseProxy, ProxyIP and ProxyPort when it is created. Lookups by serial or code are
 * GETs whose reply is an array, and they yield its first object; activation, evaluation and
 * check-in calls POST a JSON body; verification is a GET with query parameters. Every call returns
 * null on failure and sets its ref timeout flag only when the server could not be reached, so
 * callers can tell an offline machine from a rejected request.
 */
using Callavo;
using System;
using System.Text.RegularExpressions;

namespace JalriMex
{
    public class APIService
    {
        //We usually use constants directly(rather than a static value) to force the compiler to validate the string constant usages
        private const string BaseUrl = "http://licensing.example/api/";
        /// <summary>
        /// Sent unchanged as the Authorization header on every request, including the connectivity
        /// probe when a proxy is in use.
        /// </summary>
        private const string AuthToken = "Token YOUR_API_TOKEN_PLACEHOLDER";
        private const string ActivationRequestUrl = BaseUrl + "activationcodes/request/";
        private const string ActivationVerifyUrl = BaseUrl + "activationcodes/verify/";
        private const string EvaluationRequestUrl = BaseUrl + "evaluationcodes/request/";
        private const string EvaluationVerifyUrl = BaseUrl + "evaluationcodes/verify/";
        /// <summary>
        /// These two end in a query key, and the serial or code passed by the caller is appended to
        /// them as given.
        /// </summary>
        private const string GetLicenseUrl = BaseUrl + "licenses/?serial=";
        private const string GetEvaluationCodeUrl = BaseUrl + "evaluationcodes/?code=";
        private const string CheckInLicenseUrl = BaseUrl + "licenses/check-in/";

        /// <summary>
        /// Sent as the rhversion field of PostRequest, prefixed with "Rhino_"; it stays "Unknown"
        /// until something assigns it.
        /// </summary>
        public static string RhinoVersion = "Unknown";

        /// <summary>
        /// Defaults that Init overwrites from the settings file; requests use them only while
        /// UseProxy is true.
        /// </summary>
        public static string ProxyIP { get; set; } = "192.168.1.71";
        public static int ProxyPort { get; set; } = 8666;
        public static bool UseProxy { get; set; } = false;

        /// <summary>
        /// Read the file with proxy settings if it exists
        /// </summary>
        /// <param name="proxySettingsPath">Path of the proxy settings file</param>
        /// <returns>True if the Init routine succeeded, false if failed</returns>
        public static bool Init(string proxySettingsPath)
        {
            // Reset first so that a missing, unreadable or invalid file leaves requests going
            // direct; it becomes true only after both the address and the port have been parsed.
            UseProxy = false;
            try
            {
                // A missing file is not an error: the method skips this block and returns true
                // with the proxy off.
                if (System.IO.File.Exists(proxySettingsPath))
                {
                    string proxySettingsText = System.IO.File.ReadAllText(proxySettingsPath);
                    // The whole text must be four dot-separated groups of one to three digits,
                    // then a colon and the port digits. In .NET, $ also matches before one final
                    // newline, and TryParse below accepts trailing white space, so a file ending
                    // in a single \n still parses.
                    Regex proxySettingsRegex = new Regex("^\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}:\\d+$");
                    if (!proxySettingsRegex.IsMatch(proxySettingsText))
                    {
                        LicensingLogger.Error("The proxy settings file was found but its content is invalid");
                        return false;
                    }
                    // The pattern allows exactly one colon, so Split yields two parts: the address
                    // in [0] and the port in [1].
                    string[] proxySettings = proxySettingsText.Split(':');
                    ProxyIP = proxySettings[0];
                    int parsedPort;
                    // The pattern already guarantees digits here, so this fails only when the
                    // number is too large for an Int32, for example eleven digits. By then ProxyIP
                    // has already been replaced, but UseProxy stays false.
                    if (Int32.TryParse(proxySettings[1], out parsedPort))
                    {
                        ProxyPort = parsedPort;
                    }
                    else
                    {
                        LicensingLogger.Error("The proxy settings file was found but the port number is invalid");
                        return false;
                    }
                    UseProxy = true;
                    LicensingLogger.Info(String.Format("The API service will use Proxy {0} with port number {1}", ProxyIP, ProxyPort));
                }
            }catch (System.IO.IOException ex)
            {
                // Only IOException is caught; other exceptions thrown while reading the file reach
                // the caller.
                LicensingLogger.Error("Could not read proxy settings file: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up a license by serial with a 15-second GET. The server answers with an array and
        /// only its first element is returned, so an empty array, or anything that is not an array
        /// starting with an object, is logged as an unknown serial and gives null.
        /// </summary>
        public static JSONObject GetLicenceInfoRequest(string serial, ref bool timeout)
        {
            timeout = false;
            var objectUri = new Uri(GetLicenseUrl + serial);
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(objectUri);
            // The proxy is attached per request from the shared static settings, so Init must have
            // run before this call for it to take effect.
            if (UseProxy)
                request.Proxy = new System.Net.WebProxy(ProxyIP, ProxyPort) { BypassProxyOnLocal = true, UseDefaultCredentials = false };
            request.ContentType = "application/json";
            request.Method = "GET";
            request.Headers.Add(System.Net.HttpRequestHeader.Authorization, AuthToken);
            request.Timeout = 15 * 1000; //15s

            try
            {
                // GetResponse throws WebException for HTTP error statuses as well as for network
                // failures, so non-success replies also end in the catch below.
                using (var response = request.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            JSONNode resultNode = JSONNode.Parse(reader.ReadToEnd());
                            if (resultNode == null || !resultNode.IsArray || resultNode.Count == 0 || !resultNode[0].IsObject)
                            {
                                LicensingLogger.Error("A license with the given serial does not exist.");
                                return null;
                            }
                            return resultNode[0].AsObject;
                        }
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                // Only timeouts and failed connections set timeout; an HTTP error reply returns
                // null with timeout still false, which lets callers tell an unreachable server
                // from a refused lookup.
                if (ex.Status == System.Net.WebExceptionStatus.Timeout || ex.Status == System.Net.WebExceptionStatus.ConnectFailure)
                    timeout = true;
                return null;
            }
            catch (Exception ex)
            {
                LicensingLogger.Error("Generic error when connecting to license server: " + ex.Message + "\n" + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Follows the same steps as GetLicenceInfoRequest but looks up an evaluation code, waits
        /// up to 60 seconds, and returns null for an empty or unexpected reply without logging it.
        /// </summary>
        public static JSONObject GetEvaluationCodeRequest(string code, ref bool timeout)
        {
            timeout = false;
            var objectUri = new Uri(GetEvaluationCodeUrl + code);
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(objectUri);
            if (UseProxy)
                request.Proxy = new System.Net.WebProxy(ProxyIP, ProxyPort) { BypassProxyOnLocal = true, UseDefaultCredentials = false };
            request.ContentType = "application/json";
            request.Method = "GET";
            request.Headers.Add(System.Net.HttpRequestHeader.Authorization, AuthToken);
            request.Timeout = 60 * 1000; //60s

            try
            {
                using (var response = request.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            var response_str = reader.ReadToEnd();
                            JSONNode resultNode = JSONNode.Parse(response_str);
                            if (resultNode == null || !resultNode.IsArray || resultNode.Count == 0 || !resultNode[0].IsObject)
                                return null;

                            return resultNode[0].AsObject;
                        }
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                if (ex.Status == System.Net.WebExceptionStatus.Timeout || ex.Status == System.Net.WebExceptionStatus.ConnectFailure)
                    timeout = true;
                            
                return null;
            }
            catch (Exception ex)
            {
                LicensingLogger.Error("Generic error when connecting to license server: " + ex.Message + "\n" + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// POSTs a serial, signed license and hardware id to the activation endpoint, or to the
        /// evaluation endpoint when forEvaluation is true. It returns the reply object itself
        /// rather than an array element; null means failure, with timeout set when the server was
        /// unreachable.
        /// </summary>
        public static JSONObject PostRequest(string serial, string signature, string hwid, ref bool timeout, bool forEvaluation = false)
        {
            timeout = false;
            var objectUri = forEvaluation ? new Uri(EvaluationRequestUrl) : new Uri(ActivationRequestUrl);
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(objectUri);
            if (UseProxy)
                request.Proxy = new System.Net.WebProxy(ProxyIP, ProxyPort) { BypassProxyOnLocal = true, UseDefaultCredentials = false };
            request.ContentType = "application/json";
            request.Method = "POST";
            request.Headers.Add(System.Net.HttpRequestHeader.Authorization, AuthToken);
            request.Timeout = 60 * 1000; //60s

            // prepare parameters
            JSONObject paramNode = new JSONObject();
            // These field names are the keys placed in the JSON body; the body also carries a
            // fixed system value, the OS version string and RhinoVersion.
            paramNode["serial"] = serial;
            paramNode["signedlicense"] = signature;
            paramNode["hardwareid"] = hwid;
            paramNode["system"] = 2;
            paramNode["osversion"] = Environment.OSVersion.ToString();
            paramNode["rhversion"] = "Rhino_" + RhinoVersion;

            try
            {
                // The body must be written and the request stream closed before GetResponse is
                // called, so the whole JSON is sent before the reply is read.
                using (var streamWriter = new System.IO.StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(paramNode.ToString());
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                using (var response = request.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            var response_str = reader.ReadToEnd();
                            JSONNode resultNode = JSONNode.Parse(response_str);
                            // A reply that is not a single JSON object, such as an array, is
                            // treated as failure.
                            if (resultNode == null || !resultNode.IsObject)
                                return null;

                            return resultNode.AsObject;
                        }
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                if (ex.Status == System.Net.WebExceptionStatus.Timeout || ex.Status == System.Net.WebExceptionStatus.ConnectFailure)
                    timeout = true;

                return null;
            }
            catch (Exception ex)
            {
                LicensingLogger.Error("Generic error when connecting to license server: " + ex.Message + "\n" + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Checks a signed activation or evaluation code with a GET. The serial and the code go
        /// into the query string under a parameter name chosen by forEvaluation, and both values
        /// are inserted as given.
        /// </summary>
        public static JSONObject VerifyCode(string serial, string signedCode, ref bool timeout, bool forEvaluation = false)
        {
            timeout = false;
            var url = "";
            if (forEvaluation)
                url = EvaluationVerifyUrl + "?serial=" + serial + "&signedevaluationcode=" + signedCode;
            else
                url = ActivationVerifyUrl + "?serial=" + serial + "&signedactivationcode=" + signedCode;

            var objectUri = new Uri(url);
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(objectUri);
            if (UseProxy)
                request.Proxy = new System.Net.WebProxy(ProxyIP, ProxyPort) { BypassProxyOnLocal = true, UseDefaultCredentials = false };
            request.ContentType = "application/json";
            request.Method = "GET";
            request.Headers.Add(System.Net.HttpRequestHeader.Authorization, AuthToken);
            request.Timeout = 60 * 1000; //60s

            try
            {
                using (var response = request.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            JSONNode resultNode = JSONNode.Parse(reader.ReadToEnd());
                            if (resultNode == null || !resultNode.IsObject)
                                return null;
                            return resultNode.AsObject;
                        }
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                // Unlike the other calls, a timeout or failed connection is also logged here
                // before timeout is set.
                if (ex.Status == System.Net.WebExceptionStatus.Timeout || ex.Status == System.Net.WebExceptionStatus.ConnectFailure)
                {
                    LicensingLogger.Error("Request for code verification timed out");
                    timeout = true;
                }
                return null;
            }
            catch (Exception ex)
            {
                LicensingLogger.Error("Generic error when connecting to license server: " + ex.Message + "\n" + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// POSTs the serial and hardware id to the check-in endpoint and returns the reply object,
        /// while also passing back the HTTP status through status.
        /// </summary>
        public static JSONObject CheckInLicense(string serial, string hardwareId, ref System.Net.HttpStatusCode status, ref bool timeout)
        {
            timeout = false;
            var objectUri = new Uri(CheckInLicenseUrl);
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(objectUri);
            if (UseProxy)
                request.Proxy = new System.Net.WebProxy(ProxyIP, ProxyPort) { BypassProxyOnLocal = true, UseDefaultCredentials = false };
            request.ContentType = "application/json";
            request.Method = "POST";
            request.Headers.Add(System.Net.HttpRequestHeader.Authorization, AuthToken);
            request.Timeout = 60 * 1000; //60s

            // prepare parameters
            JSONObject paramNode = new JSONObject();
            paramNode["serial"] = serial;
            paramNode["hardwareid"] = hardwareId;

            try
            {
                using (var streamWriter = new System.IO.StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(paramNode.ToString());
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                {
                    // status is written only when GetResponse succeeds; after any exception it
                    // keeps the value the caller passed in.
                    status = response.StatusCode;
                    using (var stream = response.GetResponseStream())
                    {
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            JSONNode resultNode = JSONNode.Parse(reader.ReadToEnd());
                            if (resultNode == null)
                                return null;
                            return resultNode.AsObject;
                        }
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                if (ex.Status == System.Net.WebExceptionStatus.Timeout || ex.Status == System.Net.WebExceptionStatus.ConnectFailure)
                    timeout = true;

                return null;
            }
            catch (Exception ex)
            {
                LicensingLogger.Error("Generic error when connecting to license server: " + ex.Message + "\n" + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Probes the server's root address and returns true if any successful response arrives;
        /// HTTP errors, timeouts and connection failures all give false.
        /// </summary>
        public static bool CheckForInternetConnection()
        {
            // With a proxy, the probe uses a WebRequest with the auth header and a 10-second
            // timeout, and it logs failures. Without a proxy, it uses WebClient with its default
            // timeout and discards any exception.
            if (UseProxy)
            {
                System.Net.WebRequest request = System.Net.WebRequest.Create("http://licensing.example");
                request.Proxy = new System.Net.WebProxy(ProxyIP, ProxyPort) { BypassProxyOnLocal = true, UseDefaultCredentials = false };
                request.Method = "GET";
                request.Headers.Add(System.Net.HttpRequestHeader.Authorization, AuthToken);
                request.Timeout = 10 * 1000; // 10s -> timeout in ms

                try
                {
                    using (var response = request.GetResponse())
                    {
                        return true;
                    }
                }
                catch (System.Net.WebException ex)
                {
                    LicensingLogger.Error("Connection error when trying to reach license server: " + ex.Message + "\n" + ex.StackTrace);
                }
                catch (Exception ex)
                {
                    LicensingLogger.Error("Generic error when connecting to license server: " + ex.Message + "\n" + ex.StackTrace);
                }
                return false;
            }
            else
            {
                try
                {
                    using (var client = new System.Net.WebClient())
                    {
                        // Opening the stream is enough to prove the server answered; the body is
                        // never read, and disposing the stream closes it.
                        using (client.OpenRead("http://licensing.example"))
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }
            return false;
        }
    }
}
