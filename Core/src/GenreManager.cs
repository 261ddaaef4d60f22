/*
 * Maps the many spellings of a genre found in sources onto one normalised genre name, and back
 * again. The table is built on first access to GenreMappings and then reused.
 * GetNormalisedGenreKey turns a raw genre into its normalised key. GetDenormalisedGenreList
 * expands normalised keys into every raw spelling plus the key itself, for matching against source
 * data.
 */
using System.Collections.Generic;

namespace Core
{
    internal static class GenreManager
    {

        /// <summary>
        /// Stays null until GenreMappings is first read. Keys are normalised names, and each value
        /// lists the raw spellings treated as equal to that key.
        /// </summary>
        private static Dictionary<string, List<string>> _genreMappings;

        public static Dictionary<string, List<string>> GenreMappings
        {
            get
            {
                if (_genreMappings == null) SetMappings();
                return _genreMappings;
            }
        }

        private static void SetMappings()
        {
            _genreMappings = new Dictionary<string, List<string>> {
                { "Ambient", new List<string> { "Ambient/Drone" }},
                { "Breakbeat", new List<string> { "Beats", "Breaks" }},
                { "Broken Beat/Nu Jazz/Nu Soul", new List<string> { "Broken Beat / Nu-Jazz", "Broken Beat/Nu-Jazz", "Broken Beat/Nu Jazz" }},
                { "Chill Out / Lounge", new List<string> { "Chill Out", "Lounge", "Lounge / Chill Out", "Downtempo", "Downtempo: vocal/lounge/dub" }},
                { "Classics", new List<string> { "Classic House" }},
                { "DJ Tools/Acappellas", new List<string> { "DJ Tools and Acapellas", "DJ Tools" }},
                { "Drum and Bass", new List<string> { "Drum & Bass", "Drum And Bass", "Drum+Bass", "Drum & bass" }},
                { "Dubstep", new List<string> { "Dubstep/Breaks" }},
                { "Electro House", new List<string> { "Electro", "Electro house/Electroclash" }},
                { "Electronica", new List<string> { "Electronic", "Experimental/Electronic" } },
                { "Hardcore / Hard Techno", new List<string> { "Hard Techno", "Hardcore", "UK Hardcore/Nu Rave" }},
                { "Hardstyle/Jumpstyle", new List<string> { "Hardstyle" }},
                { "Hip Hop/R&B", new List<string> { "HipHop", "Hip-Hop", "R&B / Hip Hop", "Hip-Hop/Rap" }},
                { "Indie Dance / Nu Disco", new List<string> { "Indie Dance/Nu Disco", "IndieDance/Alternative", "Nu Disco / Indie Dance", "Nu Disco / Soul" }},
                { "Minimal", new List<string> { "Minimal/Tech House" }},
                { "Pop", new List<string> { "Pop / Rock", "Euro Dance/Pop Dance", "Pop Trance" }},
                { "Psychedelic Trance/Goa Trance", new List<string> { "Psy Trance", "Psy-Trance", "Psy/Goa Trance" }},
                { "Reggae / Dub", new List<string> { "Reggae Classic/Oldies/Ska", "Reggae/ Dub", "Roots Reggae/Lovers Rock/One Drop", "Reggae" }},
                { "Sounds, Samples & Loops", new List<string> { "Sample Packs" }},
                { "Soul / Funk / Disco", new List<string> { "Soul+Funk" }},
                { "Tech House", new List<string> { "TechHouse" }},
                { "UK Funky/ Garage", new List<string> { "UK Funky/UK Garage/2 Step Garage" }},
            };
        }

        /// <summary>
        /// Compares rawKey exactly and case-sensitively with every raw spelling and returns the key
        /// owning the first match, e.g. "Drum &amp; Bass" gives "Drum and Bass". An unmatched value
        /// is returned unchanged, including a normalised key itself such as "Dubstep". rawKey must
        /// not be null.
        /// </summary>
        public static string GetNormalisedGenreKey(string rawKey)
        {
            foreach (var normGenreKey in GenreMappings.Keys)
            {
                foreach (var rawString in GenreMappings[normGenreKey])
                {
                    if (rawKey.Equals(rawString))
                    {
                        return normGenreKey;
                    }
                }
            }
            return rawKey;
        }

        /// <summary>
        /// Keys without an entry still appear in the result, e.g. ["Dubstep", "Techno"] gives
        /// ["Dubstep/Breaks", "Dubstep", "Techno"]. Repeated input keys produce repeated output.
        /// </summary>
        public static List<string> GetDenormalisedGenreList(List<string> normalisedGenreKeys)
        {
            var rt = new List<string>();

            foreach (var genreKey in normalisedGenreKeys)
            {
                if (GenreMappings.ContainsKey(genreKey))
                {
                    rt.AddRange(GenreMappings[genreKey]);
                }

                rt.Add(genreKey);
            }
            return rt;
        }
    }
}
