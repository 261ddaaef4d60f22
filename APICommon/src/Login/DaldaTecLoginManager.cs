using System;
using System.Reflection;
using log4net;

namespace APICommon.Login
{
    /// <summary>
    /// Logs the application into the program's own backend with the user's Facebook identity; the
    /// backend answers the profile id the user's devices share.
    /// </summary>
    public static class DaldaTecLoginManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// True after a login that gave a profile id, for the rest of the run.
        /// </summary>
        public static bool IsLoggedIn { get; private set; }

        /// <summary>
        /// POSTs the Facebook identity to the backend's Login/Facebook service. Returns the profile
        /// id, or -1 when the login failed.
        /// </summary>
        public static int LoginWithFacebook(string facebookUserId, string name, string emailAddress, string applicationInstanceId, int currentProfileId)
        {
            string url = ApiUtils.RestServiceRootSecureUrl + "/Login/Facebook";
            try
            {
                var request = new FacebookLoginData
                {
                    FacebookUserID = facebookUserId,
                    Name = name,
                    EmailAddress = emailAddress,
                    ApplicationInstanceID = applicationInstanceId,
                    CurrentProfileID = currentProfileId
                };
                int profileId = ApiUtils.SendRestRequest<FacebookLoginData, int>(url, "POST", request, false);
                IsLoggedIn = profileId > -1;
                LogWriter.Info("Login with Facebook gave ProfileId[" + profileId + "]");
                return profileId;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandling.ExtractExceptionInfo(e, "Failed logging in with Facebook at [" + url + "]"));
                IsLoggedIn = false;
                return -1;
            }
        }
    }

    /// <summary>
    /// The body of a Facebook login; CurrentProfileID is -1 when the application has no profile yet.
    /// </summary>
    [Serializable]
    public class FacebookLoginData
    {
        public string FacebookUserID { get; set; }
        public string Name { get; set; }
        public string EmailAddress { get; set; }
        public string ApplicationInstanceID { get; set; }
        public int CurrentProfileID { get; set; }
    }
}
