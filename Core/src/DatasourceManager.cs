/*
 * Coordinates a fixed list of TrackDatasource objects together with three stores of per-source
 * user state loaded through DataAccessManager: last fetch times, suppressed genres and boolean
 * source settings. The constructor loads those stores, adds any newly reported genres as
 * suppressed, then cascades genre suppression and settings into each datasource, which also
 * re-initialises the ones that can get latest tracks. Chunked fetching is driven by a shared
 * cursor that starts at -1; callers reset it with ResetAllCursors, then call one of the chunk
 * methods while ChunksToFetch is true, and each call advances the cursor past finished or
 * unsuitable datasources before asking the current one for a chunk. Preview URLs can carry
 * RESOLVE[name]: or SESSION[name]: prefixes, and static helpers build and parse them. Persist
 * cascades the in-memory state into the datasources again and then saves all three stores; most
 * setters change memory only.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using APICommon.Common;
using log4net;

namespace Core
{
    public class DatasourceManager
    {
        /// <summary>
        /// Static, so every instance shares it and each constructor call overwrites it with its own
        /// settings.
        /// </summary>
        private static DLL_Settings _appSettings;

        /// <summary>
        /// One logger for the class, named after the declaring type found through reflection.
        /// </summary>
        private static readonly ILog LogWriter = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static and shared by all instances; the constructor and SetDefaultFetchDays overwrite
        /// it. With the value 4, GetDefaultFetchFromDate returns midnight three days before today.
        /// </summary>
        private static int _defaultFetchDays = 4;

        /// <summary>
        /// Source and sink for the three persisted stores; only the constructor, the Reload methods
        /// and Persist call it.
        /// </summary>
        private readonly DataAccessManager _dataAccessManager;
        private readonly List<TrackDatasource> _datasources = new List<TrackDatasource>();
        /// <summary>
        /// Index into _datasources of the datasource being fetched from; -1 means no fetch pass has
        /// started, and a value equal to the list count means every datasource has been passed.
        /// </summary>
        private int _datasourceCursor = -1;

        /// <summary>
        /// Keyed by the filter mode name followed by a chunk fetch URL; the value is the start time
        /// of the fetch that finished that genre's last page.
        /// </summary>
        private SerializableDictionary<string, DateTime> _lastFetchTimes = new SerializableDictionary<string, DateTime>();

        /// <summary>
        /// Outer key is the datasource name, inner key a genre key; true means suppressed. Genres
        /// added by SetNewGenresToSupressed start as true, and the selection helpers treat false as
        /// selected.
        /// </summary>
        private SerializableDictionary<string, SerializableDictionary<string, bool>> _suppressedGenres =
            new SerializableDictionary<string, SerializableDictionary<string, bool>>();

        /// <summary>
        /// Inner keys read by this class are "UseWhenSearching" and "UseWhenRecheckingPrices". A
        /// missing key counts as true when cascading but as false in
        /// GetRegisteredDatasourcesForRecheckingPrices.
        /// </summary>
        private SerializableDictionary<string, SerializableDictionary<string, bool>> _datasourceSettings =
                  new SerializableDictionary<string, SerializableDictionary<string, bool>>();

        /// <summary>
        /// The order matters: the stores must be loaded before new genres are merged in, and the
        /// merge must happen before CascadeSupressedGenres so each datasource is initialised with a
        /// suppression map that already lists every genre it reports. The passed list is kept by
        /// reference, so later changes the caller makes to it are seen here.
        /// </summary>
        public DatasourceManager(List<TrackDatasource> datasources, DataAccessManager dataAccessManager, DLL_Settings appSettings)
        {
            _appSettings = appSettings;
            _datasources = datasources;
            _dataAccessManager = dataAccessManager;
            _lastFetchTimes = _dataAccessManager.LoadLastFetchTimes();
            _suppressedGenres = _dataAccessManager.LoadSupressedGenres();
            _datasourceSettings = _dataAccessManager.LoadDatasourceSettings();

            // Only a positive timespan overrides the default, and the cast drops fractions of a
            // day, so 2.9 days becomes 2.
            if (_appSettings.DefaultFetchTimespan.TotalDays > 0)
            {
                _defaultFetchDays = (int)_appSettings.DefaultFetchTimespan.TotalDays;
            }

            SetNewGenresToSupressed();
            CascadeSupressedGenres();
            CascadeDatasourceSettings();
        }

        /// <summary>
        /// Maps each datasource name to its configuration version, skipping datasources with no
        /// configuration. Dictionary.Add throws if two datasources report the same name.
        /// </summary>
        internal Dictionary<string, long> GetConfigurationVersionInformation()
        {
            var configurations = new Dictionary<string, long>();

            foreach (TrackDatasource datasource in _datasources)
            {
                if (datasource.Configuration != null)
                {
                    configurations.Add(datasource.GetName(), datasource.Configuration.ConfigurationVersion);
                }
            }

            return configurations;
        }

        /// <summary>
        /// Returns the configured byte limit of the datasource matched by the URL, or 0 when
        /// nothing matches, the match has no configuration, or its limit is not positive.
        /// </summary>
        internal long GetMaxPreviewSizeFromPreviewURL(string url)
        {
            TrackDatasource ds = GetDatasourceFromPreviewURL(url);

            if (ds != null && ds.Configuration != null && ds.Configuration.MaxPreviewBytes > 0)
            {
                return ds.Configuration.MaxPreviewBytes;
            }
            return 0;
        }

        /// <summary>
        /// Matching is a case-sensitive substring test against either the preview domain or the
        /// base domain, and the first datasource in list order that matches wins. Returns null for
        /// a null or empty URL or when nothing matches.
        /// </summary>
        internal TrackDatasource GetDatasourceFromPreviewURL(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                foreach (TrackDatasource datasource in GetAllRegisteredDatasources())
                {
                    if (datasource.Configuration != null)
                    {
                        if ((!string.IsNullOrEmpty(datasource.Configuration.PreviewDomain) && url.Contains(datasource.Configuration.PreviewDomain)) ||
                            (!string.IsNullOrEmpty(datasource.Configuration.BaseDatasourceDomain) && url.Contains(datasource.Configuration.BaseDatasourceDomain)))
                        {
                            return datasource;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Hands out the live dictionary, not a copy, so changes made by the caller show up in this
        /// manager and in the next Persist.
        /// </summary>
        internal SerializableDictionary<string, DateTime> GetLastFetchTimes()
        {
            return _lastFetchTimes;
        }

        /// <summary>
        /// Replaces the in-memory times only; nothing is saved until Persist runs.
        /// </summary>
        internal void SetLastFetchTimes(SerializableDictionary<string, DateTime> lastFetchTimes)
        {
            _lastFetchTimes = lastFetchTimes;
        }

        /// <summary>
        /// The returned object refers to the same two dictionaries this manager holds, so editing
        /// it edits the manager's state.
        /// </summary>
        public DatasourceUserSettings GetDatasourceUserSettings()
        {
            DatasourceUserSettings settings = new DatasourceUserSettings()
            {
                DatasourceSettings = _datasourceSettings,
                SuppressedGenres = _suppressedGenres
            };

            return settings;
        }

        /// <summary>
        /// Both dictionaries are replaced by reference, then Persist cascades them into the
        /// datasources and saves all three stores, including the last fetch times.
        /// </summary>
        public void SetDatasourceUserSettings(DatasourceUserSettings settings)
        {
            _datasourceSettings = settings.DatasourceSettings;
            _suppressedGenres = settings.SuppressedGenres;
            Persist();
        }

        /// <summary>
        /// Delegates to the datasource named by the source; for an unregistered name the stored URL
        /// is returned unchanged.
        /// </summary>
        public string BuildSeeItOnURL(DLL_TrackSource source)
        {
            TrackDatasource datasource = GetRegisteredDatasourceByName(source.Source);

            if (datasource != null)
            {
                return datasource.BuildSeeItOnURL(source.URL);
            }

            return source.URL;
        }

        /// <summary>
        /// Passes the country code to every datasource, whatever their capabilities.
        /// </summary>
        public void SetGeoLocationOnDatasources(string geoLocationCountryCode)
        {
            foreach (TrackDatasource datasource in _datasources)
            {
                datasource.SetGeoLocation(geoLocationCountryCode);
            }
        }

        /// <summary>
        /// Writes the static field, so the new value applies to every instance and to the default
        /// start date of every later chunk fetch.
        /// </summary>
        public void SetDefaultFetchDays(int defaultFetchDays)
        {
            _defaultFetchDays = defaultFetchDays;
        }

        /// <summary>
        /// Replaces the in-memory times with the saved ones, dropping any times recorded since the
        /// last Persist.
        /// </summary>
        public void ReloadLastFetchTimes()
        {
            _lastFetchTimes = _dataAccessManager.LoadLastFetchTimes();
        }

        /// <summary>
        /// Clears memory only; the saved times are overwritten only when Persist runs next.
        /// </summary>
        public void ClearLastFetchTimes()
        {
            _lastFetchTimes = new SerializableDictionary<string, DateTime>();
        }

        /// <summary>
        /// Removing a key that is not present returns false and leaves the dictionary as it was.
        /// </summary>
        public void ClearLastFetchTime(string key)
        {
            _lastFetchTimes.Remove(key);
        }

        /// <summary>
        /// Reloads and cascades, which re-initialises each datasource that can get latest; unlike
        /// the constructor it does not merge in newly reported genres first.
        /// </summary>
        public void ReloadSupressedGenres()
        {
            _suppressedGenres = _dataAccessManager.LoadSupressedGenres();
            CascadeSupressedGenres();
        }

        /// <summary>
        /// Reloads the saved flags and pushes them into every datasource, with missing flags
        /// treated as true.
        /// </summary>
        public void ReloadDatasourceSettings()
        {
            _datasourceSettings = _dataAccessManager.LoadDatasourceSettings();
            CascadeDatasourceSettings();
        }

        /// <summary>
        /// For each datasource that can get latest, creates its genre map if absent and adds every
        /// reported genre not already present as suppressed, leaving existing choices alone. For
        /// example, a stored map {house:false} with reported genres house and techno becomes
        /// {house:false, techno:true}. It only edits the dictionary; a cascade is needed before
        /// datasources see the result.
        /// </summary>
        public void SetNewGenresToSupressed()
        {
            foreach (TrackDatasource datasource in GetAllRegisteredDatasources())
            {
                if (datasource.CanGetLatest)
                {
                    if (!_suppressedGenres.ContainsKey(datasource.GetName()))
                    {
                        _suppressedGenres.Add(datasource.GetName(), new SerializableDictionary<string, bool>());
                    }

                    SerializableDictionary<string, bool> dsfetch = _suppressedGenres[datasource.GetName()];

                    foreach (KeyValuePair<string, string> keyValuePair in datasource.GetAllGenres())
                    {
                        if (!dsfetch.ContainsKey(keyValuePair.Key))
                        {
                            dsfetch.Add(keyValuePair.Key, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the upper end of the cursor is checked, so this expects a chunk method to have
        /// moved the cursor off -1 first.
        /// </summary>
        public bool CurrentDatasourceRequiresFollow()
        {
            return _datasourceCursor < _datasources.Count && _datasources[_datasourceCursor].FollowRequired();
        }

        /// <summary>
        /// Asks the current datasource to stop fetching from its current genre; false once the
        /// cursor has passed the last datasource.
        /// </summary>
        public bool CancelFetchingFromCurrentGenre()
        {
            return _datasourceCursor < _datasources.Count && _datasources[_datasourceCursor].CancelFetchingFromCurrentGenre();
        }

        /// <summary>
        /// No bounds check: the cursor must point at a datasource, as it does right after a chunk
        /// method returned tracks.
        /// </summary>
        public bool ResolveExtendedTrackDataUsingCurrentDatasource(DLL_Track trackToResolve)
        {
            return _datasources[_datasourceCursor].ResolveExtendedTrackData(trackToResolve);
        }

        /// <summary>
        /// Only preview URLs with a RESOLVE[name]: prefix are handled; the name inside the brackets
        /// selects the datasource. False when the URL has no prefix, the name is not registered, or
        /// the datasource reports failure.
        /// </summary>
        public bool ResolveExtendedTrackData(DLL_Track trackToResolve)
        {
            if (UrlNeedsResolving(trackToResolve.GetPreviewURL()))
            {
                TrackDatasource datasource =
                    GetRegisteredDatasourceByName(
                        ExtractDatasourceNameFromPreviewUrl(trackToResolve.GetPreviewURL()));
                if (datasource != null && datasource.ResolveExtendedTrackData(trackToResolve))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only datasources that can get latest receive a suppression map, their stored one or a
        /// new empty one, and Initialise is called after it is set so initialisation sees the
        /// current suppression. Other datasources are left untouched.
        /// </summary>
        private void CascadeSupressedGenres()
        {
            foreach (TrackDatasource datasource in _datasources)
            {
                if (datasource.CanGetLatest)
                {
                    if (_suppressedGenres.ContainsKey(datasource.GetName()))
                    {
                        datasource.SetSupressedGenres(_suppressedGenres[datasource.GetName()]);
                        datasource.Initialise();
                    }
                    else
                    {
                        datasource.SetSupressedGenres(new Dictionary<string, bool>());
                        datasource.Initialise();
                    }
                }
            }
        }

        /// <summary>
        /// Every datasource receives both flags; a datasource with no stored entry, or an entry
        /// missing a flag, gets true for that flag.
        /// </summary>
        private void CascadeDatasourceSettings()
        {
            foreach (TrackDatasource datasource in _datasources)
            {
                if (_datasourceSettings.ContainsKey(datasource.GetName()) && _datasourceSettings[datasource.GetName()].ContainsKey("UseWhenSearching"))
                {
                    datasource.SetUseWhenSearching(_datasourceSettings[datasource.GetName()]["UseWhenSearching"]);
                }
                else
                {
                    datasource.SetUseWhenSearching(true);
                }

                if (_datasourceSettings.ContainsKey(datasource.GetName()) && _datasourceSettings[datasource.GetName()].ContainsKey("UseWhenRecheckingPrices"))
                {
                    datasource.SetUseWhenRecheckingPrices(_datasourceSettings[datasource.GetName()]["UseWhenRecheckingPrices"]);
                }
                else
                {
                    datasource.SetUseWhenRecheckingPrices(true);
                }
            }
        }

        /// <summary>
        /// Returns the live dictionary, so callers that change it must cascade or persist for
        /// datasources or storage to see it.
        /// </summary>
        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetSupressedGenres()
        {
            return _suppressedGenres;
        }

        /// <summary>
        /// A datasource counts as selected when at least one of its genres is not suppressed. For
        /// example, {A:{x:true, y:false}, B:{z:true}} gives [A]. Names appear once, in the
        /// dictionary's key order.
        /// </summary>
        public List<string> GetAllSelectedDatasourceNames()
        {
            List<string> selectedStores = new List<string>();

            foreach (string storeName in _suppressedGenres.Keys)
            {
                foreach (KeyValuePair<string, bool> genreList in _suppressedGenres[storeName])
                {
                    if (!genreList.Value)
                    {
                        if (!selectedStores.Contains(storeName))
                        {
                            selectedStores.Add(storeName);
                        }
                    }
                }
            }
            return selectedStores;
        }

        /// <summary>
        /// Collects every unsuppressed genre across all datasources, normalised through
        /// GenreManager so the same genre from two datasources appears once, then sorts the list.
        /// </summary>
        public List<string> GetAllSelectedGenres()
        {
            List<string> allSelectedGenres = new List<string>();
            foreach (string suppressedGenreSiteName in _suppressedGenres.Keys)
            {
                foreach (KeyValuePair<string, bool> suppression in _suppressedGenres[suppressedGenreSiteName])
                {
                    if (!suppression.Value)
                    {
                        string key = GenreManager.GetNormalisedGenreKey(suppression.Key);
                        if (!allSelectedGenres.Contains(key))
                        {
                            allSelectedGenres.Add(key);
                        }
                    }
                }
            }
            allSelectedGenres.Sort();
            return allSelectedGenres;
        }

        /// <summary>
        /// Live dictionary, not a copy.
        /// </summary>
        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetDatasourceSettings()
        {
            return _datasourceSettings;
        }

        /// <summary>
        /// Replaces the map and cascades it into the datasources, which re-initialises them;
        /// nothing is saved until Persist.
        /// </summary>
        public void SetSupressedGenres(SerializableDictionary<string, SerializableDictionary<string, bool>> supressedGenres)
        {
            _suppressedGenres = supressedGenres;
            CascadeSupressedGenres();
        }

        /// <summary>
        /// Counts the current day as one of the fetch days. With 4 days, DateTime.Today.AddDays(-3)
        /// gives midnight three days ago; with 1 it gives midnight today.
        /// </summary>
        private static DateTime GetDefaultFetchFromDate()
        {
            return DateTime.Today.AddDays(1 - _defaultFetchDays);
        }

        public List<TrackDatasource> GetAllRegisteredDatasources()
        {
            return _datasources;
        }

        /// <summary>
        /// A datasource must report UseForRecheckingPrices. With areActive false that is all; with
        /// areActive true its stored "UseWhenRecheckingPrices" flag must also be true, and a
        /// missing flag counts as false here.
        /// </summary>
        public List<TrackDatasource> GetRegisteredDatasourcesForRecheckingPrices(bool areActive)
        {
            List<TrackDatasource> datasources = new List<TrackDatasource>();

            foreach (TrackDatasource datasource in _datasources)
            {
                bool useRecheckingPrices = false;
                if (_datasourceSettings.ContainsKey(datasource.GetName()) && _datasourceSettings[datasource.GetName()].ContainsKey("UseWhenRecheckingPrices"))
                {
                    useRecheckingPrices = _datasourceSettings[datasource.GetName()]["UseWhenRecheckingPrices"];
                }

                if (datasource.UseForRecheckingPrices())
                {
                    if (!areActive || useRecheckingPrices)
                    {
                        datasources.Add(datasource);
                    }
                }
            }
            return datasources;
        }

        /// <summary>
        /// The subset of the recheck list whose datasources cannot get latest, using the same
        /// areActive rule.
        /// </summary>
        public List<TrackDatasource> GetRegisteredDatasourcesWhichAreRecheckOnly(bool areActive)
        {
            List<TrackDatasource> datasources = new List<TrackDatasource>();
            List<TrackDatasource> datasourcesForRecheckingPrices = GetRegisteredDatasourcesForRecheckingPrices(areActive);

            foreach (TrackDatasource datasource in datasourcesForRecheckingPrices)
            {
                if (!datasource.CanGetLatest)
                {
                    datasources.Add(datasource);
                }
            }

            return datasources;
        }

        /// <summary>
        /// The filter is the datasource's own UseForSearching answer; the manager's stored flag is
        /// not read here.
        /// </summary>
        public List<TrackDatasource> GetRegisteredDatasourcesForSearching()
        {
            List<TrackDatasource> datasources = new List<TrackDatasource>();
            foreach (TrackDatasource datasource in _datasources)
            {
                if (datasource.UseForSearching())
                {
                    datasources.Add(datasource);
                }
            }
            return datasources;
        }

        /// <summary>
        /// Keeps the list order, which is also the order the chunk methods visit datasources in.
        /// </summary>
        public List<TrackDatasource> GetRegisteredDatasourcesForGetLatest()
        {
            List<TrackDatasource> datasources = new List<TrackDatasource>();
            foreach (TrackDatasource datasource in _datasources)
            {
                if (datasource.CanGetLatest)
                {
                    datasources.Add(datasource);
                }
            }
            return datasources;
        }

        /// <summary>
        /// Datasources without configuration are skipped, as are those whose configuration does not
        /// allow charts.
        /// </summary>
        public List<TrackDatasource> GetRegisteredDatasourcesForGetCharts()
        {
            List<TrackDatasource> datasources = new List<TrackDatasource>();
            foreach (TrackDatasource datasource in _datasources)
            {
                if (datasource.Configuration != null)
                {
                    if (datasource.Configuration.CanGetCharts)
                    {
                        datasources.Add(datasource);
                    }
                }
            }
            return datasources;
        }

        /// <summary>
        /// Adds two filters to the chart list: the datasource must have at least one unsuppressed
        /// genre, and when storeNames is given its name must be in it. A null storeNames means no
        /// name filter; an empty list excludes every datasource.
        /// </summary>
        public List<TrackDatasource> GetActiveDatasourcesForGetCharts(List<string> storeNames = null)
        {
            List<TrackDatasource> datasources = new List<TrackDatasource>();

            List<string> allSelectedDs = GetAllSelectedDatasourceNames();

            foreach (TrackDatasource datasource in _datasources)
            {
                if (datasource.Configuration != null)
                {
                    if (datasource.Configuration.CanGetCharts)
                    {
                        if (allSelectedDs.Contains(datasource.GetName()))
                        {
                            if (storeNames == null || storeNames.Contains(datasource.GetName()))
                            {
                                datasources.Add(datasource);
                            }
                        }
                    }
                }
            }
            return datasources;
        }


        /// <summary>
        /// Keeps only datasources whose FindFriendly flag is set, in list order.
        /// </summary>
        public List<TrackDatasource> GetFindFriendlyRegisteredDatasources()
        {
            List<TrackDatasource> datasources = new List<TrackDatasource>();
            foreach (TrackDatasource datasource in _datasources)
            {
                if (datasource.FindFriendly)
                {
                    datasources.Add(datasource);
                }
            }
            return datasources;
        }

        /// <summary>
        /// Exact, case-sensitive name match, first in list order. A null name never matches,
        /// because string.Equals(null) is false, so null is returned.
        /// </summary>
        public TrackDatasource GetRegisteredDatasourceByName(string name)
        {
            foreach (TrackDatasource datasource in _datasources)
            {
                if (datasource.GetName().Equals(name))
                {
                    return datasource;
                }
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive: succeeds when the datasource's base domain contains the given text,
        /// first match in list order. An empty string is contained in any domain, so it matches the
        /// first datasource.
        /// </summary>
        public TrackDatasource GetRegisteredDatasourceByDomain(string domain)
        {
            foreach (TrackDatasource datasource in _datasources)
            {
                if (datasource.BaseDatasourceDomain.ToLower().Contains(domain.ToLower()))
                {
                    return datasource;
                }
            }
            return null;
        }

        /// <summary>
        /// Sums the chunk counts of datasources that can get latest; the count is requested a
        /// second time for the debug line.
        /// </summary>
        public int GetTotalDataChunks()
        {
            int dataChunkCounter = 0;
            LogWriter.Debug("GetTotalDataChunks()");
            foreach (TrackDatasource datasource in _datasources)
            {
                if (datasource.CanGetLatest)
                {
                    dataChunkCounter += datasource.GetTotalDataChunks();
                    LogWriter.Debug("Datasource[" + datasource.GetName() + "] DataChunks[" + datasource.GetTotalDataChunks() + "]");
                }
            }
            LogWriter.Debug("Total Data Chunks[" + dataChunkCounter + "]");
            return dataChunkCounter;
        }

        /// <summary>
        /// Must run before a new fetch pass: it puts the manager cursor back to -1 and resets each
        /// datasource's own cursor, so ChunksToFetch becomes true again.
        /// </summary>
        public void ResetAllCursors()
        {
            _datasourceCursor = -1;
            foreach (TrackDatasource datasource in _datasources)
            {
                datasource.ResetCursor();
            }
        }

        /// <summary>
        /// Finds the datasource named by the price's source. If lossless is requested and that
        /// datasource does not support it, the text "Not in this format" is returned; if no
        /// datasource has the name, the source name followed by " Missing" is returned.
        /// </summary>
        public string BuildAccuratePriceString(DLL_TrackPrice baseTrackPrice, bool lossless, string targetCurrency)
        {
            foreach (TrackDatasource datasource in _datasources)
            {
                if (datasource.GetName().Equals(baseTrackPrice.Source))
                {
                    if (!lossless || (lossless && datasource.SupportsLosslessFormat()))
                    {
                        return datasource.BuildAccuratePriceString(baseTrackPrice, lossless, targetCurrency);
                    }
                    else
                    {
                        return "Not in this format";
                    }
                }
            }

            return baseTrackPrice.Source + " Missing";
        }

        /// <summary>
        /// Pairs each price from a registered source with the datasource's computed accurate price,
        /// dropping prices from unknown sources, and sorts ascending so the cheapest comes first.
        /// List.Sort is not stable, so equal prices may come out in any order.
        /// </summary>
        public List<KeyValuePair<DLL_TrackPrice, double>> GetOrderedAccuratePricesForTrack(DLL_Track track, bool lossless, string targetCurrency)
        {
            List<KeyValuePair<DLL_TrackPrice, double>> trackPricesAndPriorities = new List<KeyValuePair<DLL_TrackPrice, double>>();

            foreach (DLL_TrackPrice trackPrice in track.Prices)
            {
                TrackDatasource datasource = GetRegisteredDatasourceByName(trackPrice.Source);
                if (datasource != null)
                {
                    trackPricesAndPriorities.Add(new KeyValuePair<DLL_TrackPrice, double>(trackPrice, datasource.BuildAccuratePrice(trackPrice, lossless, targetCurrency)));
                }
            }

            trackPricesAndPriorities.Sort(
                (firstPair, nextPair) => firstPair.Value.CompareTo(nextPair.Value));

            return trackPricesAndPriorities;
        }

        /// <summary>
        /// A price is a candidate when its format is empty, or matches the requested quality
        /// case-insensitively: mp3 or stem-lossy for lossy, wav or stem-lossless for lossless. With
        /// onlyPurchaseCapable the datasource must be registered and able to purchase. The
        /// candidate with the lowest accurate price wins, ties keeping the earlier one. If none
        /// qualifies, the first price whose format contains mp3 or wav is returned, or null.
        /// </summary>
        public DLL_TrackPrice GetCheapestAccuratePrice(DLL_Track track, bool lossless, string targetCurrency, bool onlyPurchaseCapable)
        {
            LogWriter.Info("Returning cheapest current price for [" + track.Title + "]");
            LogWriter.Debug("All prices [" + track.GetPricesString() + "]");
            DLL_TrackPrice cheapestTrackPrice = null;
            // Starting value only; the null test below means the first candidate is always taken
            // whatever this number is.
            double cheapestTrackPriority = 32000d;

            foreach (DLL_TrackPrice trackPrice in track.Prices)
            {
                if (string.IsNullOrEmpty(trackPrice.Format) ||
                    ((!lossless && (trackPrice.Format.ToLower().Contains("mp3") || trackPrice.Format.ToLower().Contains("stem-lossy"))) ||
                     (lossless && (trackPrice.Format.ToLower().Contains("wav") || trackPrice.Format.ToLower().Contains("stem-lossless")))))
                {
                    TrackDatasource datasource = GetRegisteredDatasourceByName(trackPrice.Source);
                    if (!onlyPurchaseCapable || (datasource != null && datasource.CanPurchase()))
                    {
                        LogWriter.Debug("Source[" + trackPrice.Source + "] BasePrice[" + trackPrice.Price + "]");

                        // The raw price is the fallback value, but it is used only in the log
                        // because unregistered sources are skipped below.
                        double priority = trackPrice.Price;

                        if (datasource != null)
                        {
                            priority = datasource.BuildAccuratePrice(trackPrice, lossless, targetCurrency);
                        }
                        else
                        {
                            LogWriter.Warn(String.Format("Datasource[{0}] not found when checking price, can't build accurate price", trackPrice.Source));
                        }

                        // Even with onlyPurchaseCapable false, a price from an unregistered source
                        // can never become the cheapest.
                        if (datasource != null)
                        {
                            if (cheapestTrackPrice == null || priority < cheapestTrackPriority)
                            {
                                cheapestTrackPrice = trackPrice;
                                cheapestTrackPriority = priority;
                                LogWriter.Debug("Cheapest");
                            }
                        }
                    }
                }
            }

            if (cheapestTrackPrice != null)
            {
                LogWriter.Info("Cheapest: Source[" + cheapestTrackPrice.Source + "] BasePrice[" +
                                  cheapestTrackPrice.Price + "]");
                return cheapestTrackPrice;
            }

            // Fallback path: ignores purchase capability and the stem formats and returns the
            // first plain mp3 price for lossy or wav price for lossless, in the track's price
            // order.
            LogWriter.Error("No cheapest accurate price found for Track Title[" + track.Title + "] Artist[" + track.Artist + "]");
            foreach (DLL_TrackPrice trackPrice in track.Prices)
            {
                if (!lossless && trackPrice.Format.ToLower().Contains("mp3"))
                {
                    return trackPrice;
                }
                if (lossless && trackPrice.Format.ToLower().Contains("wav"))
                {
                    return trackPrice;
                }
            }

            return null;
        }

        /// <summary>
        /// True while the cursor is before the last datasource, or on the last one and that one
        /// still has chunks. With three datasources, cursors -1, 0 and 1 give true, cursor 2 asks
        /// the last datasource, and cursor 3 gives false.
        /// </summary>
        public bool ChunksToFetch()
        {
            return _datasourceCursor < _datasources.Count - 1 || (_datasourceCursor == _datasources.Count - 1 && _datasources[_datasourceCursor].ChunksToFetch());
        }

        /// <summary>
        /// False once the cursor has passed the last datasource; otherwise asks the current
        /// datasource whether its genre has more pages.
        /// </summary>
        public bool GenreHasMore()
        {
            return _datasourceCursor < _datasources.Count && _datasources[_datasourceCursor].GenreHasMore();
        }

        /// <summary>
        /// Null before a fetch pass starts (-1) and after it has passed the last datasource.
        /// </summary>
        public TrackDatasource GetCurrentDatasource()
        {
            if (_datasourceCursor > -1 && _datasourceCursor < _datasources.Count)
            {
                return _datasources[_datasourceCursor];
            }

            return null;
        }

        /// <summary>
        /// Returns an empty string when there is no current datasource, so callers can show it
        /// directly.
        /// </summary>
        public string GetCurrentDatasourceName()
        {
            TrackDatasource currentDatasource = GetCurrentDatasource();

            if (currentDatasource == null)
            {
                return "";
            }

            return currentDatasource.GetName();
        }

        /// <summary>
        /// Copies of the key lists are taken so the loops do not enumerate a dictionary while
        /// writing to it. Every genre of every datasource becomes unsuppressed, then the
        /// datasources are re-initialised; nothing is saved.
        /// </summary>
        public void UnsupressAllGenres()
        {
            List<string> datasourceKeyList = new List<string>(_suppressedGenres.Keys);
            foreach (string datasourceKey in datasourceKeyList)
            {
                List<string> genreKeyList = new List<string>(_suppressedGenres[datasourceKey].Keys);
                foreach (string genreKey in genreKeyList)
                {
                    _suppressedGenres[datasourceKey][genreKey] = false;
                }
            }
            CascadeSupressedGenres();
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for a datasource name that has no
        /// genre map.
        /// </summary>
        public void UnsupressAllGenres(string datasourceKey)
        {
            var genreKeyList = new List<string>(_suppressedGenres[datasourceKey].Keys);
            foreach (string genreKey in genreKeyList)
            {
                _suppressedGenres[datasourceKey][genreKey] = false;
            }
            CascadeSupressedGenres();
        }

        /// <summary>
        /// Marks every genre of one datasource as suppressed and re-initialises the datasources; an
        /// unknown name throws KeyNotFoundException.
        /// </summary>
        public void SupressAllGenres(string datasourceKey)
        {
            var genreKeyList = new List<string>(_suppressedGenres[datasourceKey].Keys);
            foreach (string genreKey in genreKeyList)
            {
                _suppressedGenres[datasourceKey][genreKey] = true;
            }
            CascadeSupressedGenres();
        }

        /// <summary>
        /// Returns the next chunk of latest tracks from the current datasource, or an empty list.
        /// The start date comes from the default fetch days, from daysFrom when it is not -1, or
        /// from the stored last fetch time for this filter mode and URL, and is then clamped
        /// between MaxGetLatestDays and MinGetLatestDays ago. A ContentFetchException is logged and
        /// rethrown. Only when the datasource's genre has no more pages is the fetch start time
        /// stored, so every page of a genre uses the same start date.
        /// </summary>
        public List<DLL_Track> GetNextChunk(FilterMode filterMode, int daysFrom)
        {
            LogWriter.Debug("GetNextChunk()");
            List<DLL_Track> tracks;
            // Moves off -1 and past every datasource that has no chunks left or cannot get latest.
            // It stops on a usable datasource or at the list count, which ends the pass.
            while (_datasourceCursor < _datasources.Count &&
                   (_datasourceCursor == -1 ||
                    (!_datasources[_datasourceCursor].ChunksToFetch() || !_datasources[_datasourceCursor].CanGetLatest)))
            {
                _datasourceCursor++;
            }

            // ChunksToFetch is checked again so a pass that has reached the end returns an empty
            // list instead of indexing past the list.
            if (_datasourceCursor < _datasources.Count && ChunksToFetch())
            {
                // Default start date, e.g. midnight three days ago with the default of 4 days.
                DateTime lastFetch = GetDefaultFetchFromDate();

                // Captured before the fetch; the same value ends the fetch window and is the time
                // stored when the genre completes.
                DateTime now = DateTime.Now;


                // An explicit daysFrom counts back from the current moment, not from midnight, and
                // also turns off the stored-time lookup below.
                if (daysFrom != -1)
                {
                    lastFetch = DateTime.Now.AddDays(-daysFrom);
                }
                

                // First see if the current URL is one that has a valid last fetch time (to speed up).
                string lastFetchUrl = _datasources[_datasourceCursor].GetCurrentChunkFetchURL();
                // A datasource with no current URL yields an empty list and nothing is recorded
                // for it.
                if (lastFetchUrl != null)
                {
                    // The filter mode's name is prefixed to the URL, so the same URL keeps
                    // separate times per filter mode.
                    string lastFetchUrlKey = filterMode + lastFetchUrl;

                    // A stored time replaces the default only when daysFrom was not given.
                    if (daysFrom == -1 && _lastFetchTimes.ContainsKey(lastFetchUrlKey))
                    {
                        lastFetch = _lastFetchTimes[lastFetchUrlKey];
                    }


                    // Do some adjustments to LastFetchDateTime if it's too close to or too far back.
                    DateTime minimumLastFetchDate = DateTime.Now.AddDays(-ApplicationLogic.MinGetLatestDays);
                    // A start later than MinGetLatestDays ago is moved back to that point, so
                    // every fetch covers at least that many days. For example, with a minimum of 1
                    // day a time stored two hours ago becomes one day ago.
                    if (lastFetch > minimumLastFetchDate)
                    {
                        LogWriter.Debug("Fetch date [" + lastFetch + "] exceeds threshold of [" + ApplicationLogic.MinGetLatestDays + "] changed to [" + minimumLastFetchDate + "]");
                        lastFetch = minimumLastFetchDate;
                    }

                    // A start earlier than MaxGetLatestDays ago is moved forward to that point.
                    // This clamp also applies to an explicit daysFrom, so a daysFrom above the
                    // maximum is cut down to it.
                    minimumLastFetchDate = DateTime.Now.AddDays(-ApplicationLogic.MaxGetLatestDays);
                    if (lastFetch < minimumLastFetchDate)
                    {
                        LogWriter.Debug("Fetch date [" + lastFetch + "] exceeds threshold of [" + ApplicationLogic.MaxGetLatestDays + "] changed to [" + minimumLastFetchDate + "]");
                        lastFetch = minimumLastFetchDate;
                    }

                    try
                    {
                        LogWriter.Debug("Fetching [" + lastFetchUrl + "] LastFetch [" + lastFetch + "]");
                        // Used only for the label; Math.Ceiling below rounds it up to whole days,
                        // so 3.2 days is shown as 4.
                        TimeSpan fetchTimeSpan = now - lastFetch;
                        string processorMsg = filterMode.Equals(FilterMode.Include) ? "followed " : "";
                        string moreUrlPageMsg = "";

                        if (!string.IsNullOrEmpty(_datasources[_datasourceCursor].GenreMoreURL))
                        {
                            NameValueCollection moreUrlNameValuePairs = StringHelper.GetNameValuePairsFromQueryString(_datasources[_datasourceCursor].GenreMoreURL);

                            // The page number is taken from the first of the keys "page", "pg" and
                            // "page_number" found in the genre's more URL query.
                            if (moreUrlNameValuePairs.AllKeys.Contains("page"))
                            {
                                moreUrlPageMsg = "page " + moreUrlNameValuePairs.Get("page") + " of data";
                            }
                            else if (moreUrlNameValuePairs.AllKeys.Contains("pg"))
                            {
                                moreUrlPageMsg = "page " + moreUrlNameValuePairs.Get("pg") + " of data";
                            }
                            else if (moreUrlNameValuePairs.AllKeys.Contains("page_number"))
                            {
                                moreUrlPageMsg = "page " + moreUrlNameValuePairs.Get("page_number") + " of data";
                            }
                        }

                        // No page information, so describe the data by its start date
                        if (String.IsNullOrEmpty(moreUrlPageMsg))
                        {
                            moreUrlPageMsg = "data since " + lastFetch.ToLongDateString();
                        }

                        if (!String.IsNullOrEmpty(moreUrlPageMsg))
                        {
                            moreUrlPageMsg = " (" + moreUrlPageMsg + ")";
                        }

                        // Raises the progress label event before the network call, so the label
                        // shows during the fetch.
                        ApplicationLogic.RaiseUpdateJobLabelEvent("Fetching " + Math.Ceiling(fetchTimeSpan.TotalDays) +
                                                                 " days " + processorMsg + "music from " +
                                                                 _datasources[_datasourceCursor].GetLabel() + moreUrlPageMsg + "..");

                        // The datasource decides which chunk to return and moves its own cursor;
                        // this call only passes the window.
                        tracks = _datasources[_datasourceCursor].GetTrackDataChunk(lastFetch, now);
                    }
                    catch (ContentFetchException fetchException)
                    {
                        // Rethrown after logging, so no last fetch time is written for a failed
                        // chunk.
                        LogWriter.Error("ContentFetchException [" + fetchException.Message + "]");
                        throw;
                    }

                    // Recording only after the genre's last page means the next run starts from
                    // the start of this complete fetch.
                    if (!_datasources[_datasourceCursor].GenreHasMore())
                    {
                        if (!_lastFetchTimes.ContainsKey(lastFetchUrlKey))
                        {
                            _lastFetchTimes.Add(lastFetchUrlKey, now);
                        }
                        else
                        {
                            _lastFetchTimes[lastFetchUrlKey] = now;
                        }
                    }
                }
                else
                {
                    tracks = new List<DLL_Track>();
                }
            }
            else
            {
                tracks = new List<DLL_Track>();
            }

            return tracks;
        }

        /// <summary>
        /// Steps through datasources and chunks just like GetNextChunk, but the start date is
        /// always the default fetch date clamped by the minimum and maximum days; stored times are
        /// never read, though the start time is still stored when a genre completes.
        /// </summary>
        public List<DLL_Track> GetPopularTracksChunk(FilterMode filterMode, List<string> genres)
        {
            LogWriter.Debug("GetNextChunk()");
            List<DLL_Track> tracks;
            // Same cursor advance as GetNextChunk: off -1 and past datasources that are finished
            // or cannot get latest.
            while (_datasourceCursor < _datasources.Count &&
                   (_datasourceCursor == -1 ||
                    (!_datasources[_datasourceCursor].ChunksToFetch() || !_datasources[_datasourceCursor].CanGetLatest)))
            {
                _datasourceCursor++;
            }

            if (_datasourceCursor < _datasources.Count && ChunksToFetch())
            {
                DateTime lastFetch = GetDefaultFetchFromDate();

                
                DateTime now = DateTime.Now;

                // First see if the current URL is one that has a valid last fetch time (to speed up).
                string lastFetchUrl = _datasources[_datasourceCursor].GetCurrentChunkFetchURL();
                if (lastFetchUrl != null)
                {
                    // Same key as GetNextChunk, so a completed genre here also updates the time
                    // GetNextChunk later reads for the same filter mode and URL.
                    string lastFetchUrlKey = filterMode + lastFetchUrl;

                    // Do some adjustments to LastFetchDateTime if it's too close to or too far back.
                    DateTime minimumLastFetchDate = DateTime.Now.AddDays(-ApplicationLogic.MinGetLatestDays);
                    // With no stored time in play, this clamp moves the default start back
                    // whenever the default lies within MinGetLatestDays of now.
                    if (lastFetch > minimumLastFetchDate)
                    {
                        LogWriter.Debug("Fetch date [" + lastFetch + "] exceeds threshold of [" + ApplicationLogic.MinGetLatestDays + "] changed to [" + minimumLastFetchDate + "]");
                        lastFetch = minimumLastFetchDate;
                    }

                    minimumLastFetchDate = DateTime.Now.AddDays(-ApplicationLogic.MaxGetLatestDays);
                    if (lastFetch < minimumLastFetchDate)
                    {
                        LogWriter.Debug("Fetch date [" + lastFetch + "] exceeds threshold of [" + ApplicationLogic.MaxGetLatestDays + "] changed to [" + minimumLastFetchDate + "]");
                        lastFetch = minimumLastFetchDate;
                    }

                    try
                    {
                        LogWriter.Debug("Fetching [" + lastFetchUrl + "] LastFetch [" + lastFetch + "]");
                        TimeSpan fetchTimeSpan = now - lastFetch;
                        string processorMsg = filterMode.Equals(FilterMode.Include) ? "followed " : "";
                        string moreUrlPageMsg = "";

                        if (!string.IsNullOrEmpty(_datasources[_datasourceCursor].GenreMoreURL))
                        {
                            NameValueCollection moreUrlNameValuePairs = StringHelper.GetNameValuePairsFromQueryString(_datasources[_datasourceCursor].GenreMoreURL);

                            if (moreUrlNameValuePairs.AllKeys.Contains("page"))
                            {
                                moreUrlPageMsg = "page " + moreUrlNameValuePairs.Get("page") + " of data";
                            }
                            else if (moreUrlNameValuePairs.AllKeys.Contains("pg"))
                            {
                                moreUrlPageMsg = "page " + moreUrlNameValuePairs.Get("pg") + " of data";
                            }
                            else if (moreUrlNameValuePairs.AllKeys.Contains("page_number"))
                            {
                                moreUrlPageMsg = "page " + moreUrlNameValuePairs.Get("page_number") + " of data";
                            }
                        }

                        // No page information, so describe the data by its start date
                        if (String.IsNullOrEmpty(moreUrlPageMsg))
                        {
                            moreUrlPageMsg = "data since " + lastFetch.ToLongDateString();
                        }

                        if (!String.IsNullOrEmpty(moreUrlPageMsg))
                        {
                            moreUrlPageMsg = " (" + moreUrlPageMsg + ")";
                        }

                        ApplicationLogic.RaiseUpdateJobLabelEvent("Fetching " + Math.Ceiling(fetchTimeSpan.TotalDays) +
                                                                 " days " + processorMsg + "music from " +
                                                                 _datasources[_datasourceCursor].GetLabel() + moreUrlPageMsg + "..");

                        // A ContentFetchException from this call is logged and rethrown below,
                        // leaving the stored times unchanged.
                        tracks = _datasources[_datasourceCursor].GetTrackDataChunk(lastFetch, now);
                    }
                    catch (ContentFetchException fetchException)
                    {
                        LogWriter.Error("ContentFetchException [" + fetchException.Message + "]");
                        throw;
                    }

                    // Stores the start time only after the genre's last page, as in GetNextChunk.
                    if (!_datasources[_datasourceCursor].GenreHasMore())
                    {
                        if (!_lastFetchTimes.ContainsKey(lastFetchUrlKey))
                        {
                            _lastFetchTimes.Add(lastFetchUrlKey, now);
                        }
                        else
                        {
                            _lastFetchTimes[lastFetchUrlKey] = now;
                        }
                    }
                }
                else
                {
                    tracks = new List<DLL_Track>();
                }
            }
            else
            {
                tracks = new List<DLL_Track>();
            }

            return tracks;
        }


        /// <summary>
        /// Same flow as GetPopularTracksChunk: cursor advance, clamped default start date, progress
        /// label, chunk fetch, and storing the start time when the genre completes.
        /// </summary>
        public List<DLL_Track> GetTracksFromChartChunk(FilterMode filterMode, string customKey)
        {
            LogWriter.Debug("GetNextChunk()");
            List<DLL_Track> tracks;
            // Moves the cursor off -1 and past datasources that are finished or cannot get latest.
            while (_datasourceCursor < _datasources.Count &&
                   (_datasourceCursor == -1 ||
                    (!_datasources[_datasourceCursor].ChunksToFetch() || !_datasources[_datasourceCursor].CanGetLatest)))
            {
                _datasourceCursor++;
            }

            if (_datasourceCursor < _datasources.Count && ChunksToFetch())
            {
                DateTime lastFetch = GetDefaultFetchFromDate();

                DateTime now = DateTime.Now;

                // First see if the current URL is one that has a valid last fetch time (to speed up).
                string lastFetchUrl = _datasources[_datasourceCursor].GetCurrentChunkFetchURL();
                if (lastFetchUrl != null)
                {
                    // Shares the filter mode plus URL key format with the other chunk methods.
                    string lastFetchUrlKey = filterMode + lastFetchUrl;

                    // Do some adjustments to LastFetchDateTime if it's too close to or too far back.
                    DateTime minimumLastFetchDate = DateTime.Now.AddDays(-ApplicationLogic.MinGetLatestDays);
                    // Clamps the default start date into the window between MaxGetLatestDays and
                    // MinGetLatestDays ago.
                    if (lastFetch > minimumLastFetchDate)
                    {
                        LogWriter.Debug("Fetch date [" + lastFetch + "] exceeds threshold of [" + ApplicationLogic.MinGetLatestDays + "] changed to [" + minimumLastFetchDate + "]");
                        lastFetch = minimumLastFetchDate;
                    }

                    minimumLastFetchDate = DateTime.Now.AddDays(-ApplicationLogic.MaxGetLatestDays);
                    if (lastFetch < minimumLastFetchDate)
                    {
                        LogWriter.Debug("Fetch date [" + lastFetch + "] exceeds threshold of [" + ApplicationLogic.MaxGetLatestDays + "] changed to [" + minimumLastFetchDate + "]");
                        lastFetch = minimumLastFetchDate;
                    }

                    try
                    {
                        LogWriter.Debug("Fetching [" + lastFetchUrl + "] LastFetch [" + lastFetch + "]");
                        TimeSpan fetchTimeSpan = now - lastFetch;
                        string processorMsg = filterMode.Equals(FilterMode.Include) ? "followed " : "";
                        string moreUrlPageMsg = "";

                        if (!string.IsNullOrEmpty(_datasources[_datasourceCursor].GenreMoreURL))
                        {
                            NameValueCollection moreUrlNameValuePairs = StringHelper.GetNameValuePairsFromQueryString(_datasources[_datasourceCursor].GenreMoreURL);

                            if (moreUrlNameValuePairs.AllKeys.Contains("page"))
                            {
                                moreUrlPageMsg = "page " + moreUrlNameValuePairs.Get("page") + " of data";
                            }
                            else if (moreUrlNameValuePairs.AllKeys.Contains("pg"))
                            {
                                moreUrlPageMsg = "page " + moreUrlNameValuePairs.Get("pg") + " of data";
                            }
                            else if (moreUrlNameValuePairs.AllKeys.Contains("page_number"))
                            {
                                moreUrlPageMsg = "page " + moreUrlNameValuePairs.Get("page_number") + " of data";
                            }
                        }

                        // No page information, so describe the data by its start date
                        if (String.IsNullOrEmpty(moreUrlPageMsg))
                        {
                            moreUrlPageMsg = "data since " + lastFetch.ToLongDateString();
                        }

                        if (!String.IsNullOrEmpty(moreUrlPageMsg))
                        {
                            moreUrlPageMsg = " (" + moreUrlPageMsg + ")";
                        }

                        ApplicationLogic.RaiseUpdateJobLabelEvent("Fetching " + Math.Ceiling(fetchTimeSpan.TotalDays) +
                                                                 " days " + processorMsg + "music from " +
                                                                 _datasources[_datasourceCursor].GetLabel() + moreUrlPageMsg + "..");

                        // ContentFetchException is logged and rethrown below without touching the
                        // stored times.
                        tracks = _datasources[_datasourceCursor].GetTrackDataChunk(lastFetch, now);
                    }
                    catch (ContentFetchException fetchException)
                    {
                        LogWriter.Error("ContentFetchException [" + fetchException.Message + "]");
                        throw;
                    }

                    // Only a completed genre records its fetch start time.
                    if (!_datasources[_datasourceCursor].GenreHasMore())
                    {
                        if (!_lastFetchTimes.ContainsKey(lastFetchUrlKey))
                        {
                            _lastFetchTimes.Add(lastFetchUrlKey, now);
                        }
                        else
                        {
                            _lastFetchTimes[lastFetchUrlKey] = now;
                        }
                    }
                }
                else
                {
                    tracks = new List<DLL_Track>();
                }
            }
            else
            {
                tracks = new List<DLL_Track>();
            }

            return tracks;
        }


        /// <summary>
        /// Builds the RESOLVE tag read by UrlNeedsResolving and ResolveExtendedTrackData; for
        /// example name "X" and URL "u" give "RESOLVE[X]:u".
        /// </summary>
        public static string FormatUrlAsNeedsResolving(string rawUrl, string datasourceName)
        {
            return "RESOLVE[" + datasourceName + "]:" + rawUrl;
        }

        /// <summary>
        /// Builds the SESSION tag read by GetSessionPreviewUrl; the raw URL may hold the
        /// placeholder that is later replaced by a session key.
        /// </summary>
        public static string FormatUrlAsNeedsSession(string rawUrl, string sessionSourceName)
        {
            return "SESSION[" + sessionSourceName + "]:" + rawUrl;
        }

        /// <summary>
        /// Returns everything after the first "]:" of a RESOLVE-tagged URL; any other URL is logged
        /// and gives null.
        /// </summary>
        public static string GetResolveUrl(string url)
        {
            if (UrlNeedsResolving(url))
            {
                return ExtractFollowUrlFromPreviewUrl(url);
            }

            LogWriter.Warn("No resolve URL found from [" + url + "]");
            return null;
        }

        /// <summary>
        /// For a SESSION-tagged URL, looks up the session key of the named source through
        /// SessionManager and returns the untagged URL with the key in place of the placeholder.
        /// When the tag, name or key is missing, the input is returned unchanged, prefix included.
        /// </summary>
        public static string GetSessionPreviewUrl(string url)
        {
            if (UrlNeedsSession(url))
            {
                string sessionSourceName = ExtractSessionSourceNameFromPreviewUrl(url);

                if (sessionSourceName != null && !sessionSourceName.Equals(""))
                {
                    string sessionKey = SessionManager.GetSessionKey(sessionSourceName);

                    if (sessionKey != null && !sessionKey.Equals(""))
                    {
                        return ExtractSessionUrlFromPreviewUrl(url, sessionKey);
                    }
                }
            }

            LogWriter.Warn("No session based URL found from [" + url + "]");
            return url;
        }

        /// <summary>
        /// Checks the track's preview URL for the RESOLVE prefix.
        /// </summary>
        public bool TrackPreviewUrlNeedsResolving(DLL_Track trackToCheck)
        {
            return UrlNeedsResolving(trackToCheck.GetPreviewURL());
        }

        /// <summary>
        /// Checks the track's preview URL for the SESSION prefix.
        /// </summary>
        public bool TrackPreviewUrlNeedsSession(DLL_Track trackToCheck)
        {
            return UrlNeedsSession(trackToCheck.GetPreviewURL());
        }

        /// <summary>
        /// Ordinal-sensitive test: the tag must be at the very start and in upper case.
        /// </summary>
        public static bool UrlNeedsResolving(string url)
        {
            return url.StartsWith("RESOLVE[");
        }

        /// <summary>
        /// The tag must be at the very start and in upper case.
        /// </summary>
        public static bool UrlNeedsSession(string url)
        {
            return url.StartsWith("SESSION[");
        }

        /// <summary>
        /// 8 is the length of "RESOLVE[". The length argument endIndex - 8 equals the name length
        /// only when the tag starts at index 0, which UrlNeedsResolving guarantees for its caller.
        /// For "RESOLVE[Abc]:u" the end index is 11, so Substring(8, 3) gives "Abc". Because the
        /// first "]:" ends the name, a name cannot contain "]:".
        /// </summary>
        private static string ExtractDatasourceNameFromPreviewUrl(string url)
        {
            int beginIndex = url.IndexOf("RESOLVE[", StringComparison.Ordinal);
            int endIndex = url.IndexOf("]:", StringComparison.Ordinal);

            if (beginIndex > -1 && endIndex > -1)
            {
                string sourceName = url.Substring(beginIndex + 8, endIndex - 8);
                LogWriter.Debug("Extracted datasource [" + sourceName + "] from URL [" + url + "]");
                return sourceName;
            }

            LogWriter.Debug("No datasource found in URL [" + url + "]");
            return null;
        }

        /// <summary>
        /// "SESSION[" is also 8 characters long, so the same arithmetic applies: the tag must start
        /// at index 0, and "SESSION[Abc]:u" gives "Abc".
        /// </summary>
        private static string ExtractSessionSourceNameFromPreviewUrl(string url)
        {
            int beginIndex = url.IndexOf("SESSION[", StringComparison.Ordinal);
            int endIndex = url.IndexOf("]:", StringComparison.Ordinal);

            if (beginIndex > -1 && endIndex > -1)
            {
                string sourceName = url.Substring(beginIndex + 8, endIndex - 8);
                LogWriter.Debug("Extracted session source [" + sourceName + "] from URL [" + url + "]");
                return sourceName;
            }

            LogWriter.Debug("No session source found in URL [" + url + "]");
            return null;
        }

        /// <summary>
        /// Everything after the first "]:"; callers check the prefix before calling it.
        /// </summary>
        private static string ExtractFollowUrlFromPreviewUrl(string url)
        {
            int endIndex = url.IndexOf("]:", StringComparison.Ordinal);
            return url.Substring(endIndex + 2);
        }

        /// <summary>
        /// Strips the tag, then replaces every occurrence of the placeholder with the session key.
        /// </summary>
        private static string ExtractSessionUrlFromPreviewUrl(string url, string sessionKey)
        {
            int endIndex = url.IndexOf("]:", StringComparison.Ordinal);
            string fullUrl = url.Substring(endIndex + 2);
            return fullUrl.Replace("__SESSION-KEY__", sessionKey);
        }

        /// <summary>
        /// Cascades before saving so the datasources match what is written; it saves last fetch
        /// times, suppressed genres and datasource settings through DataAccessManager.
        /// </summary>
        public void Persist()
        {
            CascadeSupressedGenres();
            CascadeDatasourceSettings();

            // Save the cached datetimes of the last fetch.
            _dataAccessManager.SaveLastFetchTimes(_lastFetchTimes);
            // Save the suppressed genres.
            _dataAccessManager.SaveSupressedGenres(_suppressedGenres);
            _dataAccessManager.SaveDatasourceSettings(_datasourceSettings);
        }

        /// <summary>
        /// Starts from one named datasource and switches to another when the cover URL contains
        /// that store's text; the later check wins if both match. A name that is not registered
        /// leaves ds null.
        /// </summary>
        public string DownloadCoverArt(DLL_Track track, string targetPath)
        {
            TrackDatasource ds = GetRegisteredDatasourceByName("JunoDownload");

            if (track.CoverURL.Contains("traxsource.com"))
            {
                ds = GetRegisteredDatasourceByName("Traxsource");
            }

            if (track.CoverURL.Contains("beatport"))
            {
                ds = GetRegisteredDatasourceByName("Beatport");
            }
            return ds.DownloadTrackCoverArt(track, targetPath);
        }
    }
}
