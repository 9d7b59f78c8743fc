/*
 * Logs in to the DDM server and, once logged in, stores the server's service information file.
 * Login resets the shared session state in BaseCore, posts the credentials and records the outcome
 * in MainDto.IsLoginSuccess. On success it saves the customer number to the settings and calls
 * FetchServiceInformation, and only then raises OnCompleted. A failed service information fetch is
 * only logged and does not change the login result.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.Dto
{
    /// <summary>
    /// The login to the DDM server with the customer number and password.
    /// </summary>
    public class LoginDto : BaseModel
    {
        /// <summary>
        /// Shared with the rest of the program; Login writes IsLoginSuccess into it.
        /// </summary>
        private readonly MainDto mainModel;
        private string customerNumber;

        public LoginDto(MainDto mainModel)
        {
            this.mainModel = mainModel;
        }

        /// <summary>
        /// Raised with the result of a login, for the information bar of the Login tab.
        /// </summary>
        public event Action<InformationBarModel> OnCompleted;

        public string CustomerNumber
        {
            get
            {
                return this.customerNumber;
            }

            set
            {
                this.customerNumber = value;
                this.OnPropertyChanged("CustomerNumber");
            }
        }

        public string Password { get; set; }

        /// <summary>
        /// Set by a login that fetched a new or changed service information file.
        /// </summary>
        public bool IsServiceInfoUpdated { get; private set; }

        /// <summary>
        /// Logs in with CustomerNumber and Password, keeps the session cookie in BaseCore.Cookies,
        /// sets MainDto.IsLoginSuccess and raises OnCompleted; then fetches the service information.
        /// </summary>
        /// <returns>Whether the login succeeded</returns>
        public bool Login()
        {
            LogManager.GetInstance().WriteLog(">> Login - " + this.CustomerNumber, LogLevelStates.Debug);
            var information = new InformationBarModel { TabName = "Login" };
            bool success = false;
            // A fresh container is set before the call, so the login's session cookie goes into it
            // and no cookie from an earlier session is sent. The contract flag is cleared because
            // a new session starts.
            BaseCore.Cookies = new CookieContainer();
            BaseCore.IsContractFetched = false;
            try
            {
                BaseCore.CallServer("login", new XElement("Login", new XElement("CustomerNumber", this.CustomerNumber), new XElement("Password", this.Password)));
                success = true;
                information.Message = CommonMethods.GetLocalizedText("MessageSuccess", "Login successful.");
                information.Type = MessageType.Low;
            }
            catch (WebException ex)
            {
                LogManager.GetInstance().WriteLog("Login failed - " + ex.Message, LogLevelStates.Error);
                // On failure the container is dropped, so no cookies from the failed attempt stay
                // in BaseCore.
                BaseCore.Cookies = null;
                int status = BaseCore.GetStatusCode(ex);
                // A status of 401 or 403, or a malformed server address (inner
                // UriFormatException), is shown as a login failure. Any other web error, such as a
                // timeout, is shown as the server not being available.
                information.Message = status == (int)HttpStatusCode.Unauthorized || status == (int)HttpStatusCode.Forbidden || ex.InnerException is UriFormatException ? CommonMethods.GetLocalizedText("MessageLoginFailure", "Login failed.") : CommonMethods.GetLocalizedText("MessageServiceNotAvailable", "The DDM server is not available.");
                information.Type = MessageType.High;
            }

            this.mainModel.IsLoginSuccess = success;
            if (success)
            {
                CommonMethods.Settings.CustomerNumber = this.CustomerNumber;
                // The fetch runs before OnCompleted is raised, so listeners can already read
                // IsServiceInfoUpdated.
                this.FetchServiceInformation();
            }

            this.OnCompleted?.Invoke(information);
            LogManager.GetInstance().WriteLog("<< Login - " + success, LogLevelStates.Debug);
            return success;
        }

        /// <summary>
        /// Stores the server's service information file in &lt;download folder&gt;\Service-Info.
        /// </summary>
        private void FetchServiceInformation()
        {
            // Reset first, so it stays false when the fetch fails or the file is unchanged.
            this.IsServiceInfoUpdated = false;
            try
            {
                using (var response = BaseCore.CreateRequest("serviceinfo").GetResponse())
                using (var stream = response.GetResponseStream())
                using (var content = new MemoryStream())
                {
                    // The whole body is read into memory so it can be compared byte by byte with
                    // the stored copy.
                    stream.CopyTo(content);
                    string disposition = response.Headers["Content-Disposition"] ?? string.Empty;
                    int index = disposition.IndexOf("filename=", StringComparison.OrdinalIgnoreCase);
                    // For example, with the header attachment; filename="info.xml" the text after
                    // "filename=" (9 characters) is "info.xml", which is trimmed to info.xml.
                    // Path.GetFileName drops any folder part, and without the header the name is
                    // ServiceInfo.
                    string fileName = Path.GetFileName(index < 0 ? "ServiceInfo" : disposition.Substring(index + 9).Trim('"', ' '));
                    string folder = Path.Combine(CommonMethods.Settings.DownloadFolderPath, "Service-Info");
                    string filePath = Path.Combine(folder, fileName);
                    byte[] data = content.ToArray();
                    // The file is written only when it is missing or its bytes differ, so an
                    // unchanged file is not rewritten.
                    if (!File.Exists(filePath) || !data.SequenceEqual(File.ReadAllBytes(filePath)))
                    {
                        Directory.CreateDirectory(folder);
                        File.WriteAllBytes(filePath, data);
                        this.IsServiceInfoUpdated = true;
                    }
                }
            }
            catch (Exception ex) when (ex is WebException || ex is IOException)
            {
                // Only web and IO errors are caught, and the login still counts as successful.
                LogManager.GetInstance().WriteLog("Fetching the service information failed - " + ex.Message, LogLevelStates.Warning);
            }
        }
    }
}
