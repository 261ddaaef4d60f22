/*
 * Drives a Facebook login and sharing flow for a client that shows web dialogs, and keeps a
 * FacebookState that it loads and saves through DataAccessManager. GetLoginUrl builds an OAuth
 * dialog URL that carries a random state value. The host returns the response parameters to
 * PerformLogin, which checks that state, stores the token and its expiry, then calls
 * FetchBasicData to read the profile id, name and email and to download an avatar file. The share
 * methods build feed-dialog URLs and pass them to subscribers through OpenWebDialogEvent rather
 * than opening anything themselves. Changes to the state are written back only when SaveState is
 * called.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using log4net;
using System.Reflection;
using APICommon;
using APICommon.Common;
using Core.WebDialog;
 
namespace Core
{
    public class FacebookManager
    {
        private const string ApplicationId = "YOUR_FACEBOOK_APP_ID";

        /// <summary>
        /// Used as the redirect_uri of every dialog, as the logout "next" target, and as the host
        /// that URLIsFacebookCancelLoginUrl compares against, so changing it affects all of these
        /// together.
        /// </summary>
        public const string RedirectUrl = "http://www.outdoor-app.example";
        /// <summary>
        /// Besides being the requested scope, FetchBasicData uses this value as the JSON key it
        /// reads the email from, so it must stay equal to that field name unless the lookup changes
        /// too.
        /// </summary>
        private const string PermissionsScope = "email";
        private const string ShareSollaVanLinkTarget = "http://www.outdoor-app.example";
        /// <summary>
        /// Root of the Graph API: appSettings "FacebookGraphUrlRoot", else the public one.
        /// </summary>
        public static string FacebookGraphUrlRoot { get; set; } = ConfigurationManager.AppSettings["FacebookGraphUrlRoot"] ?? "https://graph.facebook.com/v2.12/";
        
        /// <summary>
        /// The constructor clears the shared state once ApplicationSharedDateTime plus this span is
        /// at or before now: a share stamped 31 days ago is reset, while one stamped 10 days ago is
        /// kept.
        /// </summary>
        private static readonly TimeSpan ResetSharedRecentlyTimespan = new TimeSpan(30, 0, 0, 0); // 30 days
        
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Created lazily by GetAuthCodeRequestState and reused for every login URL and for the
        /// check in PerformLogin. It lives only in this instance, so a response handled by a new
        /// FacebookManager fails the state comparison.
        /// </summary>
        private string _authCodeRequestState;

        private readonly FacebookState _facebookState;
        private readonly DataAccessManager _dataAccessManager;
        /// <summary>
        /// Incremented when ShareSollavanWithDialog catches a WebException, reset to zero by
        /// RegisterAccessToken; IsFirstBadRequest reports whether it is still zero or below.
        /// </summary>
        private int _deauthorisedCount;
        private readonly string _tempFilePath;
        /// <summary>
        /// Set when a login comes back without an email so that the next GetLoginUrl adds
        /// auth_type=rerequest; a login that does return an email clears it.
        /// </summary>
        private bool _emailPermsDeclinedByUser;

        public event OpenWebDialogEventHandler OpenWebDialogEvent;

        public delegate void OpenWebDialogEventHandler(WebDialogSpec webDialogSpec);

	  /// <summary>
	  /// Initializes a new instance of the <see cref="FacebookManager"/> class.
	  /// </summary>
	  /// <param name="dataAccessManager">The data access manager.</param>
	  /// <param name="tempFilePath">Where to place the Avatar</param>
	  public FacebookManager(DataAccessManager dataAccessManager, string tempFilePath)
        {
            LogWriter.Debug("Setting up FacebookManager");
            _dataAccessManager = dataAccessManager;
            LogWriter.Debug("Loading Facebook state");
            _facebookState = _dataAccessManager.LoadFacebookState();
            _tempFilePath = tempFilePath;

            LogWriter.Debug("Checking whether to reset application shared state");
            // While ApplicationSharedDateTime still holds DateTime.MinValue this test is true, so
            // a state that was never shared is reset on every construction.
            if (_facebookState.ApplicationSharedDateTime.Add(ResetSharedRecentlyTimespan) <= DateTime.Now)
            {
                LogWriter.Debug("Resetting shared state");
                _facebookState.ResetApplicationSharedState();
            }

            LogWriter.Debug("Finished setting up FacebookManager");
        }

        private string GetAuthCodeRequestState()
	  {
		  // The first call creates the value and every later call returns the same one.
		  return _authCodeRequestState ?? (_authCodeRequestState = Utils.RandomString(10));
	  }

	  /// <returns>False if invalid value for expires, otherwise true</returns>
	  private bool RegisterAccessToken(string accessToken, string expires)
	  {
		  int nExpiresInt;
		  if (!int.TryParse(expires, out nExpiresInt))
		  {
			  return false;
		  }

		  _facebookState.SetAccessToken(accessToken);
		  _facebookState.SetAccessTokenExpireTime(DateTime.Now.AddSeconds(nExpiresInt));
		  _deauthorisedCount = 0;

		  return true;
	  }

	  public bool IsFirstBadRequest()
        {
            return _deauthorisedCount <= 0;
        }

        public bool IsLoggedIn()
        {
            var bLoggedIn = _facebookState.IsLoggedIn();
            LogWriter.Debug("Checking whether logged into Facebook: IsLoggedIn[" + bLoggedIn + "]");
            return bLoggedIn;
        }

        public bool IsConnected()
        {
            var bConnected = _facebookState.IsConnected();
            LogWriter.Debug("Checking whether connected to Facebook: IsConnected[" + bConnected + "]");
            return bConnected;
        }

        public bool HasExpiredAccessToken()
        {
            return _facebookState.HasExpiredToken();
        }

	    public string GetFanpageUrl()
	    {
		    return "http://www.facebook.com/outdoorappexample";
	    }

	    public string GetLoginUrl()
	    {
		    string sAuthType = _emailPermsDeclinedByUser ? "&auth_type=rerequest" : "";

            // response_type=token makes the dialog return the access token directly, so
            // PerformLogin reads access_token and expires_in from the response instead of
            // exchanging a code.
            return string.Format("https://www.facebook.com/dialog/oauth?client_id={0}&redirect_uri={1}&state={2}&response_type=token&display=popup&scope={3}{4}", ApplicationId, Utils.URLEncode(RedirectUrl), GetAuthCodeRequestState(), PermissionsScope, sAuthType);
        }

	    public string GetProfilePictureUrl()
	    {
		    if (_facebookState != null)
		    {
			    // With profile id 123 this gives FacebookGraphUrlRoot + "123/picture?type=square";
			    // FetchBasicData sets the id before it calls this.
			    return FacebookGraphUrlRoot + _facebookState.GetProfileId() + "/picture?type=square";
		    }
		    else
		    {
			    return null;
		    }
	    }


        /**********************************************
         * USERS: REDIRECT_URI?error_reason=user_denied&error=access_denied&error_description=Permissions+error.
	  */
	  internal bool URLIsFacebookCancelLoginUrl(string url)
        {
            // Only the host and the error_reason parameter are compared, so any path on the
            // redirect host that carries error_reason=user_denied counts as a cancelled login.
            var structUrl = new URLStructure(url);
            var structOutdoorNavUrl = new URLStructure(RedirectUrl);

            if (structUrl.Host.Equals(structOutdoorNavUrl.Host) && 
                structUrl.Parameters.ContainsKey("error_reason") && 
                structUrl.Parameters["error_reason"].Equals("user_denied"))
                return true;

            return false;
        }

        public void ShareTrackWithDialog(string trackName, string targetUrl)
        {
            LogWriter.Debug("Sharing track [" + trackName + "] URL[" + targetUrl + "]");

            // The link and the redirect are URL-encoded, and the dialog is identified by app_id;
            // no access token is added here.
            string urlParams = string.Format("app_id={0}&display=popup&link={1}&redirect_uri={2}", ApplicationId, Utils.URLEncode(targetUrl), Utils.URLEncode(RedirectUrl));
            RaiseOpenDialogEvent(new WebDialogSpec { URL = "https://www.facebook.com/dialog/feed?" + urlParams, Action = WebDialogActions.FacebookShare, Title = "Share Track On Facebook" });
        }

        public void ShareSollavanWithDialog()
        {
            try
            {
                LogWriter.Debug("Sharing Sollavan URL[" + ShareSollaVanLinkTarget + "]");

                var strTargetUrl = ShareSollaVanLinkTarget;

                string urlParams = string.Format("app_id={0}&display=popup&link={1}&redirect_uri={2}", ApplicationId, Utils.URLEncode(strTargetUrl), Utils.URLEncode(RedirectUrl));
                RaiseOpenDialogEvent(new WebDialogSpec { URL = "https://www.facebook.com/dialog/feed?" + urlParams, Action = WebDialogActions.FacebookShare, Title = "Share Sollavan on Facebook" });
            }
            catch (WebException)
            {
                _deauthorisedCount++;
                throw;
            }
        }

        private void RaiseOpenDialogEvent(WebDialogSpec webDialogSpec)
        {
            // Without subscribers the spec is dropped silently, so the host must subscribe before
            // calling the share methods.
            if (OpenWebDialogEvent != null)
            {
                OpenWebDialogEvent(webDialogSpec);
            }
        }

        internal void ClearLogin()
        {
            _facebookState.ClearLoggedInState();
        }

        public string GetLogoutUrl()
        {
            // The current token is appended as is; after ClearLogin it is null, and string
            // concatenation leaves the parameter empty.
            string urlParams = "next=" + Utils.URLEncode(RedirectUrl) + "&access_token=" + _facebookState.GetAccessToken();
            return "https://www.facebook.com/logout.php?" + urlParams;
        }

        private string BuildBasicDataUrl()
        {
            // %2C is an encoded comma, so the request asks for the fields id,email,name,picture.
            return FacebookGraphUrlRoot + "me?fields=id%2Cemail%2Cname%2Cpicture&access_token=" +
                       _facebookState.GetAccessToken();
        }

	    public string GetUsersName()
	    {
		    return _facebookState.GetProfileName();
	    }

	    public string GetUsersEmailAddress()
	    {
		    return _facebookState.GetProfileEmailAddress();
	    }

	    public string GetUserId()
	    {
		    return _facebookState.GetProfileId();
	    }

	    public string GetUserAvatarPath()
	    {
		    // The avatar is fetched lazily, only when a profile id exists and no path is stored.
		    // If the fetch fails the path stays empty, null is returned, and the next call tries
		    // again.
		    if (IsConnected() && string.IsNullOrEmpty(_facebookState.ProfileAvatarPath))
		    {
			    FetchBasicData();
		    }

		    if (string.IsNullOrEmpty(_facebookState.ProfileAvatarPath))
		    {
			    return null;
		    }

		    return _facebookState.ProfileAvatarPath;
	    }

	    /// <summary>
	    /// Returns true once the profile JSON has been read, whatever happens to the avatar
	    /// download. Returns false when there is no token or the profile request throws a
	    /// WebException; other exceptions, such as from parsing, propagate to the caller.
	    /// </summary>
	    private bool FetchBasicData()
	    {
		    LogWriter.Debug("Fetching basic profile data");

		    if (_facebookState.GetAccessToken() != null)
		    {
			    string url = BuildBasicDataUrl();

			    LogWriter.Debug(string.Format("Fetching from URL[{0}]", FacebookGraphUrlRoot + "me"));

			    try
			    {
				    var webClient = new WebClient();
				    var json = webClient.DownloadString(url);

				    var jsonParsed = JSONHelper.ParseJson(json);

				    var sId = (string) jsonParsed["id"];
				    var sName = (string) jsonParsed["name"];
				    // The email is read under the key held in PermissionsScope.
				    var sEmail = (string)jsonParsed[PermissionsScope];

				    _facebookState.SetProfileId(sId);
				    _facebookState.SetProfileName(sName);
				    _facebookState.SetProfileEmail(sEmail);

				    LogWriter.Debug(string.Format("Got ID[{0}] Name[{1}] Email[{2}]", sId, sName, sEmail));

				    var sAvatarPath = Path.Combine(_tempFilePath, "facebookAvatar.jpg");

				    var sFbAvatarUrl = GetProfilePictureUrl();

				    LogWriter.Debug(string.Format("Trying to get avatar from URL[{0}] To[{1}]", sFbAvatarUrl, sAvatarPath));

				    // With the old file gone, the File.Exists check after the download reflects
				    // this download, provided the delete succeeded.
				    if (File.Exists(sAvatarPath))
				    {
					    LogWriter.Debug("An avatar exists deleting..");
					    try
					    {
						    File.Delete(sAvatarPath);
						    LogWriter.Debug("Deleted");
					    }
					    catch (Exception ex)
					    {
						    LogWriter.Warn(ErrorHandling.ExtractExceptionInfo(ex, string.Format("Failed deleting existing Facebook avatar file [{0}]", sAvatarPath)));
					    }
				    }

				    try
				    {
					    webClient.DownloadFile(sFbAvatarUrl, sAvatarPath);

					    if (File.Exists(sAvatarPath))
					    {
						    _facebookState.ProfileAvatarPath = sAvatarPath;
						    LogWriter.Debug("Avatar downloaded");
					    }
					    else
					    {
						    _facebookState.ProfileAvatarPath = null;
						    LogWriter.Debug("Avatar NOT downloaded");
					    }
				    }
				    catch (Exception ex)
				    {
					    LogWriter.Warn(ErrorHandling.ExtractExceptionInfo(ex, string.Format("Failed downloading Facebook avatar file from [{0}] to [{1}]", sFbAvatarUrl, sAvatarPath)));
				    }

				    // Avatar failures are only logged, so login does not depend on the picture.
				    return true;
			    }
			    catch (WebException)
			    {
				    return false;
			    }
		    }
		    else
		    {
			    LogWriter.Debug("Can't fetch, no access token");
			    return false;
		    }
	    }

	    /// <summary>
	    /// Outcomes: any of the state, access_token or expires_in values missing, a state mismatch,
	    /// an unparsable expiry, or a failed profile fetch each give LoginSuccessful false. A
	    /// profile with no email clears the login and returns ErrorCode "MissingEmail". Otherwise
	    /// the login succeeds.
	    /// </summary>
	    internal FacebookLoginResult PerformLogin(string responseData)
        {
	      LogWriter.Debug("Performing Facebook Login from response data");

            var rparams = Utils.ParseQueryString(responseData, false);
            if(LogWriter.IsDebugEnabled)
            {
                // The token value is masked so it never reaches the debug log.
                foreach (var key in rparams.AllKeys)
                    LogWriter.Debug(string.Format("Key[{0}] Value[{1}]", Utils.URLDecode(key), key == "access_token" ? "***" : Utils.URLDecode(rparams[key])));
            }

            // Only state is URL-decoded; the token and expiry are used as received.
            var state = Utils.URLDecode(rparams["state"]);
            var accessToken = rparams["access_token"];
            var expires = rparams["expires_in"];

            LogWriter.Debug(string.Format("State[{0}] AccessToken[{1}] Expires[{2}]", state, accessToken != null ? "***" : null, expires));

            if (state != null && accessToken != null && expires != null)
            {
                if (state.Equals(GetAuthCodeRequestState()))
                {
                    LogWriter.Debug("SUCCESS AccessToken received Expires [" + expires + "]");

                    // Because of short-circuit evaluation, FetchBasicData runs only after the
                    // token has been registered, so BuildBasicDataUrl sees the new token.
                    if (RegisterAccessToken(accessToken, expires) && FetchBasicData())
                    {
                        LogWriter.Debug("Hello, " + GetUsersName());

                        if (string.IsNullOrEmpty(GetUsersEmailAddress()))
                        {
					    _emailPermsDeclinedByUser = true;
					    // ClearLogin drops the token and profile id, so IsLoggedIn and IsConnected
					    // become false, while the flag set above makes the next login URL ask for
					    // the email again.
					    ClearLogin();
                            return new FacebookLoginResult {LoginSuccessful = false, ErrorCode = "MissingEmail"};
                        }
                        _emailPermsDeclinedByUser = false;
				    return new FacebookLoginResult { LoginSuccessful = true };
                    }
                    LogWriter.Debug("Failed getting basic data");
                    return new FacebookLoginResult { LoginSuccessful = false };
                }
                LogWriter.Debug("Invalid AuthState[" + state + "] should be [" + GetAuthCodeRequestState() + "]");
                return new FacebookLoginResult { LoginSuccessful = false };
            }
            LogWriter.Debug("authState, accessToken or expires ARE NULL");
            return new FacebookLoginResult { LoginSuccessful = false };
        }

        /// <summary>
        /// Checks only that the three keys are present; the state and the values are checked later
        /// in PerformLogin.
        /// </summary>
        public bool LoginIsLikely(string responseData)
        {
            var rparams = Utils.ParseQueryString(responseData, false);
            return rparams.AllKeys.Contains("state") && 
                   rparams.AllKeys.Contains("access_token") && 
                   rparams.AllKeys.Contains("expires_in");
        }

        public void SaveState()
        {
            LogWriter.Debug("Saving Facebook state");
            // Nothing changed on the state is persisted until this is called.
            _dataAccessManager.SaveFacebookState(_facebookState);
        }
    }

    /// <summary>
    /// In this code ErrorCode is set only to "MissingEmail"; otherwise it stays null.
    /// </summary>
    internal class FacebookLoginResult
    {
        public bool LoginSuccessful { get; set; }

        public string ErrorCode { get; set; }
    }

}
