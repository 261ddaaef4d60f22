/*
 * Stores text under string keys as UTF-8 files on disk, one file per key, and treats a file as
 * stale once its creation time is older than a threshold in minutes. Construction fixes the folder
 * appPath/cache/<threshold>, creates it if needed and deletes the stale files already there. After
 * that, Put, Get and Remove each turn the key into a file name through BuildDataKey and
 * GetCacheLocation. Get skips stale files rather than deleting them. Put, Get and Remove pass
 * exceptions to the ErrorHandler instead of throwing, so callers see a miss or no effect.
 */
namespace Core
{
    using System;
    using System.IO;
    using log4net;
    using System.Reflection;
    using System.Text;
    using APICommon.Common;

    class DataCache
    {
        /// <summary>
        /// Root folder only; entries live in a subfolder named after the threshold, see
        /// GetCacheLocation.
        /// </summary>
        string sVirtualCacheLocation;
        ErrorHandler objErrorHandler;

        int iCacheExpirationThresholdInMinutes = 12*60; // 12 hours
        StringHelper objStringHelper;

        private static readonly ILog objLogging = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region "Constructors"
        public DataCache(string sAppPath)
        {
            this.InitialiseDataCache(sAppPath, 12 * 60);
        }

        public DataCache(string sAppPath, int iExpirationThresholdInMinutes)
        {
            this.InitialiseDataCache(sAppPath, iExpirationThresholdInMinutes);
        }

        /// <summary>
        /// Both constructors end here, so the threshold, folders and sweep are set up before any
        /// public call. A threshold of 0 makes nearly every file stale at once, since ages are
        /// compared with a strict greater-than.
        /// </summary>
        private void InitialiseDataCache(string sAppPath, int iNewCacheExpirationThresholdInMinutes)
        {
            this.objErrorHandler = new ErrorHandler(objLogging);

            this.objStringHelper = new StringHelper();

            this.sVirtualCacheLocation = Path.Combine(sAppPath, "cache");
            this.iCacheExpirationThresholdInMinutes = iNewCacheExpirationThresholdInMinutes;

            if (!Directory.Exists(this.sVirtualCacheLocation))
            {
                Directory.CreateDirectory(this.sVirtualCacheLocation);
            }

            objStringHelper.AddToken("http://", "_HTTP_");
            objStringHelper.AddToken(":", "_C_");
            objStringHelper.AddToken("/", "_FS_");

            // Runs once per instance and only over this threshold's subfolder; folders made with
            // other thresholds are left alone.
            this.RemoveExpiredCacheData();
        }
        #endregion

        /// <summary>
        /// Everything sits in one try, so a single exception, such as a file that cannot be
        /// deleted, ends the whole sweep and leaves the remaining files unchecked.
        /// </summary>
        private void RemoveExpiredCacheData()
        {
            try
            {
                DirectoryInfo objCacheData = new DirectoryInfo(this.GetCacheLocation());
                if (!objCacheData.Exists)
                {
                    objCacheData.Create();
                }

                FileInfo[] afiDataCacheFiles = objCacheData.GetFiles();
                foreach (FileInfo objDataCacheFile in afiDataCacheFiles)
                {
                    objLogging.Debug("Checking cache expiry for [" + objDataCacheFile.FullName + "]");
                    if (this.CacheDataExpired(objDataCacheFile.FullName))
                    {
                        objDataCacheFile.Delete();
                        objLogging.Debug("EXPIRED");
                    }
                    else
                    {
                        objLogging.Debug("NOT EXPIRED");
                    }
                }
            }
            catch (Exception objEx)
            {
                this.objErrorHandler.CaptureExceptionInfo(objEx);
            }
        }

        /// <summary>
        /// Example: with the 720 minute default and appPath C:\app, entries go in C:\app\cache\720,
        /// so instances with different thresholds never share files.
        /// </summary>
        private string GetCacheLocation()
        {
            return Path.Combine(this.sVirtualCacheLocation, "" + this.iCacheExpirationThresholdInMinutes.ToString());
        }

        private string BuildDataKey(string sKeySource)
        {
            sKeySource = sKeySource.Replace("http://", "");
            sKeySource = sKeySource.Replace("/", "");
            sKeySource = sKeySource.Replace("?", "");
            sKeySource = sKeySource.Replace("=", "");
            sKeySource = sKeySource.Replace(":", "");
            sKeySource = sKeySource.Replace("&", "");

            return objStringHelper.TokeniseString(sKeySource);
        }



        /// <summary>
        /// Age is measured from the file's creation time in local time. With a 720 minute
        /// threshold, a file aged exactly 720 minutes is still fresh and one aged 720.5 is stale. A
        /// missing file counts as stale.
        /// </summary>
        private bool CacheDataExpired(string sCacheFilePath)
        {
            // If the data file exists
            if (File.Exists(sCacheFilePath))
            {
                DateTime dtFileCreationTime = File.GetCreationTime(sCacheFilePath);
                TimeSpan tsAge = DateTime.Now - dtFileCreationTime;
                objLogging.Debug("DATA_AGE[" + tsAge.TotalMinutes + "]");
                if (tsAge.TotalMinutes > iCacheExpirationThresholdInMinutes)
                {
                    objLogging.Debug("EXPIRED");
                    return true;
                }
                else
                {
                    objLogging.Debug("STILL FRESH");
                    return false;
                }
            }

            // Cache not found?
            // expired by default
            return true;
        }

        /// <summary>
        /// A null key or an absent file does nothing; failures are logged, not thrown.
        /// </summary>
        public void RemoveCacheEntry(string sKeyToRemove)
        {
            if (sKeyToRemove != null)
            {
                try
                {
                    objLogging.Debug("REMOVING cached data for [" + sKeyToRemove + "]");
                    string sBuiltKey = this.BuildDataKey(sKeyToRemove);
                    string sDataCacheFileToGet = Path.Combine(this.GetCacheLocation(), sBuiltKey);

                    objLogging.Debug("From [" + sDataCacheFileToGet + "]");

                    if (File.Exists(sDataCacheFileToGet))
                    {
                        File.Delete(sDataCacheFileToGet);
                        objLogging.Debug("Cached data REMOVED");
                    }
                }
                catch (Exception objEx)
                {
                    this.objErrorHandler.CaptureExceptionInfo(objEx, "EXCEPTION raised trying to REMOVE cache data");
                }
            }
        }

        public string GetCachedData(string sKeyToGet)
        {
            if (sKeyToGet != null)
            {
                try
                {
                    objLogging.Debug("GETTING cached data for [" + sKeyToGet + "]");
                    string sBuiltKey = this.BuildDataKey(sKeyToGet);
                    string sDataCacheFileToGet = Path.Combine(this.GetCacheLocation(), sBuiltKey);

                    objLogging.Debug("From [" + sDataCacheFileToGet + "]");

                    // A stale file is left on disk and only yields null here; it goes at the next
                    // construction's sweep or when Put overwrites it.
                    if (File.Exists(sDataCacheFileToGet))
                    {
                        if (!this.CacheDataExpired(sDataCacheFileToGet))
                        {
                            string sFileContent = null;
                            using (FileStream objReadCache = new FileStream(sDataCacheFileToGet, FileMode.Open))
                            {
                                using (StreamReader objReader = new StreamReader(objReadCache, Encoding.UTF8))
                                {
                                    sFileContent = objReader.ReadToEnd();
                                }
                            }
                            objLogging.Debug("Returning CACHED data");
                            return sFileContent;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception objEx)
                {
                    this.objErrorHandler.CaptureExceptionInfo(objEx, "EXCEPTION raised trying to GET cache data");
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A null value is ignored, so null cannot be stored to mark a miss. A null key throws
        /// inside BuildDataKey and is caught below.
        /// </summary>
        public void PutCachedData(string sKeyToPut, string sDataToCache)
        {
            if (sDataToCache != null)
            {
                try
                {
                    objLogging.Debug("PUTTING cached data for [" + sKeyToPut + "]");

                    //Allocate a unqiue name to it
                    string sCacheLocation = this.GetCacheLocation();
                    string sBuiltKey = this.BuildDataKey(sKeyToPut);
                    string sDataCacheFileToPut = Path.Combine(sCacheLocation, sBuiltKey);

                    // FileMode.Create replaces any existing file for the same built key, so the
                    // last Put wins; the UTF-8 encoding matches the reader in GetCachedData.
                    using (FileStream objWriteCache = new FileStream(sDataCacheFileToPut, FileMode.Create))
                    {
                        using (StreamWriter objWriter = new StreamWriter(objWriteCache, Encoding.UTF8))
                        {
                            objWriter.Write(sDataToCache);
                        }
                    }
                }
                catch (Exception objEx)
                {
                    this.objErrorHandler.CaptureExceptionInfo(objEx, "Trying to PUT cache data");
                }
            }
        }
    }
}
