using System;
using System.Collections.Generic;
using System.Linq;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// Tracks move through three shapes. Raw becomes standard through spelling fixes. Standard
    /// becomes comparison or history format through accent folding, a character whitelist and
    /// lowercasing. Only the last shape is compared.
    /// </summary>
    public class TrackComparisonManager
    {
        /// <summary>
        /// Parentheses stay so bracketed tags such as remix names still tell titles apart. Space is
        /// not in this list.
        /// </summary>
        private const string ValidTitleCharacters =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789()";

        /// <summary>
        /// The comma stays because the artist transforms turn every separator into a comma and
        /// later split on it.
        /// </summary>
        private const string ValidArtistCharacters =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789,";

        public static bool CompareStandardTrackWithPlaylistTrack(DLL_Track standardTrack,
                                                                 DLL_Track playlistTrack)
        {
            return CompareTracks(standardTrack, playlistTrack);
        }

        /// <summary>
        /// Compare two standard format tracks to see if they are the same.
        /// This does not include publishing label, primary genre, release date, preview url, prices, cover url
        /// </summary>
        /// <param name="trackOne"></param>
        /// <param name="trackTwo"></param>
        /// <returns></returns>
        static bool CompareTracks(DLL_Track trackOne,
                                         DLL_Track trackTwo)
        {
            // The titles must be equal after transformation. The artists only need one shared
            // element.
            DLL_Track trackOneTransformed =
                TransformStandardFormatTrackToComparisonFormat(trackOne);
            DLL_Track trackTwoTransformed =
                TransformStandardFormatTrackToComparisonFormat(trackTwo);

            return (trackOneTransformed.Title.Equals(trackTwoTransformed.Title) &&
                    (ArtistMatches(
                         trackOneTransformed.Artist, trackTwoTransformed.Artist)));
        }

        /// <summary>
        /// True when any element of one artist list equals any element of the other, after
        /// trimming. Otherwise it falls back to comparing the elements joined together.
        /// </summary>
        static bool ArtistMatches(string artistOne, string artistTwo)
        {
            var artistOneList = GetListOfArtistsFromString(artistOne);
            var artistTwoList = GetListOfArtistsFromString(artistTwo);

            foreach (var artist1 in artistOneList)
            {
                foreach (var artist2 in artistTwoList)
                {
                    if (artist1.Trim().Equals(artist2.Trim()))
                    {
                        return true;
                    }
                }
            }

            // Catches the same name split differently. "dan,gav" and "dangav" share no element but
            // both join to "dangav".
            var artistOneString = string.Join("", artistOneList);
            var artistTwoString = string.Join("", artistTwoList);

            return artistOneString.Equals(artistTwoString);
        }

        /// <summary>
        /// Null in gives null out. The callers below then dereference the copy, so they need a
        /// non-null track.
        /// </summary>
        static DLL_Track CreateNewTrackObject(DLL_Track sourceTrack)
        {
            return sourceTrack == null
                       ? null
                       : new DLL_Track(sourceTrack.Title, sourceTrack.Artist, sourceTrack.Remixer,
                                        sourceTrack.PublishingLabel, sourceTrack.Genres,
                                        sourceTrack.ReleaseDate, sourceTrack.PreviewURL,
                                        sourceTrack.PreloadedPreviewURL, sourceTrack.Prices,
                                        sourceTrack.CoverURL, sourceTrack.Listened,
                                        sourceTrack.Sources);
        }

        /// <summary>
        /// Transform a raw format track into standard format track.
        /// Standard format removes all whitespace at either end of a string and enforces
        /// common spellings to ensure results match finely.
        /// </summary>
        /// <param name="rawTrack"></param>
        /// <returns></returns>
        public static DLL_Track TransformRawTrackToStandardFormat(DLL_Track rawTrack)
        {
            // Works on a copy so the caller's raw track keeps its original title and artist.
            DLL_Track transformedTrack = CreateNewTrackObject(rawTrack);

            transformedTrack.Title = TransformRawTitleToStandardFormat(rawTrack.Title);
            transformedTrack.Artist = TransformRawArtistToStandardFormat(rawTrack.Artist);

            return transformedTrack;
        }

        /// <summary>
        /// Build a key for a track, the key removes characters which will
        /// not necessarily be present in the track between comparisons
        /// </summary>
        /// <param name="track"></param>
        /// <returns></returns>
        public static string BuildComparisonTrackKey(DLL_Track track)
        {
            // Artist and title are joined with no separator. Artist "dan,gav" with title "intro"
            // gives "dan,gavintro".
            DLL_Track transformedTrack = TransformStandardFormatTrackToComparisonFormat(track);
            return (transformedTrack.Artist + transformedTrack.Title);
        }

        /// <summary>
        /// Transforms a standard format track to a comparison track.
        /// This includes altering capitalisation, ensuring invalid characters are removed and
        /// trailing or in front whitespace removed.
        /// </summary>
        /// <param name="standardTrack"></param>
        /// <returns></returns>
        static DLL_Track TransformStandardFormatTrackToComparisonFormat(DLL_Track standardTrack)
        {
            DLL_Track transformedTrack = CreateNewTrackObject(standardTrack);

            transformedTrack.Title = TransformStandardTitleToComparisonFormat(standardTrack.Title);
            transformedTrack.Artist = TransformStandardArtistToComparisonFormat(standardTrack.Artist
                );

            return transformedTrack;
        }

        /// <summary>
        /// Transform a raw title into a standard format title
        /// </summary>
        /// <param name="rawTitle"></param>
        /// <returns></returns>
        static string TransformRawTitleToStandardFormat(string rawTitle)
        {
            // Replace is case-sensitive, so each casing is listed separately. Other casings such
            // as "(ORIGINAL MIX)" survive. The space before the removed tag is left in place.
            string transformedTitle = rawTitle.Replace("(Original Mix)", "");
            transformedTitle = transformedTitle.Replace("(Original mix)", "");
            transformedTitle = transformedTitle.Replace("(original mix)", "");
            transformedTitle = transformedTitle.Replace("(Original)", "");
            transformedTitle = transformedTitle.Replace("(original)", "");
            // Only the spaced forms are rewritten, so "A&B" stays as it is.
            transformedTitle = transformedTitle.Replace(" & ", " and ");
            transformedTitle = transformedTitle.Replace(" + ", " and ");
            return transformedTitle;
        }

        /// <summary>
        /// Transform standard title into history format title
        /// </summary>
        /// <param name="standardTitle"></param>
        /// <returns></returns>
        public static string TransformStandardTitleToHistoryFormat(string standardTitle)
        {
            // Same steps as TransformStandardTitleToComparisonFormat. Keep the two in step, or
            // history titles stop matching comparison titles.
            string transformedTitle = ReplaceSpecialLanguageCharacters(standardTitle);
            transformedTitle = StringHelper.RemoveInvalidCharactersFromString(
                transformedTitle, ValidTitleCharacters);
            return transformedTitle.ToLower();
        }

        /// <summary>
        /// Folds Latin-1 accented letters to ASCII before the whitelist runs, which would otherwise
        /// drop them. "Beyoncé" becomes "Beyonce" rather than "Beyonc". Letters not listed here,
        /// such as "ß", get no replacement.
        /// </summary>
        static string ReplaceSpecialLanguageCharacters(string source) {
            string replaced = source.Replace("À", "A");
            replaced = replaced.Replace("Á", "A");
            replaced = replaced.Replace("Â", "A");
            replaced = replaced.Replace("Ã", "A");
            replaced = replaced.Replace("Ä", "A");
            replaced = replaced.Replace("Å", "A");
            replaced = replaced.Replace("Æ", "AE");


            replaced = replaced.Replace("à", "a");
            replaced = replaced.Replace("á", "a");
            replaced = replaced.Replace("â", "a");
            replaced = replaced.Replace("ã", "a");
            replaced = replaced.Replace("ä", "a");
            replaced = replaced.Replace("å", "a");
            replaced = replaced.Replace("æ", "ae");


            replaced = replaced.Replace("Ç", "C");
            replaced = replaced.Replace("È", "E");
            replaced = replaced.Replace("É", "E");
            replaced = replaced.Replace("Ê", "E");
            replaced = replaced.Replace("Ë", "E");
            replaced = replaced.Replace("Ì", "I");
            replaced = replaced.Replace("Í", "I");
            replaced = replaced.Replace("Î", "I");
            replaced = replaced.Replace("Ï", "I");

            replaced = replaced.Replace("ç", "c");
            replaced = replaced.Replace("è", "e");
            replaced = replaced.Replace("é", "e");
            replaced = replaced.Replace("ê", "e");
            replaced = replaced.Replace("ë", "e");
            replaced = replaced.Replace("ì", "i");
            replaced = replaced.Replace("í", "i");
            replaced = replaced.Replace("î", "i");
            replaced = replaced.Replace("ï", "i");


            replaced = replaced.Replace("Ð", "D");
            replaced = replaced.Replace("Ñ", "N");
            replaced = replaced.Replace("Ò", "O");
            replaced = replaced.Replace("Ó", "O");
            replaced = replaced.Replace("Ô", "O");
            replaced = replaced.Replace("Õ", "O");
            replaced = replaced.Replace("Ö", "O");
            replaced = replaced.Replace("Ø", "O");


            replaced = replaced.Replace("ð", "o");
            replaced = replaced.Replace("ñ", "n");
            replaced = replaced.Replace("ò", "o");
            replaced = replaced.Replace("ó", "o");
            replaced = replaced.Replace("ô", "o");
            replaced = replaced.Replace("õ", "o");
            replaced = replaced.Replace("ö", "o");
            replaced = replaced.Replace("ø", "o");


            replaced = replaced.Replace("Ù", "U");
            replaced = replaced.Replace("Ú", "U");
            replaced = replaced.Replace("Û", "U");
            replaced = replaced.Replace("Ü", "U");
            replaced = replaced.Replace("Ý", "Y");

            replaced = replaced.Replace("ù", "u");
            replaced = replaced.Replace("ú", "u");
            replaced = replaced.Replace("û", "u");
            replaced = replaced.Replace("ü", "u");
            replaced = replaced.Replace("ý", "y");
            replaced = replaced.Replace("ÿ", "y");

            return replaced;
        }

        /// <summary>
        /// Transforms a standard format title into a comparison title
        /// </summary>
        /// <param name="standardTitle"></param>
        /// <returns></returns>
        static string TransformStandardTitleToComparisonFormat(string standardTitle)
        {
            // Order matters: accents are folded before the whitelist so they survive as plain
            // letters, and lowercasing comes last.
            string transformedTitle = ReplaceSpecialLanguageCharacters(standardTitle);
            transformedTitle = StringHelper.RemoveInvalidCharactersFromString(
                transformedTitle, ValidTitleCharacters);
            return transformedTitle.ToLower();
        }

        /// <summary>
        /// Transforms a raw artist into a standard format artist
        /// </summary>
        /// <param name="rawArtist"></param>
        /// <returns></returns>
        static string TransformRawArtistToStandardFormat(string rawArtist)
        {
            // Only tokens with a space on both sides are rewritten. A token at the start or end,
            // or directly after a bracket as in "(feat. X)", is left alone.
            string transformedArtist = rawArtist.Replace(" feat ", " featuring ");
            transformedArtist = transformedArtist.Replace(" Feat ", " featuring ");
            transformedArtist = transformedArtist.Replace(" FEAT ", " featuring ");
            transformedArtist = transformedArtist.Replace(" feat. ", " featuring ");
            transformedArtist = transformedArtist.Replace(" Feat. ", " featuring ");
            transformedArtist = transformedArtist.Replace(" FEAT. ", " featuring ");

            transformedArtist = transformedArtist.Replace(" FT ", " featuring ");
            transformedArtist = transformedArtist.Replace(" FT. ", " featuring ");
            transformedArtist = transformedArtist.Replace(" Ft ", " featuring ");
            transformedArtist = transformedArtist.Replace(" Ft. ", " featuring ");
            transformedArtist = transformedArtist.Replace(" ft ", " featuring ");
            transformedArtist = transformedArtist.Replace(" ft. ", " featuring ");

            return transformedArtist;
        }

        /// <summary>
        /// Transform standard format artist to a history format artist.
        /// This will provide an array of artists where it is determined that there
        /// are more than one artist in the standard format artist
        /// </summary>
        /// <param name="standardArtist"></param>
        /// <returns></returns>
        public static string[] TransformStandardArtistToHistoryFormat(string standardArtist)
        {
            // Lowercasing first lets " featuring " match any casing. Unlike the comparison format,
            // "versus" and "vs" are not treated as separators here, and accents are folded after
            // the separators are replaced.
            string transformedArtist = standardArtist.ToLower();
            transformedArtist = transformedArtist.Replace("&", ",");
            transformedArtist = transformedArtist.Replace("+", ",");
            transformedArtist = transformedArtist.Replace("\\", ",");
            transformedArtist = transformedArtist.Replace("/", ",");
            transformedArtist = transformedArtist.Replace(" featuring ", ",");

            transformedArtist = ReplaceSpecialLanguageCharacters(transformedArtist);
            transformedArtist = StringHelper.RemoveInvalidCharactersFromString(
                transformedArtist, ValidArtistCharacters);

            return GetListOfArtistsFromString(transformedArtist);
        }

        /// <summary>
        /// Split keeps empty entries. "a,,b" yields three elements, "" yields one empty element,
        /// and null throws.
        /// </summary>
        public static string[] GetListOfArtistsFromString(string artistString)
        {
            string[] artists = artistString.Split(',');
            return artists;
        }

        /// <summary>
        /// Transform standard format artist to a comparison artist. This will
        /// convert standard format into lower case and flatten any artists separated via
        /// ampersands, slashes, 'featuring', 'versus' etc into a comma separated list.
        /// </summary>
        /// <param name="standardArtist"></param>
        /// <returns></returns>
        static string TransformStandardArtistToComparisonFormat(string standardArtist)
        {
            // Lowercase first so the " featuring ", " versus " and " vs " replacements match any
            // casing.
            string transformedArtist = standardArtist.ToLower();

            transformedArtist = ReplaceSpecialLanguageCharacters(transformedArtist);
            // Separators become commas even without surrounding spaces. "dan & gav" becomes "dan ,
            // gav" before the whitelist step.
            transformedArtist = transformedArtist.Replace("&", ",");
            transformedArtist = transformedArtist.Replace("+", ",");
            transformedArtist = transformedArtist.Replace("\\", ",");
            transformedArtist = transformedArtist.Replace("/", ",");
            transformedArtist = transformedArtist.Replace(" featuring ", ",");
            transformedArtist = transformedArtist.Replace(" versus ", ",");
            transformedArtist = transformedArtist.Replace(" vs ", ",");
            transformedArtist = transformedArtist.Replace(" vs. ", ",");
            transformedArtist = StringHelper.RemoveInvalidCharactersFromString(
                transformedArtist, ValidArtistCharacters);

            return transformedArtist;
        }

        /// <summary>
        /// Compare two artists. This will utilise comparison format for the comparison
        /// whether to match a partial artist of two or not is an option.
        /// </summary>
        /// <param name="artistOne"></param>
        /// <param name="artistTwo"></param>
        /// <param name="strict">Not strict allows partial artist matching (E.G Dan matches Dan & Gav)</param>
        /// <returns></returns>
        public static bool CompareArtists(string artistOne, string artistTwo, bool strict)
        {
            // Strict compares the whole flattened strings. Otherwise one equal comma-separated
            // element is enough. Unlike ArtistMatches, there is no trimming and no joined
            // fallback.
            string comparisonArtistOne = TransformStandardArtistToComparisonFormat(artistOne);
            string comparisonArtistTwo = TransformStandardArtistToComparisonFormat(artistTwo);

            if (strict)
            {
                return comparisonArtistOne.Equals(comparisonArtistTwo);
            }
            string[] artistOneElements = comparisonArtistOne.Split(',');
            string[] artistTwoElements = comparisonArtistTwo.Split(',');

            foreach (var artistOneElement in artistOneElements)
            {
                foreach (var artistTwoElement in artistTwoElements)
                {
                    if (artistOneElement.Equals(artistTwoElement))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Scan a list of standard tracks and check whether the specified track is in it
        /// </summary>
        /// <param name="list"></param>
        /// <param name="track"></param>
        /// <returns></returns>
        public static bool TrackInList(List<DLL_Track> list, DLL_Track track)
        {
            // Stops at the first match. Each comparison transforms both tracks again, so the cost
            // grows with the list length.
            foreach (DLL_Track listedTrack in list.ToArray()) //We iterate a copy of the list, rather than locking the original list.
            {
                if (CompareTracks(listedTrack, track))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
