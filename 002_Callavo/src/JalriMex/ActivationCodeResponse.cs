/*
 * Holds the server's reply to an activation request (a status flag, a message, a code and a PEM
 * public key), built either from a parsed JSON object or from a file holding the same JSON.
 */
using System;
using System.IO;
using Callavo;

namespace JalriMex
{
    class ActivationCodeResponse
    {
        public bool Status { get; set; }
        public string Message { get; set; }
        public string Code { get; set; }
        public string PublicKey { get; set; }

        /// <summary>
        /// Copies the keys "status", "message", "code" and "public_key" into the properties through
        /// the JSON node's conversions to bool and string; no key is checked for presence.
        /// </summary>
        static public ActivationCodeResponse FromJSON(JSONObject node)
        {
            ActivationCodeResponse result = new ActivationCodeResponse()
            {
                Status = node["status"],
                Message = node["message"],
                Code = node["code"],
                PublicKey = node["public_key"]
            };
            return result;
        }

        static public ActivationCodeResponse FromFile(string filename)
        {
            string file_content = "";
            // A read failure is logged and gives null, and so does text that does not parse to a
            // JSON object, so FromJSON never receives an array or a scalar.
            try
            {
                file_content = System.IO.File.ReadAllText(filename);
            }
            catch(Exception ex)
            {
                LicensingLogger.Error("Error reading activation file: " + ex.Message + "\n" + ex.StackTrace);
                return null;
            }
            JSONNode node = JSONNode.Parse(file_content);
            if (!node.IsObject)
            {
                LicensingLogger.Error("Generic error while parsing activation file"); 
                return null;
            }

            return FromJSON(node.AsObject);
        }
    }
}
