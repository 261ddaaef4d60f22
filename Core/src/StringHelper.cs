/*
 * Collects stand-alone text helpers for track, price, URL, date, cookie and file handling, plus a
 * per-instance token list that TokeniseString and DetokeniseString apply in opposite directions.
 * Several helpers chain into each other. ConvertStringToDate and ConvertStringToDateUsingFormat
 * try ConvertSpecialDateFormats first. ParsePriceDataFromString locates the number through
 * IndexOfFirstNumber and StringIsNumber. GetTrackID feeds RemoveOriginalMixSuffixFromTrackTitle
 * into HashString. The to-string and to-list pairs for genres, prices and sources share the
 * separator constants and escape markers, so each pair must change together to keep
 * round-tripping. Date and price parse failures are logged through the shared log4net logger and
 * turned into DateTime.MinValue or a partly filled result instead of propagating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using APICommon.Common;

namespace Core
{
    public class StringHelper
    {
        /// <summary>
        /// Logger named after the declaring type, found by reflection on the current method so no
        /// type name is hard-coded; the date, price, cookie and number-extraction helpers log
        /// through it.
        /// </summary>
        protected static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Genre lists use ',' between entries; GenresListToString writes a ',' inside a genre as
        /// the marker %GLSEP%, and GenresStringToList restores it.
        /// </summary>
        private const char GenresListSeparator = ',';
        /// <summary>
        /// Price records are separated by ',' and their fields by '|'. The source and price fields
        /// escape these as %PLPSEP% and %PLKVSEP%, so the split in PricesStringToList and
        /// LegacyPricesStringToList lines up with the join.
        /// </summary>
        private const char PricesListPairSeparator = ',';
        private const char PricesListKeyValueSeparator = '|';
        /// <summary>
        /// Source lists use the same two characters as price lists but their own markers, %SLPSEP%
        /// and %SLVPSEP%, so the two formats are escaped independently.
        /// </summary>
        private const char SourcesListPairSeparator = ',';
        private const char SourcesListKeyValueSeparator = '|';

        /// <summary>
        /// Per-instance ordered list of Token objects filled by AddToken. TokeniseString and
        /// DetokeniseString walk it from first to last, so the order tokens are added is the order
        /// their replacements run.
        /// </summary>
        private readonly ArrayList _tokensToSet = new ArrayList();
        /// <summary>
        /// One Random shared by every RandomString call, so successive calls continue a single
        /// sequence instead of each creating a new generator.
        /// </summary>
        private static readonly Random Random = new Random();

        public static string LargeStringDebugSnippet(string label, string largeString)
        {
            // Caps the snippet at 50 characters and shows a shorter string whole. For a
            // 120-character string labelled Body, the result is 'Body Length[120]
            // SnippetOf50[...]' with the first 50 characters inside the brackets; a 10-character
            // string gives SnippetOf10 with all of it. A null string throws on the Length read.
            var snippetLength = largeString.Length;
            if (snippetLength > 50)
            {
                snippetLength = 50;
            }

            return String.Format("{0} Length[{1}] SnippetOf{2}[{3}]", label, largeString.Length, snippetLength, largeString.Substring(0, snippetLength));
        }

        public static string AppendTimeStampToFileName(string fileName)
        {
            // Appends a dot and the local time as 14 digits (year, month, day, hour, minute,
            // second) after the whole name. So 'log.txt' gains a second extension rather than
            // having the stamp placed before '.txt'. Two calls within the same second yield the
            // same name.
            return fileName + "." + DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        public static string MakeCoverArtFilename(DLL_Track track)
        {
            // Artist, title and label are joined with no separator before MakeStringPathSafe
            // replaces spaces and encodes disallowed characters. Different splits of the same
            // letters across the three fields therefore give the same file name.
            return MakeStringPathSafe(track.Artist + track.Title + track.PublishingLabel);
        }

        public static String BuildTrackFormatFlagString(DLL_Track track)
        {
            // Builds 'track and stem' when both flags are set, 'track' or 'stem' when one is, and
            // an empty string when neither is, because String.Join of an empty list returns an
            // empty string.
            List<string> formats = new List<string>();
            if (track.AvailableAsTrack) formats.Add("track");
            if (track.AvailableAsStem) formats.Add("stem");

            return String.Join(" and ", formats);
        }

        /// <summary>
        /// Algorithm used to extract requested numbers. For now it is only used to extract numbers from the start of the given string value.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="how"></param>
        /// <returns></returns>
        public static string ExtractNumbersFromString(string value, string how)
        {
// ReSharper disable once SwitchStatementMissingSomeCases
            switch (how)
            {
                // Only 'from-start' is handled; any other value, including null, falls out of the
                // switch to the error log and the input comes back unchanged.
                case "from-start":
                    // The anchored pattern takes the leading run of digits: '123abc' gives '123'.
                    // 'abc123' has no match at the start, so match.Value is empty and the original
                    // string is returned.
                    var match = Regex.Match(value, @"^\d+");
                    if (string.IsNullOrEmpty(match.Value))
                    {
                        return value;
                    }
                    return match.Value;
            }
            LogWriter.Error("Unknown ExtractNumbersFromString how[" + how + "]");
            return value;
        }

        /// <summary>
        /// Give a regex the string the will be applied to the string and the replacement string the entire matched string will be replaced with.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="regex"></param>
        /// <param name="replacement"></param>
        /// <returns></returns>
        public static string ApplyRegexToString(string value, string regex, string replacement)
        {
            // Every match is replaced, not just the first, and the replacement may use .NET
            // substitutions such as $1 to reinsert captured groups. An invalid pattern throws
            // ArgumentException to the caller.
            return Regex.Replace(value, regex, replacement);
        }

        /// <summary>
        /// Applies a provided regular expression to a string, if a group is matched this is the string returned else null.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="regex"></param>
        /// <returns></returns>
        public static string ExtractFromStringUsingRegex(string value, string regex)
        {
            // When the pattern has at least one capturing group, Groups.Count exceeds one whether
            // or not the match succeeded, so the first group's value is returned; on a failed
            // match that value is an empty string, not null. Only a pattern without groups reaches
            // the Success check, which yields the whole match or null. Example: 'id=42' with
            // 'id=(\d+)' returns '42'.
            var match = Regex.Match(value, regex);
            if (match.Groups.Count > 1)
            {
                return match.Groups[1].Value;
            }
            return match.Success ? match.Value : null;
        }

        /// <summary>
        /// Given a query string as nmaed value pairs and a URL appends it to the end of the URL making sure ? and & etc are correct.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="queryParameters"></param>
        /// <returns></returns>
        public static string AddQueryParametersToUrl(string url, string queryParameters)
        {
            var returnUrl = url;
            // A null or empty query string, or a null URL, leaves the URL as passed in, so null
            // stays null.
            if (!string.IsNullOrEmpty(queryParameters) && url != null)
            {
                // Either the URL or the Query parameters needs to say they are the start of the parameters, not both.
                if (!returnUrl.EndsWith("?") && !queryParameters.StartsWith("?"))
                {
                    returnUrl += "?";
                }
                returnUrl += queryParameters;
            }
            return returnUrl;
        }

        public static string RandomString(int size)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < size; i++)
            {
                // NextDouble is in [0, 1), so 26 times it is in [0, 26); adding 65 and flooring
                // gives a code from 65 to 90, the range 'A' to 'Z'. For example, 0.5 gives 13 + 65
                // = 78, which is 'N'. A size of zero or less skips the loop and returns an empty
                // string.
                char @char = Convert.ToChar(Convert.ToInt32(Math.Floor((26*Random.NextDouble()) + 65)));
                builder.Append(@char);
            }
            return builder.ToString();
        }

        public static DateTime ConvertSpecialDateFormats(string dateString)
        {
// ReSharper disable once SwitchStatementMissingSomeCases
            switch (dateString.ToLower())
            {
                case "today": return DateTime.Today;
                case "yesterday": return DateTime.Today.AddDays(-1);
                case "2 days ago": return DateTime.Today.AddDays(-2);
                case "3 days ago": return (DateTime.Today).AddDays(-3);
                case "4 days ago": return (DateTime.Today).AddDays(-4);
                case "5 days ago": return (DateTime.Today).AddDays(-5);
                case "6 days ago": return (DateTime.Today).AddDays(-6);
                case "1 week ago": return (DateTime.Today).AddDays(-7);
                case "2 weeks ago": return (DateTime.Today).AddDays(-14);
                case "3 weeks ago": return (DateTime.Today).AddDays(-21);
                // Results are midnight of the local current day minus the offset. Month and year
                // offsets use AddMonths and AddYears, which clamp to the last day of a shorter
                // month, so one month before the 31st can land on the 28th, 29th or 30th.
                case "1 month ago": return (DateTime.Today).AddMonths(-1);
                case "2 months ago": return (DateTime.Today).AddMonths(-2);
                case "3 months ago": return (DateTime.Today).AddMonths(-3);
                case "4 months ago": return (DateTime.Today).AddMonths(-4);
                case "5 months ago": return (DateTime.Today).AddMonths(-5);
                case "6 months ago": return (DateTime.Today).AddMonths(-6);
                case "7 months ago": return (DateTime.Today).AddMonths(-7);
                case "8 months ago": return (DateTime.Today).AddMonths(-8);
                case "9 months ago": return (DateTime.Today).AddMonths(-9);
                case "10 months ago": return (DateTime.Today).AddMonths(-10);
                case "11 months ago": return (DateTime.Today).AddMonths(-11);
                case "12 months ago": return (DateTime.Today).AddMonths(-12);
                case "1 year ago": return (DateTime.Today).AddYears(-1);
            }
            // DateTime.MinValue is the no-match signal; ConvertStringToDate and
            // ConvertStringToDateUsingFormat only accept a result greater than it.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Converts a string provided in a information file to a DateTime.
        /// </summary>
        /// <param name="dateString"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static DateTime ConvertStringToDateUsingFormat(string dateString, string format)
        {
            // Null or empty input is logged as a warning and yields DateTime.MinValue, the same
            // value returned for a parse failure, so callers can't tell the two apart by the
            // result.
            if (!string.IsNullOrEmpty(dateString))
            {
                // Check for special date formats. 
                var specialDate = ConvertSpecialDateFormats(dateString);
                // Special phrases are tried first so that text like 'yesterday' never reaches
                // ParseExact, which would reject it for not matching the format.
                if (specialDate > DateTime.MinValue)
                {
                    return specialDate;
                }
                try
                {
                    // A null format provider makes ParseExact use the current culture, so month
                    // names and separators are read by that culture's rules. Text that doesn't
                    // match the format exactly throws FormatException, which the catch logs before
                    // falling through to DateTime.MinValue.
                    return DateTime.ParseExact(dateString, format, null);
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed parsing extracting Date from [" + dateString + "] using format [" + format + "]"));
                }
            }
            else
            {
                LogWriter.Warn("Failed parsing extracting Date using format from NullOrEmptyString");
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Tries several formats to extract a DateTime from the string.
        /// </summary>
        /// <param name="dateString"></param>
        /// <returns></returns>
        public static DateTime ConvertStringToDate(string dateString)
        {
            // Same flow as ConvertStringToDateUsingFormat but without a fixed pattern: special
            // phrases first, then the general parser, with DateTime.MinValue for empty or
            // unparseable input.
            if (!string.IsNullOrEmpty(dateString))
            {
                // Check for special date formats. 
                var specialDate = ConvertSpecialDateFormats(dateString);
                if (specialDate > DateTime.MinValue)
                {
                    return specialDate;
                }

                // Otherwise we try parsing using the DateTime parser.
                try
                {
                    // Invariant culture makes the accepted forms independent of the machine's
                    // regional settings, so slash dates are read month first and English month
                    // names are recognised everywhere.
                    return DateTime.Parse(dateString, CultureInfo.InvariantCulture);
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed parsing extracting Date from [" + dateString + "]"));
                }
            }
            else
            {
                LogWriter.Warn("Failed parsing extracting Date from NullOrEmptyString");
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Uses the domain to take an incomplete url (/sales/track.htm) and turn it into a full url (it http://www.beatport.com/sales/track.htm)
        /// </summary>
        /// <param name="url"></param>
        /// <param name="domain"></param>
        /// <returns></returns>
        public static string EnsureUrlHasDomain(string url, string domain)
        {
            if (!string.IsNullOrEmpty(url))
            {
                return url.IndexOf("http://", StringComparison.Ordinal) == -1 && url.IndexOf("https://", StringComparison.Ordinal) == -1 ? domain + url : url;
            }
            else
            {
                return url;
            }
        }

        /// <summary>
        /// Makes sure a url is fully qualified with a http protocol including double slash.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string EnsureUrlHasHttpProtocol(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                return url.IndexOf("http://", StringComparison.Ordinal) == -1 && url.IndexOf("https://", StringComparison.Ordinal) == -1 ? "http://" + url : url;
            }
            else
            {
                return url;
            }
        }

        public static string TruncateString(String stringToTruncate, Int32 size)
        {
            // Strings at or under the size come back unchanged; longer ones are cut to their first
            // size characters. A negative size fails this test for any string, and Math.Max turns
            // it into 0, giving an empty string. A null string throws.
            if (stringToTruncate.Length <= size)
            {
                return stringToTruncate;
            }
            return stringToTruncate.Substring(0, Math.Max(size, 0));
        }

        /// <summary>
        /// Given a path returns a path that doesn't clash with an existing file, adding a number to the end of the filename if needed.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string MakeFilepathSafe(string path)
        {
            // chop out the filename from the path.
            var directory = Path.GetDirectoryName(path) + Path.DirectorySeparatorChar;
            // Directory, bare name and extension are split apart so a counter can go between name
            // and extension. For 'dir/song.mp3' the candidates are 'dir/song.mp3', then
            // 'dir/song1.mp3', 'dir/song2.mp3' and so on.
            var filename = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);

            var fullDirAndFile = directory + filename;
            var safeFilepath = fullDirAndFile;

            // Add a number to the end of the filename if it clashes with another file.
            var fileNumber = "";
            // fileNumber starts empty, so the unnumbered name is checked first. It becomes '1' on
            // the first clash and is incremented by parsing and reformatting on each further
            // clash. The loop stops at the first name that doesn't exist, so with song.mp3 and
            // song1.mp3 present the result is song2.mp3. Only existence is checked; no file is
            // created.
            while (File.Exists(safeFilepath + fileNumber + extension))
            {
                if (!fileNumber.Equals(""))
                {
                    fileNumber = (int.Parse(fileNumber, CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    fileNumber = "1";
                }
            }
            safeFilepath = fullDirAndFile + fileNumber + extension;

            return safeFilepath;
        }

        /// <summary>
        /// Returns the value, or the text "NULL" when the value is null, so it can be safely dumped.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string SafeDumpString(string value)
        {
            return value ?? "NULL";
        }

        /// <summary>
        /// Extracts File Extention From an image Path to work out the image type.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string GetFileExtentionFromURL(string url)
        {
            var indexOfPoint = url.LastIndexOf(".", StringComparison.Ordinal);
            if (indexOfPoint > -1)
            {
                var fileExtentionUnchecked = url.Substring(indexOfPoint + 1);
                if (fileExtentionUnchecked.Length >= 2 &&
                    fileExtentionUnchecked.Length <= 4)
                {
                    return fileExtentionUnchecked;
                }
            }
            return "";
        }



        public static NameValueCollection GetNameValuePairsFromQueryString(string queryString)
        {
            var returnCollection = new NameValueCollection();
            // No URL decoding is done. Each '&' segment is split on every '=' and only the first
            // two parts are kept, so 'a=b=c' stores 'a' with 'b'. A segment with no '=', such as
            // 'flag', is dropped. Repeated keys are appended to the same entry by
            // NameValueCollection.Add.
            var pairs = queryString.Split('&');
            foreach (var pair in pairs)
            {
                var nvpair = pair.Split('=');
                if (nvpair.Length >= 2)
                {
                    returnCollection.Add(nvpair[0], nvpair[1]);
                }
            }
            return returnCollection;
        }

        public static string GetQueryStringFromNameValuePairs(NameValueCollection nameValuePairs)
        {
            var queryString = "";
            // Get joins multiple values for one key with commas, so a collection built from
            // 'a=1&a=2' is written back as 'a=1,2'. Keys and values are concatenated without
            // encoding, and '&' goes before every pair except the first.
            foreach (var key in nameValuePairs.AllKeys)
            {
                if (StringNotEmpty(queryString))
                {
                    queryString += "&";
                }
                queryString += key + "=" + nameValuePairs.Get(key);
            }
            return queryString;
        }

        public static NameValueCollection GetNameValuePairsFromQueryStringPartOfUrl(string url)
        {
            // Only a URL with exactly one '?' and text after it is parsed. No '?', a trailing '?',
            // or a second '?' gives an empty collection.
            var splitURLQueryString = url.Split('?');
            if (splitURLQueryString.Length == 2 &&
                StringNotEmpty(splitURLQueryString[1]))
            {
                return GetNameValuePairsFromQueryString(splitURLQueryString[1]);
            }
            return new NameValueCollection();
        }

        public static string URLEncode(string str)
        {
            // Null passes through as null instead of reaching EscapeDataString. That call
            // percent-encodes everything outside the unreserved set, so a space becomes %20 and
            // '&' becomes %26.
            return str == null ? null : Uri.EscapeDataString(str);
        }

        public static string URLDecode(string str)
        {
            // Reverses URLEncode. A '+' is left as '+' rather than turned into a space, since
            // UnescapeDataString only decodes percent sequences.
            return str == null ? null : Uri.UnescapeDataString(str);
        }

        /// <summary>
        /// Checks whether a media URL leads to a valid media preview type, such as .mp3 or .wav
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static bool MediaIsValidPreview(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                // The extension test runs on what URLStructure.GetBaseUrl returns and is
                // case-sensitive, so '.mp3' and '.wav' qualify but '.MP3' does not. Null or empty
                // input is false.
                var urlStructure = new URLStructure(url);
                if (urlStructure.GetBaseUrl().EndsWith(".mp3") ||
                    urlStructure.GetBaseUrl().EndsWith(".wav"))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool TrackNamesWithoutMixMatch(DLL_Track oTrackOne, DLL_Track oTrackTwo)
        {
            if (oTrackOne != null &&
                oTrackTwo != null)
            {
                // Both titles lose their trailing bracketed part before a trimmed, lower-cased
                // comparison, so 'Song (Original Mix)' and 'song (Club Mix)' count as the same.
                // Only titles are compared, not artists, and either track being null gives false.
                return StringsLooselyMatch(RemoveMixFromTrackName(oTrackOne.Title), RemoveMixFromTrackName(oTrackTwo.Title));
            }
            return false;
        }

        public static bool StringsLooselyMatch(string stringOne, string stringTwo)
        {
            // Two nulls count as equal and one null as unequal; otherwise surrounding whitespace
            // and letter case are ignored.
            if (stringOne == null &&
                stringTwo == null)
            {
                return true;
            }
            if (stringOne == null ||
                stringTwo == null)
            {
                return false;
            }
            return (stringOne.Trim().ToLower().Equals(stringTwo.Trim().ToLower()));
        }

        /// <summary>
        /// Provide a string of valid characters, this function will loop through the string provided and remove
        /// any characters that are not deemed valid.
        /// </summary>
        /// <param name="sourceString"></param>
        /// <param name="validCharacters"></param>
        /// <returns></returns>
        public static string RemoveInvalidCharactersFromString(string sourceString, string validCharacters)
        {
            var newString = "";
            // Characters are kept in their original order only if they appear in validCharacters.
            // The comparison is ordinal and so case-sensitive: 'a1-B' with valid 'ab1' gives 'a1'.
            for (var i = 0; i < sourceString.Length; i++)
            {
                if (validCharacters.IndexOf(sourceString.Substring(i, 1), StringComparison.Ordinal) > -1)
                {
                    newString += sourceString.Substring(i, 1);
                }
            }
            return newString;
        }

        /// <summary>
        /// Takes the full version name and removes the version/mix, so "Amazing (Original Mix)" becomes "Amazing".
        /// </summary>
        /// <param name="fullTrackName"></param>
        /// <returns></returns>
        public static string RemoveMixFromTrackName(string fullTrackName)
        {
            // Only the last '(' is used, and only when the title ends with ')'. So 'Song (A) Part
            // (Remix)' becomes 'Song (A) Part', while 'Song (Remix) Edit' is returned unchanged. A
            // null title throws.
            var indexOfBracket = fullTrackName.LastIndexOf("(", StringComparison.Ordinal);
            return indexOfBracket > -1 && fullTrackName.EndsWith(")") ? fullTrackName.Substring(0, indexOfBracket).Trim() : fullTrackName;
        }

        public static string RemoveOriginalMixSuffixFromTrackTitle(string title)
        {
            if (!string.IsNullOrEmpty(title))
            {
                // Only these five exact spellings are removed, wherever they appear. Other casings
                // such as '(ORIGINAL MIX)' remain, and the space before a removed suffix is left
                // in place. Null or empty titles are returned unchanged.
                title = title.Replace("(Original Mix)", "");
                title = title.Replace("(Original mix)", "");
                title = title.Replace("(original mix)", "");
                title = title.Replace("(Original)", "");
                title = title.Replace("(original)", "");
            }
            return title;
        }


        public static string GetTrackID(DLL_Track oTrack)
        {
            if (oTrack!=null)
            {
                // Title and artist are concatenated and lower-cased before the suffix removal, so
                // only the lower-case forms '(original mix)' and '(original)' can match there.
                var trackID = (oTrack.Title + oTrack.Artist).ToLower();

                // Remove version
                trackID = RemoveOriginalMixSuffixFromTrackTitle(trackID);

                // Remove any residuals
                trackID = trackID.Replace("recordings", "");
                // Label words, punctuation and spaces are stripped so trivially different
                // spellings give the same identifier. Title "Don't Stop" with artist 'A.B.'
                // lower-cases to "don't stopa.b." and reduces to 'dontstopab' before hashing.
                trackID = trackID.Replace("records", "");
                trackID = trackID.Replace(".", "");
                trackID = trackID.Replace(",", "");
                trackID = trackID.Replace("-", "");
                trackID = trackID.Replace("\\", "");
                trackID = trackID.Replace("/", "");
                trackID = trackID.Replace("\"", "");
                trackID = trackID.Replace("'", "");
                trackID = trackID.Replace(" ", "");
                // The cleaned text becomes a 32-character lowercase hex string, which is the value
                // returned; a null track gives an empty string instead.
                trackID = HashString(trackID);
                return trackID;
            }
            return "";
        }


        public static string HashString(string value)
        {
            var md5Hasher = new MD5CryptoServiceProvider();
            // ASCII encoding turns every non-ASCII character into '?', so strings differing only
            // in such characters, like 'café' and 'cafè', hash identically. The 16-byte MD5 digest
            // is written as two lowercase hex digits per byte, giving 32 characters.
            var data = System.Text.Encoding.ASCII.GetBytes(value);
            data = md5Hasher.ComputeHash(data);
            var returnString = "";
            for (var i = 0; i < data.Length; i++)
            {
                returnString += data[i].ToString("x2").ToLower();
            }
            return returnString;
        }

        public static string StripHTMLToPlainText(string sStringToStrip)
        {
            // Replace the BRs with CR
            sStringToStrip = (sStringToStrip.Replace("<br>", "\r"));
            // Line breaks become carriage returns before tags are stripped, because the tag regex
            // would otherwise delete them. Only the three exact lower-case forms are converted;
            // '<BR>' is removed by the regex with no break left behind.
            sStringToStrip = (sStringToStrip.Replace("<br/>", "\r"));
            sStringToStrip = (sStringToStrip.Replace("<br />", "\r"));

            // Removes everything from each '<' up to the next '>'.
            sStringToStrip = Regex.Replace(sStringToStrip, "<[^>]*>", string.Empty, RegexOptions.IgnoreCase);

            // Entities are decoded only after tag removal, so encoded markup such as '&lt;b&gt;'
            // survives as the visible text '<b>' instead of being stripped.
            sStringToStrip = (HttpUtility.HtmlDecode(sStringToStrip));
            return (sStringToStrip);
        }

        public static string TakeOutNameComma(string nameToChange)
        {
            // Swaps a 'Surname, Forename' name around the first comma: 'Smith, John' becomes 'John
            // Smith'. Later commas stay in the forename part, so 'A, B, C' gives 'B, C A'. A name
            // without a comma is returned unchanged.
            var indexOfComma = nameToChange.IndexOf(",", StringComparison.Ordinal);
            if (indexOfComma > -1)
            {
                var surname = nameToChange.Substring(0, indexOfComma);
                var forename = nameToChange.Substring(indexOfComma + 1, nameToChange.Length - (indexOfComma + 1));
                return forename.Trim() + " " + surname.Trim();
            }
            return nameToChange;
        }

        public static string DecodeHTMLEntities(string sStringToDecode)
        {
            // Double-escaped numeric entities like "&amp;#163;" are first reduced to "&#163;" so
            // the numeric replacements below can match them.
            if (sStringToDecode.Contains("&amp;#"))
            {
                // Only one level of '&amp;' is reduced here, and only before '#'. In the chain
                // below, '&amp;' is replaced after '&lt;', '&gt;' and '&quot;', so '&amp;lt;' ends
                // as the literal text '&lt;' rather than '<'.
                sStringToDecode = sStringToDecode.Replace("&amp;#", "&#");
            }

            // Brutefore String replacement... didnt find a better approach.
            return sStringToDecode
                .Replace("&nbsp;", " ")
                .Replace("&lt;", "<")
                .Replace("&gt;", ">")
                .Replace("&quot;", "\"")
                .Replace("&apos;", "'")
                .Replace("&amp;", "&")
                .Replace("&uuml;", "ü")
                .Replace("&Uuml;", "Ü")
                .Replace("&#60;", "<")
                .Replace("&#060;", "<")
                .Replace("&#62;", ">")
                .Replace("&#062;", ">")
                .Replace("&#x24;", "$")
                .Replace("&#34;", "\"")
                .Replace("&#034;", "\"")
                .Replace("&#39;", "'")
                .Replace("&#039;", "'")
                .Replace("&#38;", "&")
                .Replace("&#038;", "&")
                .Replace("&cent;", "¢")
                .Replace("&pound;", "£")
                .Replace("&#163;", "£")
                .Replace("&yen;", "¥")
                .Replace("&#165;", "¥")
                .Replace("&euro;", "€")
                .Replace("&#8364;", "€")
                .Replace("&#x20AC;", "€")
                .Replace("&copy;", "©")
                .Replace("&reg;", "®")
                .Replace("&trade;", "™")
                .Replace("&acirc;", "â")
                .Replace("&eacute;", "é")
                .Replace("&laquo;", "«");
        }

        public void AddToken(string sNewTokenKey, string sNewTokenValue)
        {
            // Tokens are appended, never replaced, so adding the same key twice keeps both entries
            // and both run in TokeniseString and DetokeniseString.
            _tokensToSet.Add(new Token(sNewTokenKey, sNewTokenValue));
        }

        /// <summary>
        /// Replaces a string value with a token value, so any instace of something specified for replacement is replaced.
        /// This prevents the system from breaking downstream using query strings and name value collections for example
        /// </summary>
        /// <param name="sStringToTokenise"></param>
        /// <returns></returns>
        public string TokeniseString(string sStringToTokenise)
        {
            // Each token's TokenValue text is replaced by its TokenName, in insertion order, so a
            // later token also sees text produced by earlier ones. With no tokens the input is
            // returned unchanged.
            var sTokenisedString = sStringToTokenise;
            var enTokens = _tokensToSet.GetEnumerator();
            while (enTokens.MoveNext())
            {
                if (enTokens.Current != null)
                {
                    var tTempToken = (Token)(enTokens.Current);
                    sTokenisedString = sTokenisedString.Replace(tTempToken.TokenValue, tTempToken.TokenName);
                }
            }
            return (sTokenisedString);
        }

        /// <summary>
        /// Decapitalise any string and make its start, or the start of each word, have a capital letter.
        /// </summary>
        /// <param name="stringToCapitalise"></param>
        /// <param name="onlyFirst"></param>
        /// <returns></returns>
        public static string Capitalise(string stringToCapitalise, bool onlyFirst = false)
        {
            if (stringToCapitalise != null)
            {
                // Works on a char array so single characters can be changed in place; an empty
                // string comes back empty.
                var capitalisedString = stringToCapitalise.ToCharArray();
                if (capitalisedString.Length >= 1)
                {
                    // The first character is upper-cased even when onlyFirst is set; with
                    // onlyFirst, the rest is left exactly as given.
                    if (char.IsLower(capitalisedString[0]))
                    {
                        capitalisedString[0] = char.ToUpper(capitalisedString[0]);
                    }
                }
                if (!onlyFirst)
                {
                    for (var i = 1; i < capitalisedString.Length; i++)
                    {
                        // A character following a space, '(' or apostrophe is upper-cased, and
                        // every other character is lower-cased. So "hELLO o'neil (live)" becomes
                        // "Hello O'Neil (Live)". Hyphens don't start a new word, so 'jean-luc'
                        // gives 'Jean-luc'.
                        if (capitalisedString[i - 1] == ' ' ||
                            capitalisedString[i - 1] == '(' ||
                            capitalisedString[i - 1] == '\'')
                        {
                            if (char.IsLower(capitalisedString[i]))
                            {
                                capitalisedString[i] = char.ToUpper(capitalisedString[i]);
                            }
                        }
                        else
                        {
                            if (char.IsUpper(capitalisedString[i]))
                            {
                                capitalisedString[i] = char.ToLower(capitalisedString[i]);
                            }
                        }
                    }
                }
                return new string(capitalisedString);
            }
            return null;
        }

        /// <summary>
        /// Replaces a tokenised string back to its real value
        /// </summary>
        /// <param name="sStringToDeTokenise"></param>
        /// <returns></returns>
        public string DetokeniseString(string sStringToDeTokenise)
        {
            var sDeTokenisedString = sStringToDeTokenise;
            var enTokens = _tokensToSet.GetEnumerator();
            while (enTokens.MoveNext())
            {
                if (enTokens.Current != null)
                {
                    var tTempToken = (Token)(enTokens.Current);
                    // Applies the tokens in the same insertion order as TokeniseString, not
                    // reversed, turning each TokenName back into its TokenValue.
                    sDeTokenisedString = sDeTokenisedString.Replace(tTempToken.TokenName, tTempToken.TokenValue);
                }
            }
            return (sDeTokenisedString);
        }

        /// <summary>
        /// Clears all tokens stored in the StringHealper to translate strings with.
        /// </summary>
        public void ClearTokens()
        {
            // Empties this instance's token list, after which TokeniseString and DetokeniseString
            // return their input unchanged.
            _tokensToSet.Clear();
        }

        /// <summary>
        /// Takes a string that is typically 
        /// scraped from a webpage and tries to extract a price and currency traits from it.
        /// </summary>
        /// <param name="priceString"></param>
        /// <returns></returns>
        public static PriceData ParsePriceDataFromString(string priceString)
        {
            // Just because "album only" represents a zero does not mean that we want these
            // as zero tracks. We will eventually just not count the zero price tracks.
            if (!(string.IsNullOrEmpty(priceString) ||
                priceString.ToLower().Trim().Equals("album only") ||
                priceString.ToLower().Trim().Equals("name your price")))
            {
                // The loop below relies on Price reading -1 until a number is stored in it; that
                // value decides whether an element is still tried as a price.
                var priceElement = new PriceData();

                LogWriter.Debug("Parsing price data from [" + priceString + "]");

                // Wipe out the bits we want to make sure are not same across all valid encodings.
                priceString = priceString.Replace("&pound;", "£");
                // Entities for pound, euro, dollar and yen are mapped to their symbols, so the
                // currency indicator reads the same whichever encoding the page used.
                priceString = priceString.Replace("&#163;", "£");
                
                priceString = priceString.Replace("&euro;", "€");
                priceString = priceString.Replace("&#128;", "€");
                priceString = priceString.Replace("&#8364;", "€");
                
                priceString = priceString.Replace("&#x24;", "$");
                priceString = priceString.Replace("&#36;", "$");

                priceString = priceString.Replace("&yen;", "¥");
                priceString = priceString.Replace("&#165;", "¥");
                
                // '&nbsp;' is removed without leaving a space. A raw non-breaking space character
                // is instead turned into an ordinary space after trimming, so only the latter
                // still splits the string below.
                priceString = priceString.Replace("&nbsp;", "");

                // Trim spaces that are not spaces.
                priceString = priceString.Trim();
                priceString = priceString.Replace('\u00A0', ' ');

                // If a comma is used as a fraction indicator, YEUCH!), when we don't have a decimal point, we should replace the comma with it.
                if (priceString.IndexOf(",", StringComparison.Ordinal) > -1)
                {
                    // A comma becomes the decimal point when the string has no '.', and is dropped
                    // as a thousands separator when it does: '£1,99' becomes '£1.99', while
                    // '1,234.50' becomes '1234.50'.
                    priceString = priceString.Replace(",", (priceString.IndexOf(".", StringComparison.Ordinal)==-1 ? "." : ""));
                }

                LogWriter.Debug("HTML, comma and spaces cleaned [" + priceString + "]");

                // Assume a number then a currency indicator, separate into distinct parts.
                var firstNumberPosition = IndexOfFirstNumber(priceString);
                // A space is inserted before the first digit when something other than a space
                // precedes it, so '£1.99' becomes '£ 1.99' and splits into a currency part and a
                // number part. When the number comes first (position 0) or no digit is found (-1),
                // the string is left as is.
                if (firstNumberPosition > 0 && !priceString.Substring(firstNumberPosition-1, 1).Equals(" "))
                {
                    priceString = priceString.Substring(0, firstNumberPosition) + " " + priceString.Substring(firstNumberPosition);
                }

                LogWriter.Debug("Currency indicator and price separated [" + priceString + "]");

                // Splitting on single spaces means two adjacent spaces produce an empty element,
                // which goes through the same checks as any other element.
                var exploded = priceString.Split(' ');

                foreach (var element in exploded)
                {
                    LogWriter.Debug("Analysing element [" + element + "]");

                    var @double = false;
                    // Until a price is stored, an element is tried as a price if it is longer than
                    // one character, or if it is a single character that parses as a number; a
                    // lone symbol such as '£' is skipped. Longer non-numbers such as 'USD' still
                    // reach double.Parse, which throws; the catch logs this and Price stays -1.
                    if (priceElement.Price.Equals(-1))
                    {
                        double value;
                        if (element.Length != 1 ||
                            double.TryParse(element, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                        {
                            @double = true;

                            try
                            {
                                priceElement.Price = double.Parse(element, CultureInfo.InvariantCulture);
                                LogWriter.Debug("Extracted as price element [" + priceElement.Price + "]");
                            } 
                            catch (Exception e)
                            {
                                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed parsing Double for price from [" + element + "]"));
                            }
                        }
                    }
                    // An element becomes the currency indicator when it wasn't tried as a price,
                    // or when the price is still unset after trying. Each qualifying element
                    // overwrites the previous one, so the last wins. For 'USD 5', 'USD' fails to
                    // parse and is stored as currency, then '5' parses and sets Price to 5.
                    if (!@double || priceElement.Price.Equals(-1))
                    {
                        priceElement.CurrencyIndicator = element.Trim();
                        LogWriter.Debug("Extracted as currency indicator element [" + priceElement.CurrencyIndicator + "]");
                    }
                }

                // For '£1,99' the steps above give '£ 1.99', so '£' becomes the currency indicator
                // and 1.99 the price.
                return priceElement;
            }
            // Empty text and the two phrases tested at the top skip parsing and return a PriceData
            // built from 0 and two empty strings.
            return new PriceData(0, "", "");
        }

        public static int IndexOfFirstNumber(string stringToSearch)
        {
            // Tests each character alone with StringIsNumber and returns the index of the first
            // one that parses, or -1 if none does: '£1.99' gives 1.
            for (int i = 0; i < stringToSearch.Length; i++)
            {
                if (StringIsNumber(stringToSearch.Substring(i, 1)))
                {
                    return i;
                }
            }
            return -1;
        }

        public static bool StringIsNumber(string stringToTest)
        {
            // double.TryParse without a culture argument uses the current culture and its default
            // number style, so the result depends on that culture; the parsed value is discarded.
            return double.TryParse(stringToTest, out _);
        }

        /// <summary>
        /// A Safe string to int value converter.
        /// </summary>
        /// <param name="stringToConvert"></param>
        /// <returns>The converted int, or 0 if parsing fails</returns>
        public static int StringToInt(string stringToConvert)
        {
            // TryParse leaves value at 0 for null, non-numeric or out-of-range input. So '12'
            // gives 12, while '12.5' or 'abc' give 0, which looks the same as a real zero.
            int.TryParse(stringToConvert, out var value);
            return value;
        }
        
        public static bool StringNotEmpty(string stringToTest)
        {
            // Only null and the empty string count as empty; whitespace such as ' ' does not.
            return (stringToTest != null && !stringToTest.Equals(""));
        }

        public static string LoadFileIntoString(string filePath)
        {
            var sFileContents = "";
            // A missing file gives an empty string rather than an exception. StreamReader detects
            // a byte order mark and otherwise reads UTF-8.
            if (File.Exists(filePath))
            {
                var sr = new StreamReader(filePath);
                sFileContents = sr.ReadToEnd();
                sr.Close();
            }
            return (sFileContents);
        }

        public static void SaveStringIntoFile(string filePath, string stringToSave)
        {
            // Creates the file or overwrites it entirely; the directory must already exist.
            File.WriteAllText(filePath, stringToSave);
        }

        public static string MakeStringPathSafe(string stringToCheck)
        {
            if (stringToCheck != null)
            {
                var safeString = "";

                // * Remove spaces.
                stringToCheck = stringToCheck.Replace(" ", "_");

                // * If we have a very long string we need to reduce it as windows doesn't seem to support
                //   long path names, it causes an Invalid URI when it goes above 260 length which was odd!
                //   (256 worked as a length so i made the max length 200)
                if (stringToCheck.Length > 200)
                {
                    // Strings over 200 characters after space replacement have their first 100
                    // characters replaced by the hex form of their hash code, which is at most 8
                    // digits. So a 250-character input shrinks to at most 158 characters. This
                    // runs before character encoding, which can lengthen the result again.
                    var hash = string.Format("{0:X}", stringToCheck.Substring(0, 100).GetHashCode());
                    stringToCheck = hash + stringToCheck.Substring(100);
                }

                // Characters outside letters, digits, '(', ')', '_', '-' and '.' are replaced by
                // the decimal values of their UTF-8 bytes written back to back. '&' (byte 38)
                // makes 'a&b' into 'a38b', and 'é' (bytes 195 and 169) becomes '195169'. Because
                // the byte values run together, the output can't be decoded back.
                var validStringCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789()_-.";
                for (int i = 0; i < stringToCheck.Length; i++)
                {
                    var character = stringToCheck.Substring(i, 1);
                    if (validStringCharacters.IndexOf(character, StringComparison.Ordinal) == -1)
                    {
                        var bytes = Encoding.UTF8.GetBytes(character);
                        foreach (var t in bytes)
                        {
                            safeString += t.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                    else
                    {
                        safeString += character;
                    }
                }
                return safeString;
            }
            return null;
        }

        /// <summary>
        /// Applies the same transformation as MakeStringPathSafe as a separate copy, so changes to
        /// the allowed characters or the 200-character rule must be made in both; it then ensures a
        /// '.mp3' ending.
        /// </summary>
        public static string MakeMp3StringPathSafe(string stringToCheck)
        {
            if (stringToCheck != null)
            {
                var safeString = "";

                // * Remove spaces.
                stringToCheck = stringToCheck.Replace(" ", "_");

                // * If we have a very long string we need to reduce it as windows doesn't seem to support
                //   long path names, it causes an Invalid URI when it goes above 260, (256 works).
                if (stringToCheck.Length > 200)
                {
                    var hash = string.Format("{0:X}", stringToCheck.Substring(0, 100).GetHashCode());
                    stringToCheck = hash + stringToCheck.Substring(100);
                }

                var validStringCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789()_-.";
                for (var i = 0; i < stringToCheck.Length; i++)
                {
                    var character = stringToCheck.Substring(i, 1);
                    if (validStringCharacters.IndexOf(character, StringComparison.Ordinal) == -1)
                    {
                        var bytes = Encoding.UTF8.GetBytes(character);
                        foreach (var t in bytes)
                        {
                            safeString += t.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                    else
                    {
                        safeString += character;
                    }
                }
                // The check is case-sensitive, so a name ending '.MP3' gains a second extension
                // and ends '.MP3.mp3'.
                if (!safeString.EndsWith(".mp3"))
                {
                    safeString += ".mp3";

                }
                return safeString;
            }
            return null;
        }

        /// <summary>
        /// If a string contains positive indicators it is true, otherwise its false.
        /// </summary>
        /// <param name="stringToCheck"></param>
        /// <returns></returns>
        public static bool ToBoolean(string stringToCheck)
        {
            // Only 'true' and 'yes', in any letter case, count as true; '1', 'on', null and padded
            // text such as ' yes' give false.
            return (stringToCheck != null && (stringToCheck.ToLower().Equals("true") || stringToCheck.ToLower().Equals("yes")));
        }

        public static Version ConvertVersionString(string versionString)
        {
            var version = new Version(versionString);
            return version;
        }

        public static string GenresListToString(List<String> genresList)
        {
            var sReturnString = "";
            if (genresList != null)
            {
                // Null entries are skipped. The separator is added only once the result is
                // non-empty, so empty genres at the start leave no trace: ['', 'House'] gives
                // 'House'. Commas inside a genre become %GLSEP%, so ['Drum, Bass', 'House'] gives
                // 'Drum%GLSEP% Bass,House'.
                for (var i = 0; i < genresList.Count; i++)
                {
                    if (genresList[i] != null)
                    {
                        if (!String.IsNullOrEmpty(sReturnString))
                        {
                            sReturnString += GenresListSeparator;
                        }
                        sReturnString += genresList[i].Replace(GenresListSeparator.ToString(CultureInfo.InvariantCulture), "%GLSEP%");
                    }
                }
            }
            return sReturnString;
        }

        public static string StringListToString(List<String> stringList, String separator)
        {
            var sReturnString = "";
            if (stringList != null)
            {
                // Same joining rule as GenresListToString but without escaping, so an entry
                // containing the separator can't be told apart from two entries.
                for (var i = 0; i < stringList.Count; i++)
                {
                    if (stringList[i] != null)
                    {
                        if (!String.IsNullOrEmpty(sReturnString))
                        {
                            sReturnString += separator;
                        }
                        sReturnString += stringList[i];
                    }
                }
            }
            return sReturnString;
        }

        public static string StringArrayToString(String[] stringList, String separator)
        {
            var sReturnString = "";
            // Unlike StringListToString, a separator goes between every pair of positions, so null
            // or empty entries still appear as empty slots: ['a', null, 'b'] with ',' gives
            // 'a,,b'. A null array throws.
            for (var i = 0; i < stringList.Length; i++)
            {
                if (i > 0)
                {
                    sReturnString += separator;
                }
                sReturnString += stringList[i];
            }
            return sReturnString;
        }

        public static string DumpCookieToString(Cookie cookie)
        {
            return ("CookieName[" + cookie.Name + "] CookiePath[" + cookie.Path + "] CookieValue[" + cookie.Value + "] CookieDomain[" + cookie.Domain + "]");
        }

        public static Cookie[] GetCookiesFromString(string path, string domain, string cookiesString)
        {
            // Logs only the string's length, with null counted as 0, not its content.
            LogWriter.Debug(String.Format("Getting cookies from CookieString Path[{0}] Domain[{1}] CookiesStringLength[{2}]", path, domain, cookiesString == null ? 0 : cookiesString.Length));
            var targetCookies = new List<Cookie>();
            if (!String.IsNullOrEmpty(cookiesString))
            {
                // The string is split on ';' and each part on '='; only parts with exactly one '='
                // are kept. A value containing '=', such as padded base64, splits into three or
                // more parts and is skipped with a debug message. Names and values are trimmed, so
                // 'a=1; b=2' yields cookies 'a' and 'b' sharing the given path and domain.
                var individualCookieStrings = cookiesString.Split(';');
                foreach (var individualCookieString in individualCookieStrings)
                {
                    LogWriter.Debug(String.Format("Extracting cookie from CookieString Length[{0}]", individualCookieString.Length));
                    var ics = individualCookieString.Split('=');
                    if (ics.Length == 2)
                    {
                        var name = ics[0].Trim();
                        var val = ics[1].Trim();
                        var cookie = new Cookie(name, val, path, domain);
                        targetCookies.Add(cookie);

                        LogWriter.Debug(String.Format("Cookie Created [{0}]", cookie.Name));
                    }
                    else
                    {
                        LogWriter.Debug(String.Format("Cookie elements not a pair, Count[{0}]", ics.Length));
                    }
                }
            }
            return targetCookies.ToArray();
        }

        public static string DumpNameValueCollectionToString(NameValueCollection nameValueCollection)
        {
            var returnString = "";
            for (var i = 0; i < nameValueCollection.Count; i++)
            {
                var key = nameValueCollection.GetKey(i);
                // GetValues returns every value stored under a key, so a key with two values
                // produces two space-separated 'Key[...] Value[...]' entries.
                var values = nameValueCollection.GetValues(key);
                if (values != null && values.Length > 0)
                {
                    foreach (var value in values)
                    {
                        if (returnString.Length > 0)
                        {
                            returnString += " ";
                        }
                        returnString += "Key[" + key + "] Value[" + value + "]";
                    }
                }
            }
            return returnString;
        }

        public static string DumpCookieContainerToString(CookieContainer cookieContainer, string path)
        {
            var returnString = "";
            // path must be an absolute URI, since new Uri throws UriFormatException for a relative
            // one; only cookies the container would send to that URI are listed.
            var cookies = cookieContainer.GetCookies(new Uri(path));
            foreach (Cookie cookie in cookies)
            {
                if (returnString.Length > 0)
                {
                    returnString += " ";
                }
                returnString += "Name[" + cookie.Name + "] Value[" + cookie.Value + "] Domain[" + cookie.Domain + "]";
            }
            return returnString;
        }

        public static List<string> GenresStringToList(string genresString)
        {
            // Reverses GenresListToString by splitting on ',' and restoring %GLSEP% to ','. Null
            // or empty gives an empty list, and 'Drum%GLSEP% Bass,House' gives 'Drum, Bass' and
            // 'House'. Entries are not trimmed.
            if (genresString != null && !genresString.Equals(""))
            {
                var returnList = new List<string>();
                var list = genresString.Split(GenresListSeparator);
                foreach (var genre in list)
                {
                    returnList.Add(genre.Replace("%GLSEP%", GenresListSeparator.ToString(CultureInfo.InvariantCulture)));
                }
                return returnList;
            }
            return new List<string>();
        }

        public static string PricesListToString(List<DLL_TrackPrice> pricesList)
        {
            var sReturnString = "";
            for (var i = 0; i < pricesList.Count; i++)
            {
                if (i > 0)
                {
                    sReturnString += PricesListPairSeparator;
                }
                // Each record is Source|Currency|Price|Format|CatNumber, with Price in invariant
                // culture. Source 'shop', Currency 'GBP', Price 1.99, Format 'mp3' and CatNumber
                // 'C1' give 'shop|GBP|1.99|mp3|C1'. Only Source and Price are escaped, so
                // Currency, Format and CatNumber must not contain ',' or '|' for
                // PricesStringToList to split the record correctly.
                sReturnString += pricesList[i].Source.Replace(PricesListPairSeparator.ToString(CultureInfo.InvariantCulture), "%PLPSEP%").Replace(PricesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture), "%PLKVSEP%")
                              + PricesListKeyValueSeparator
                              + pricesList[i].Currency
                              + PricesListKeyValueSeparator
                              + pricesList[i].Price.ToString(CultureInfo.InvariantCulture).Replace(PricesListPairSeparator.ToString(CultureInfo.InvariantCulture), "%PLPSEP%").Replace(PricesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture), "%PLKVSEP%")
                              + PricesListKeyValueSeparator
                              + pricesList[i].Format
                              + PricesListKeyValueSeparator
                              + pricesList[i].CatNumber;
            }
            return sReturnString;
        }

        public static List<DLL_TrackPrice> PricesStringToList(string pricesString)
        {
            var returnList = new List<DLL_TrackPrice>();
            if (pricesString != null && !pricesString.Equals(""))
            {
                // Records are split on ',' and fields on '|' before the markers are turned back
                // into ',' and '|', so escaped separators never affect the split.
                var list = new List<String>(pricesString.Split(PricesListPairSeparator));
                foreach (var s in list)
                {
                    // Could have 4 or 5 elements, backwards compability this is all.
                    var trackPriceElements = s.Split(PricesListKeyValueSeparator);
                    // A five-field record uses the five-argument constructor; anything else uses
                    // only the first three fields, so a four-field record loses its fourth. Fewer
                    // than three fields throws IndexOutOfRangeException, and a non-numeric price
                    // makes Double.Parse throw FormatException; neither is caught.
                    if (trackPriceElements.Length == 5)
                    {
                        returnList.Add(new DLL_TrackPrice(
                            trackPriceElements[0].Replace("%PLPSEP%",
                                PricesListPairSeparator.ToString(CultureInfo.InvariantCulture))
                                .Replace("%PLKVSEP%",
                                    PricesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture)),
                            trackPriceElements[1].Replace("%PLPSEP%",
                                PricesListPairSeparator.ToString(CultureInfo.InvariantCulture))
                                .Replace("%PLKVSEP%",
                                    PricesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture)),
                            Double.Parse(trackPriceElements[2].Replace("%PLPSEP%",
                                PricesListPairSeparator.ToString(CultureInfo.InvariantCulture))
                                .Replace("%PLKVSEP%",
                                    PricesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture)),
                                CultureInfo.InvariantCulture),
                            trackPriceElements[3].Replace("%PLPSEP%",
                                PricesListPairSeparator.ToString(CultureInfo.InvariantCulture))
                                .Replace("%PLKVSEP%",
                                    PricesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture)),
                            trackPriceElements[4].Replace("%PLPSEP%",
                                PricesListPairSeparator.ToString(CultureInfo.InvariantCulture))
                                .Replace("%PLKVSEP%",
                                    PricesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture))));
                    }
                    else
                    {
                        returnList.Add(new DLL_TrackPrice(
                            trackPriceElements[0].Replace("%PLPSEP%",
                                PricesListPairSeparator.ToString(CultureInfo.InvariantCulture))
                                .Replace("%PLKVSEP%",
                                    PricesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture)),
                            trackPriceElements[1].Replace("%PLPSEP%",
                                PricesListPairSeparator.ToString(CultureInfo.InvariantCulture))
                                .Replace("%PLKVSEP%",
                                    PricesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture)),
                            Double.Parse(trackPriceElements[2].Replace("%PLPSEP%",
                                PricesListPairSeparator.ToString(CultureInfo.InvariantCulture))
                                .Replace("%PLKVSEP%",
                                    PricesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture)),
                                CultureInfo.InvariantCulture)));
                    }
                }
            }
            return returnList;
        }

        public static string LegacyPricesListToString(List<DLL_LegacyTrackPrice> pricesList)
        {
            var sReturnString = "";
            for (var i = 0; i < pricesList.Count; i++)
            {
                if (i > 0)
                {
                    sReturnString += PricesListPairSeparator;
                }
                // Legacy records hold only Source|Price, both escaped: Source 'shop' with Price
                // 0.99 gives 'shop|0.99'.
                sReturnString += pricesList[i].Source.Replace(PricesListPairSeparator.ToString(CultureInfo.InvariantCulture), "%PLPSEP%").Replace(PricesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture), "%PLKVSEP%")
                              + PricesListKeyValueSeparator
                              + pricesList[i].Price.ToString(CultureInfo.InvariantCulture).Replace(PricesListPairSeparator.ToString(CultureInfo.InvariantCulture), "%PLPSEP%").Replace(PricesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture), "%PLKVSEP%");
            }
            return sReturnString;
        }

        public static List<DLL_LegacyTrackPrice> LegacyPricesStringToList(string pricesString)
        {
            var returnList = new List<DLL_LegacyTrackPrice>();
            if (pricesString != null && !pricesString.Equals(""))
            {
                var list = new List<String>(pricesString.Split(PricesListPairSeparator));
                foreach (var s in list)
                {
                    // Each record needs at least two '|' fields. Extra fields are ignored, and a
                    // record without '|' throws on pairSplit[1]. Price is parsed in invariant
                    // culture to match how LegacyPricesListToString writes it.
                    var pairSplit = s.Split(PricesListKeyValueSeparator);
                    returnList.Add(new DLL_LegacyTrackPrice(
                        pairSplit[0].Replace("%PLPSEP%", PricesListPairSeparator.ToString(CultureInfo.InvariantCulture)).Replace("%PLKVSEP%", PricesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture)),
                        Double.Parse(pairSplit[1].Replace("%PLPSEP%", PricesListPairSeparator.ToString(CultureInfo.InvariantCulture)).Replace("%PLKVSEP%", PricesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture)));
                }
            }
            return returnList;
        }

        public static string SourcesListToString(List<DLL_TrackSource> sourcesList)
        {
            var sReturnString = "";
            for (var i = 0; i < sourcesList.Count; i++)
            {
                if (i > 0)
                {
                    sReturnString += SourcesListPairSeparator;
                }
                sReturnString += sourcesList[i].Source.Replace(SourcesListPairSeparator.ToString(CultureInfo.InvariantCulture), "%SLPSEP%").Replace(SourcesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture), "%SLVPSEP%")
                              + SourcesListKeyValueSeparator
                              + sourcesList[i].URL.Replace(SourcesListPairSeparator.ToString(CultureInfo.InvariantCulture), "%SLPSEP%").Replace(SourcesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture), "%SLVPSEP%");
            }
            return sReturnString;
        }

        public static List<DLL_TrackSource> SourcesStringToList(string sourcesString)
        {
            var returnList = new List<DLL_TrackSource>();
            if (!String.IsNullOrEmpty(sourcesString))
            {
                var list = new List<String>(sourcesString.Split(SourcesListPairSeparator));
                foreach (var s in list)
                {
                    // A record split on '|' needs at least two parts, and extra parts are ignored.
                    // The markers are restored only after splitting, so '|' and ',' inside Source
                    // or URL come back intact.
                    var pairSplit = s.Split(SourcesListKeyValueSeparator);
                    returnList.Add(new DLL_TrackSource(
                        pairSplit[0].Replace("%SLPSEP%", SourcesListPairSeparator.ToString(CultureInfo.InvariantCulture)).Replace("%SLVPSEP%", SourcesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture)),
                        pairSplit[1].Replace("%SLPSEP%", SourcesListPairSeparator.ToString(CultureInfo.InvariantCulture)).Replace("%SLVPSEP%", SourcesListKeyValueSeparator.ToString(CultureInfo.InvariantCulture))));
                }
            }
            return returnList;
        }

    }
}
