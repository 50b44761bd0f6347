/*
 * Sends one HTTP request with a bearer Authorization header and an optional UTF-8 JSON body, and
 * reports failure as false plus a message rather than as an exception. The string overload wraps
 * the response overload: it reads the whole body and disposes the response, while the response
 * overload hands the open response to its caller. A WebException, which includes a non-success
 * status, is caught and turned into the message.
 */
using System.IO;
using System.Net;
using System.Text;

namespace BelveVo
{
    /// <summary>
    /// REST calls to the Azure management API with a bearer token.
    /// </summary>
    public class DistSystemUtils
    {
        /// <summary>
        /// Returns the response body in sResponse; false with the status and the server's answer in
        /// sErrorMsg when the call fails.
        /// </summary>
        public bool RequestRESTAPI(out string sResponse, out string sErrorMsg, string sMethod, string sUrl, string sPayload, string sToken)
        {
            sResponse = "";

            // On failure it returns before reading anything, so sResponse stays "" and sErrorMsg
            // keeps the other overload's message.
            if (!RequestRESTAPI(out HttpWebResponse oHttpWebResponse, out sErrorMsg, sMethod, sUrl, sPayload, sToken))
            {
                return false;
            }

            // Disposing the response after reading frees its connection.
            using (oHttpWebResponse)
            using (StreamReader oReader = new StreamReader(oHttpWebResponse.GetResponseStream()))
            {
                sResponse = oReader.ReadToEnd();
            }

            return true;
        }

        /// <summary>
        /// Returns the open response, which the caller disposes.
        /// </summary>
        public bool RequestRESTAPI(out HttpWebResponse oHttpWebResponse, out string sErrorMsg, string sMethod, string sUrl, string sPayload, string sToken)
        {
            oHttpWebResponse = null;
            sErrorMsg = "";

            try
            {
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(sUrl);
                oRequest.Method = sMethod;
                oRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + sToken;

                // With a null or empty payload, no body and no Content-Type are sent, as a GET
                // needs.
                if (!string.IsNullOrEmpty(sPayload))
                {
                    byte[] arrayPayload = Encoding.UTF8.GetBytes(sPayload);
                    oRequest.ContentType = "application/json";
                    // This is a byte count, not a character count. {"a":"é"} has 9 characters but
                    // 10 UTF-8 bytes.
                    oRequest.ContentLength = arrayPayload.Length;
                    using (Stream oStream = oRequest.GetRequestStream())
                    {
                        oStream.Write(arrayPayload, 0, arrayPayload.Length);
                    }
                }

                // GetResponse throws WebException for a 4xx or 5xx status, so reaching this line
                // means the server answered with success.
                oHttpWebResponse = (HttpWebResponse)oRequest.GetResponse();
                return true;
            }

            catch (WebException ex)
            {
                sErrorMsg = ex.Message;
                if (ex.Response != null)
                {
                    using (HttpWebResponse oErrorResponse = (HttpWebResponse)ex.Response)
                    using (StreamReader oReader = new StreamReader(oErrorResponse.GetResponseStream()))
                    {
                        // When the server sent an answer, it replaces ex.Message, for example "404
                        // Not Found {"error":...}". On a connection failure there is no response,
                        // and only ex.Message remains.
                        sErrorMsg = string.Format("{0} {1} {2}", (int)oErrorResponse.StatusCode, oErrorResponse.StatusDescription, oReader.ReadToEnd());
                    }
                }
                return false;
            }
        }
    }
}
