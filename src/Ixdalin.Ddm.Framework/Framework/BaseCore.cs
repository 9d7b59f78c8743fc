using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Ixdalin.Ddm.Framework.Common;

namespace Ixdalin.Ddm.Framework
{
    /// <summary>
    /// The session with the DDM server, shared by every call to it.
    /// </summary>
    public class BaseCore
    {
        /// <summary>
        /// The session cookies of the last login.
        /// </summary>
        public static CookieContainer Cookies { get; set; }

        /// <summary>
        /// Whether the products and contracts of this session were fetched.
        /// </summary>
        public static bool IsContractFetched { get; set; }

        /// <summary>
        /// A request to the DDM server: the URL relative to the server's base URL setting, through
        /// the proxy settings and with the session cookies.
        /// </summary>
        /// <exception cref="WebException">The proxy settings form no address</exception>
        public static HttpWebRequest CreateRequest(string relativeUrl)
        {
            var request = (HttpWebRequest)WebRequest.Create(GetServerUri(relativeUrl));
            try
            {
                request.Proxy = GetProxy();
            }
            catch (UriFormatException ex)
            {
                // Proxy settings that form no address end the call as an unreachable proxy does.
                throw new WebException(ex.Message, ex);
            }

            request.CookieContainer = Cookies ?? (Cookies = new CookieContainer());
            request.Timeout = 30000;
            return request;
        }

        /// <summary>
        /// The address of a call or file of the DDM server, relative to the base URL setting.
        /// </summary>
        public static Uri GetServerUri(string relativeUrl)
        {
            string baseUrl = CommonMethods.Settings.DdmServerUrl;
            return new Uri(new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/"), relativeUrl);
        }

        /// <summary>
        /// The proxy of the settings; null when no proxy is set.
        /// </summary>
        public static IWebProxy GetProxy()
        {
            var settings = CommonMethods.Settings;
            if (!settings.UseProxy)
            {
                return null;
            }

            var proxy = new WebProxy(settings.ProxyHost, settings.ProxyPort);
            if (!string.IsNullOrEmpty(settings.ProxyUserName))
            {
                proxy.Credentials = new NetworkCredential(settings.ProxyUserName, settings.ProxyPassword);
            }

            return proxy;
        }

        /// <summary>
        /// Sends a request to the DDM server, with an XML body when one is given, and reads the XML answer.
        /// </summary>
        /// <exception cref="WebException">The server was not reached or refused the call</exception>
        public static XElement CallServer(string relativeUrl, XElement body = null)
        {
            var request = CreateRequest(relativeUrl);
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                byte[] data = Encoding.UTF8.GetBytes(body.ToString());
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                return XElement.Load(stream);
            }
        }

        /// <summary>
        /// The HTTP status of a refused call; 0 when the server was not reached.
        /// </summary>
        public static int GetStatusCode(WebException exception)
        {
            var response = exception.Response as HttpWebResponse;
            return response == null ? 0 : (int)response.StatusCode;
        }
    }
}
