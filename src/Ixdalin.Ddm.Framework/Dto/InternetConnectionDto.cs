using System;
using System.Net;
using Ixdalin.Ddm.Framework;
using Ixdalin.Ddm.Framework.Common;
using Ixdalin.Ddm.Logger;

namespace Ixdalin.Ddm.Dto
{
    /// <summary>
    /// The check whether the DDM server can be reached with the proxy settings.
    /// </summary>
    public class InternetConnectionDto : BaseModel
    {
        private readonly MainDto mainModel;

        public InternetConnectionDto(MainDto mainModel)
        {
            this.mainModel = mainModel;
        }

        /// <summary>
        /// Raised with the result of the check, for the information bar of the InternetConnection tab.
        /// </summary>
        public event Action<InformationBarModel> OnCompleted;

        /// <summary>
        /// The text shown while the connection is checked.
        /// </summary>
        public static string MessageCheckConnection { get; set; }

        /// <summary>
        /// Reaches the DDM server through the proxy settings and sets MainDto.IsInternetConnectionSuccess.
        /// </summary>
        /// <returns>Whether the server answered</returns>
        public bool CheckInternetConnection()
        {
            LogManager.GetInstance().WriteLog(">> Check internet connection", LogLevelStates.Debug);
            this.OnCompleted?.Invoke(new InformationBarModel { Message = MessageCheckConnection, Type = MessageType.Low, TabName = "InternetConnection" });
            bool success = false;
            try
            {
                var request = BaseCore.CreateRequest("ping");
                request.Timeout = 10000;
                using (request.GetResponse())
                {
                    success = true;
                }
            }
            catch (WebException ex)
            {
                LogManager.GetInstance().WriteLog("DDM server not reached - " + ex.Message, LogLevelStates.Warning);
            }

            this.mainModel.IsInternetConnectionSuccess = success;
            LogManager.GetInstance().WriteLog("<< Check internet connection - " + success, LogLevelStates.Debug);
            return success;
        }

        /// <summary>
        /// Raises OnCompleted with the result of the last check.
        /// </summary>
        public void SetInformation()
        {
            bool success = this.mainModel.IsInternetConnectionSuccess;
            this.OnCompleted?.Invoke(new InformationBarModel
            {
                Message = success ? CommonMethods.GetLocalizedText("MessageSuccess", "Connection successful.") : CommonMethods.GetLocalizedText("MessageDisconnected", "Disconnected"),
                Type = success ? MessageType.Low : MessageType.High,
                TabName = "InternetConnection"
            });
        }
    }
}
