using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using log4net;

namespace APICommon.Common
{
    /// <summary>
    /// General helpers for URLs, files, cookies and the application report.
    /// </summary>
    public static class Utils
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string RandomStringCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// The extensions a downloaded cover image may have, in the order they are looked for.
        /// </summary>
        public static readonly string[] CoverArtExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

        /// <summary>
        /// Characters not allowed in a file name on any of the platforms the program runs on, so a
        /// preload made on one computer can be copied to another.
        /// </summary>
        private static readonly char[] UnsafeFileNameCharacters = Path.GetInvalidFileNameChars().Union("\\/:*?\"<>|".ToCharArray()).ToArray();

        /// <summary>
        /// The folder holding the logs, the database and the settings; set by the core at start-up.
        /// </summary>
        public static string ApplicationDataPath { get; set; }

        /// <summary>
        /// The folder the application report archive is written to; the temp folder when not set.
        /// </summary>
        public static string ApplicationReportLocation { get; set; }

        public static string URLEncode(string str)
        {
            return str == null ? null : Uri.EscapeDataString(str);
        }

        public static string URLDecode(string str)
        {
            return str == null ? null : Uri.UnescapeDataString(str);
        }

        /// <summary>
        /// Reads the parameters of a query string, of a fragment, or of a whole URL (both its query
        /// and its fragment). With decode the keys and values are URL-decoded, "+" counting as a
        /// space; without it they are kept as they appear.
        /// </summary>
        public static NameValueCollection ParseQueryString(string data, bool decode)
        {
            var result = new NameValueCollection();
            if (string.IsNullOrEmpty(data))
            {
                return result;
            }

            var parts = new List<string>();
            int query = data.IndexOf('?');
            int fragment = data.IndexOf('#');
            if (query < 0 && fragment < 0)
            {
                // A URL without either part has no parameters; anything else is the query itself.
                if (!data.Contains("://"))
                {
                    parts.Add(data);
                }
            }
            else
            {
                if (query >= 0 && (fragment < 0 || query < fragment))
                {
                    parts.Add(fragment >= 0 ? data.Substring(query + 1, fragment - query - 1) : data.Substring(query + 1));
                }
                if (fragment >= 0)
                {
                    parts.Add(data.Substring(fragment + 1));
                }
            }

            foreach (string part in parts)
            {
                foreach (string pair in part.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int equals = pair.IndexOf('=');
                    string key = equals >= 0 ? pair.Substring(0, equals) : pair;
                    string value = equals >= 0 ? pair.Substring(equals + 1) : "";
                    if (decode)
                    {
                        key = Uri.UnescapeDataString(key.Replace('+', ' '));
                        value = Uri.UnescapeDataString(value.Replace('+', ' '));
                    }
                    result.Add(key, value);
                }
            }

            return result;
        }

        public static URLStructure GetStructureFromURL(string url)
        {
            return new URLStructure(url);
        }

        /// <summary>
        /// Letters and digits drawn from a cryptographic generator, so the value can serve as a
        /// request state.
        /// </summary>
        public static string RandomString(int length)
        {
            var bytes = new byte[length];
            using (var generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(bytes);
            }

            var builder = new StringBuilder(length);
            foreach (byte b in bytes)
            {
                builder.Append(RandomStringCharacters[b % RandomStringCharacters.Length]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Creates the folder when missing; false when there is no path or it cannot be created.
        /// </summary>
        public static bool EnsureDirectoryExists(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return true;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed creating directory [" + path + "]"));
                return false;
            }
        }

        /// <summary>
        /// Cuts the file down to maxBytes; a shorter file is left as it is.
        /// </summary>
        public static void TruncateFile(string filePath, long maxBytes)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Write))
            {
                if (stream.Length > maxBytes)
                {
                    stream.SetLength(maxBytes);
                }
            }
        }

        /// <summary>
        /// A path in the preload folder named after the track, with the preview's extension (".mp3"
        /// when the URL shows none); a number is added when a file of that name exists already.
        /// </summary>
        public static string MakeUniqueSafePreloadPreviewFilepath(string preloadRoot, DLL_Track track, string previewUrl)
        {
            string extension = ".mp3";
            try
            {
                string urlExtension = Path.GetExtension(new Uri(previewUrl).AbsolutePath);
                if (!string.IsNullOrEmpty(urlExtension) && urlExtension.Length <= 5)
                {
                    extension = urlExtension.ToLowerInvariant();
                }
            }
            catch (Exception)
            {
                // Not a parseable URL: keep the default extension.
            }

            string name = MakeSafeFileName(track.Artist + " - " + track.Title);
            if (name.Length > 100)
            {
                name = name.Substring(0, 100);
            }

            string path = Path.Combine(preloadRoot, name + extension);
            int counter = 1;
            while (File.Exists(path))
            {
                path = Path.Combine(preloadRoot, name + " (" + counter + ")" + extension);
                counter++;
            }
            return path;
        }

        private static string MakeSafeFileName(string name)
        {
            var builder = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                builder.Append(UnsafeFileNameCharacters.Contains(c) ? '_' : c);
            }
            return builder.ToString().Trim().TrimEnd('.');
        }

        /// <summary>
        /// The file name after the last slash or backslash, so paths written on either kind of
        /// system are read alike.
        /// </summary>
        public static string GetJustNameFromFilepath(string filepath)
        {
            if (filepath == null)
            {
                return null;
            }
            int separator = filepath.LastIndexOfAny(new[] { '\\', '/' });
            return separator >= 0 ? filepath.Substring(separator + 1) : filepath;
        }

        /// <summary>
        /// The path of an existing file that is filepathWithoutExtension plus one of the cover art
        /// extensions, or null when there is none.
        /// </summary>
        public static string FindCoverArtFileUsingDifferentExtentions(string filepathWithoutExtension)
        {
            foreach (string extension in CoverArtExtensions)
            {
                string candidate = filepathWithoutExtension + extension;
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds the genre to the track unless it has it already (ignoring case).
        /// </summary>
        public static void AddGenreToTrack(DLL_Track track, string genre)
        {
            if (track == null || string.IsNullOrEmpty(genre))
            {
                return;
            }
            if (track.Genres == null)
            {
                track.Genres = new List<string>();
            }
            if (!track.Genres.Any(g => string.Equals(g, genre, StringComparison.OrdinalIgnoreCase)))
            {
                track.Genres.Add(genre);
            }
        }

        /// <summary>
        /// True when the price format is of the wanted kind: lossy is mp3, lossless is wav, and with
        /// includeStems the "stem-lossy" and "stem-lossless" formats count too. A price without a
        /// format, as some stores give, matches either kind.
        /// </summary>
        public static bool TrackFormatMatches(string format, bool lossless, bool includeStems)
        {
            if (string.IsNullOrEmpty(format))
            {
                return true;
            }

            string lower = format.ToLowerInvariant();
            if (lossless)
            {
                return lower.Contains("wav") || (includeStems && lower.Contains("stem-lossless"));
            }
            return lower.Contains("mp3") || (includeStems && lower.Contains("stem-lossy"));
        }

        /// <summary>
        /// Reads a browser cookie string ("a=1; b=2") into cookies without a domain. A pair the
        /// cookie class refuses is logged and left out.
        /// </summary>
        public static List<Cookie> CreateCookieListFromString(string cookies)
        {
            var result = new List<Cookie>();
            if (string.IsNullOrEmpty(cookies))
            {
                return result;
            }

            foreach (string pair in cookies.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = pair.Trim();
                int equals = trimmed.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }

                try
                {
                    result.Add(new Cookie(trimmed.Substring(0, equals).Trim(), trimmed.Substring(equals + 1).Trim()));
                }
                catch (CookieException e)
                {
                    LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(e, "Skipped cookie [" + trimmed.Substring(0, equals) + "]"));
                }
            }
            return result;
        }

        /// <summary>
        /// The exact date format of a text such as "2018-04-23" or "23-04-2018" whose parts are
        /// split by separator; null when the parts do not show one.
        /// </summary>
        public static string GetFormatFromDateString(string date, string separator)
        {
            if (string.IsNullOrEmpty(date))
            {
                return null;
            }

            string[] parts = date.Split(new[] { separator }, StringSplitOptions.None);
            if (parts.Length != 3)
            {
                return null;
            }
            if (parts[0].Length == 4)
            {
                return "yyyy" + separator + "MM" + separator + "dd";
            }
            if (parts[2].Length == 4)
            {
                return "dd" + separator + "MM" + separator + "yyyy";
            }
            if (parts[2].Length == 2)
            {
                return "dd" + separator + "MM" + separator + "yy";
            }
            return null;
        }

        public static T EnumFromString<T>(string value) where T : struct
        {
            return (T)Enum.Parse(typeof(T), value.Trim(), true);
        }

        /// <summary>
        /// The object's text for a log line; never throws.
        /// </summary>
        public static string SafeDumpObjectToString(object value)
        {
            if (value == null)
            {
                return "null";
            }
            try
            {
                return value.ToString();
            }
            catch (Exception e)
            {
                return "[" + value.GetType() + " " + ErrorHandler.ExtractExceptionInfo(e) + "]";
            }
        }

        /// <summary>
        /// Bytes in the folder and its subfolders; for a file, its length; 0 when neither exists.
        /// </summary>
        public static long CalculateFolderSize(string path)
        {
            if (File.Exists(path))
            {
                return new FileInfo(path).Length;
            }
            if (!Directory.Exists(path))
            {
                return 0;
            }
            return new DirectoryInfo(path).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        public static double ConvertBytesToMegabytes(long bytes)
        {
            return bytes / 1024d / 1024d;
        }

        /// <summary>
        /// Zips a description of the problem, the settings, the logs and the databases of the
        /// application data folder into ApplicationReportLocation. The proxy password is left out
        /// of the settings. Returns the archive's path, or null when it could not be made.
        /// </summary>
        public static string CreateApplicationReport(Exception exception, string reportName, string emailAddress, string description, DLL_Settings settings)
        {
            string stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            string workFolder = Path.Combine(Path.GetTempPath(), reportName + "_" + stamp + "_" + RandomString(6));
            string reportFolder = string.IsNullOrEmpty(ApplicationReportLocation) ? Path.GetTempPath() : ApplicationReportLocation;
            string archive = Path.Combine(reportFolder, reportName + "_" + stamp + ".zip");

            try
            {
                Directory.CreateDirectory(workFolder);

                var report = new StringBuilder();
                report.AppendLine("Report: " + reportName);
                report.AppendLine("Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
                report.AppendLine("Email: " + emailAddress);
                report.AppendLine("OS: " + Environment.OSVersion);
                report.AppendLine("CLR: " + Environment.Version);
                report.AppendLine("ApplicationInstanceId: " + (settings != null ? settings.ApplicationInstanceId : ""));
                report.AppendLine("Version: " + (settings != null ? settings.LastActiveVersion : ""));
                if (exception != null)
                {
                    report.AppendLine("Exception: " + ErrorHandler.ExtractExceptionInfo(exception));
                    report.AppendLine(exception.ToString());
                }
                report.AppendLine();
                report.AppendLine("Description:");
                report.AppendLine(description);
                File.WriteAllText(Path.Combine(workFolder, "Report.txt"), report.ToString(), Encoding.UTF8);

                if (settings != null)
                {
                    DLL_Settings copy = ObjectCopier.CloneViaXml(settings);
                    if (!string.IsNullOrEmpty(copy.ProxyPassword))
                    {
                        copy.ProxyPassword = "***";
                    }
                    File.WriteAllText(Path.Combine(workFolder, "Settings.xml"), SerializerHelper.SerializeToXml(copy), Encoding.UTF8);
                }

                if (!string.IsNullOrEmpty(ApplicationDataPath) && Directory.Exists(ApplicationDataPath))
                {
                    foreach (string database in Directory.GetFiles(ApplicationDataPath, "*.s3db"))
                    {
                        CopySharedFile(database, Path.Combine(workFolder, Path.GetFileName(database)));
                    }

                    string logs = Path.Combine(ApplicationDataPath, "logs");
                    if (Directory.Exists(logs))
                    {
                        string logsCopy = Path.Combine(workFolder, "logs");
                        Directory.CreateDirectory(logsCopy);
                        foreach (string log in Directory.GetFiles(logs))
                        {
                            CopySharedFile(log, Path.Combine(logsCopy, Path.GetFileName(log)));
                        }
                    }
                }

                Directory.CreateDirectory(reportFolder);
                if (File.Exists(archive))
                {
                    File.Delete(archive);
                }
                ZipFile.CreateFromDirectory(workFolder, archive);
                LogWriter.Info("Created application report [" + archive + "]");
                return archive;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed creating application report [" + archive + "]"));
                return null;
            }
            finally
            {
                try
                {
                    if (Directory.Exists(workFolder))
                    {
                        Directory.Delete(workFolder, true);
                    }
                }
                catch (Exception e)
                {
                    LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(e, "Failed removing [" + workFolder + "]"));
                }
            }
        }

        /// <summary>
        /// Copies a file that the logger or the database may hold open.
        /// </summary>
        private static void CopySharedFile(string source, string target)
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var output = new FileStream(target, FileMode.Create, FileAccess.Write))
            {
                input.CopyTo(output);
            }
        }

        /// <summary>
        /// POSTs the archive to the backend's ApplicationReport service, which answers a
        /// SendCrashReportResult as XML. A failed call comes back as an unsuccessful result.
        /// </summary>
        public static SendCrashReportResult SendApplicationReport(string archivePath)
        {
            string url = ApiUtils.RestServiceRootSecureUrl + "/ApplicationReport";
            try
            {
                byte[] body = File.ReadAllBytes(archivePath);
                var headers = new Dictionary<string, string>
                {
                    { "Content-Disposition", "attachment; filename=\"" + Path.GetFileName(archivePath) + "\"" }
                };
                RestResponse response = ApiUtils.SendRestRequest(url, "POST", body, "application/zip", headers);
                if (response.statusCode != HttpStatusCode.OK)
                {
                    LogWriter.Error("Application report [" + url + "] answered " + (int)response.statusCode + ": " + response.asString);
                    return new SendCrashReportResult { Successful = false, Message = "The report server answered " + (int)response.statusCode + " " + response.statusCode };
                }
                return SerializerHelper.DeserializeFromXml<SendCrashReportResult>(response.asString)
                       ?? new SendCrashReportResult { Successful = false, Message = "The report server gave no answer" };
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed sending application report [" + archivePath + "] to [" + url + "]"));
                return new SendCrashReportResult { Successful = false, Message = e.Message };
            }
        }
    }
}
