/*
 * Describes an application instance by platform, version string, a random string and a creation
 * time in Unix seconds. The short constructor is for an instance that has no ID yet and stamps the
 * current time, while the long one restores every field from stored values. GetVersion parses the
 * version string when called, and ToString lists all five fields for logging.
 */
using System;

namespace APICommon
{
    /// <summary>
    /// A description of an Application Instance.
    /// This maps to an InstanceID.
    /// </summary>
    public class ApplicationInstanceEntity
    {
        public string ApplicationInstanceId { get; set; }
        public string Platform { get; set; }
        public string Version { get; set; }

        public string RandomString { get; set; }
        public int Epoch { get; set; }

        public ApplicationInstanceEntity(string platform, string version, string randomString)
        {
            // An ID not yet assigned reads as an empty string.
            this.ApplicationInstanceId = "";
            this.Platform = platform;
            this.Version = version;
            this.RandomString = randomString;
            // Whole seconds since the Unix epoch in UTC; the int cast drops the fraction, so 12.7
            // elapsed seconds becomes 12.
            this.Epoch = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        public ApplicationInstanceEntity(string applicationInstanceId, string platform, string version, string randomString, int epochTime)
        {
            this.ApplicationInstanceId = applicationInstanceId;
            this.Platform = platform;
            this.Version = version;
            this.RandomString = randomString;
            this.Epoch = epochTime;
        }

        public Version GetVersion()
        {
            // The Version string constructor throws on null or malformed text such as "1" or
            // "abc".
            return new Version(this.Version);
        }

        public override string ToString()
        {
            return "ApplicationInstanceId[" + this.ApplicationInstanceId + "] : Platform[" + this.Platform + "] : Version[" + this.Version + "] RandomString[" + this.RandomString + "] : Epoch[" + this.Epoch + "]";
        }
    }
}
