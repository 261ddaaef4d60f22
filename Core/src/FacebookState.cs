/*
 * Holds the persisted Facebook session: the access token and its expiry, profile id, name and
 * email, avatar file path, and when and by which profile the app was shared. Each field can be
 * read and written either through its property or through a Get/Set method, and both reach the
 * same backing field. Login status is derived rather than stored: IsConnected needs a profile id,
 * IsLoggedIn also needs an unexpired token, and HasExpiredToken is true when both are set but the
 * token is past its expiry.
 */
using System;

namespace Core
{
    [Serializable]
    public class FacebookState
    {
        private string _accessToken;
        private DateTime _accessTokenExpireTime;
        private string _profileId;
        private string _profileName;
        private string _profileEmail;
        private string _profileAvatar;
        /// <summary>
        /// DateTime.MinValue means never shared; ApplicationSharedRecently and
        /// ResetApplicationSharedState both rely on this value.
        /// </summary>
        private DateTime _applicationSharedDateTime = DateTime.MinValue;

	    private string _applicationSharedByProfileId;

	    public FacebookState()
        {
        }

        /// <summary>
        /// Email, avatar path and the shared fields keep their defaults here.
        /// </summary>
        public FacebookState(string accessToken, DateTime accessTokenExpireTime, string profileId,
                             string profileName)
        {
            _accessToken = accessToken;
            _accessTokenExpireTime = accessTokenExpireTime;
            _profileId = profileId;
            _profileName = profileName;
        }

	    public string AccessToken
	    {
		    get { return _accessToken; }
			set { _accessToken = value; }
	    }

	    public DateTime AccessTokenExpireTime
	    {
		    get { return _accessTokenExpireTime; }
			set { _accessTokenExpireTime = value; }
	    }

	    public string ProfileId
	    {
		    get { return _profileId; }
		    set { _profileId = value; }
	    }

	    public string ProfileName
	    {
		    get { return _profileName; }
		    set { _profileName = value; }
	    }

	    public string ProfileEmail
	    {
			get { return _profileEmail; }
			set { _profileEmail = value; }
	    }

	    public string ProfileAvatarPath
	    {
			get { return _profileAvatar; }
			set { _profileAvatar = value; }
	    }

	    public DateTime ApplicationSharedDateTime
	    {
			get { return _applicationSharedDateTime; }
			set { _applicationSharedDateTime = value; }
	    }

	    public string ApplicationSharedByProfileId
	    {
			get { return _applicationSharedByProfileId; }
			set { _applicationSharedByProfileId = value; }
	    }

	    public string GetAccessToken()
        {
            return _accessToken;
        }

        /// <summary>
        /// Stamps the current profile id with the time, so ApplicationSharedRecently stays true
        /// only while that same profile is loaded.
        /// </summary>
        public void SetApplicationShared()
        {
            _applicationSharedDateTime = DateTime.Now;
            _applicationSharedByProfileId = _profileId;
        }

        public void ResetApplicationSharedState()
        {
            _applicationSharedDateTime = DateTime.MinValue;
            _applicationSharedByProfileId = "";
        }

        public bool ApplicationSharedRecently()
        {
            // Shared by profile "A" while profile "B" is now loaded gives false; after a reset the
            // date is MinValue, so it also gives false.
            return !_applicationSharedDateTime.Equals(DateTime.MinValue) && _profileId == _applicationSharedByProfileId;
        }

        public void SetAccessToken(string accessToken)
        {
            _accessToken = accessToken;
        }

        public DateTime GetAccessTokenExpireTime()
        {
            return _accessTokenExpireTime;
        }

        public void SetAccessTokenExpireTime(DateTime accessTokenExpireTime)
        {
            _accessTokenExpireTime = accessTokenExpireTime;
        }

        public string GetProfileId()
        {
            return _profileId;
        }

        public void SetProfileId(string profileId)
        {
            _profileId = profileId;
        }

        public string GetProfileName()
        {
            return _profileName;
        }

	    public string GetProfileEmailAddress()
	    {
		    return _profileEmail;
	    }

		public void SetProfileName(string profileName)
        {
            _profileName = profileName;
        }

	    public void SetProfileEmail(string profileEmail)
	    {
		    _profileEmail = profileEmail;
	    }

	    private bool AccessTokenValid()
        {
            // The expiry is inclusive: a token is valid up to and including its expire time, and a
            // null token is never valid.
            return _accessToken != null && (DateTime.Now.CompareTo(_accessTokenExpireTime) <= 0);
        }

        public bool IsLoggedIn()
        {
            return IsConnected() && AccessTokenValid();
        }

        public bool IsConnected()
        {
            return _profileId != null;
        }

        public bool HasExpiredToken()
        {
            // Separates an expired session from no login: with a profile id, a token and an expiry
            // an hour ago this is true; with no token it is false.
            return _profileId != null && _accessToken != null && !AccessTokenValid();
        }

        /// <summary>
        /// The expiry is set to now, not MinValue; the email and the shared fields are left as they
        /// are.
        /// </summary>
        public void ClearLoggedInState()
        {
            _accessToken = null;
            _accessTokenExpireTime = DateTime.Now;
            _profileAvatar = null;
            _profileId = null;
            _profileName = null;
        }
    }
}
