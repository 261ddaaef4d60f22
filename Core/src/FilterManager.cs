using System;
using System.Collections.Generic;
using APICommon;
using APICommon.ActionTracking;
using APICommon.Common;
using Core.AutoSync;
using log4net;
using System.Reflection;

namespace Core
{
	/// <summary>
	/// Summary description for FilterManager.
	/// </summary>
	public class FilterManager 
	{
        private readonly DataAccessManager _dataAccessManager;
		//common filters:
		private List<DLL_Filter> _filters = new List<DLL_Filter>();


        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public FilterManager(DataAccessManager setDataAccessManager)
	    {
            _dataAccessManager = setDataAccessManager;
			_filters = _dataAccessManager.LoadFilters();
		}

	    public bool HasIncludeFilters()
	    {
	        // Most loops go over a snapshot copy, so a handler that changes the list does not
	        // break the enumeration.
	        foreach ( DLL_Filter filter in _filters.ToArray() )
			{
				if ( filter.GetActionString().Equals(FilterMode.Include.ToString()) )
					return true;
			}

	        return false;
	    }

	    public void ReloadFilters()
		{
			_filters = _dataAccessManager.LoadFilters();
		}

		public List<DLL_Filter> GetFiltersByKey(string sKey)
		{
			List<DLL_Filter> returnValue = new List<DLL_Filter>();

			foreach ( DLL_Filter filter in _filters.ToArray() )
			{
				if ( filter.HasKey(sKey) )
				{
					returnValue.Add(filter);
				}
			}

			return returnValue;
		}

	    public List<DLL_Filter> GetIncludeFiltersByKey(string sKey)
	    {
	        var returnValue = new List<DLL_Filter>();

	        foreach (DLL_Filter filter in _filters.ToArray())
	        {
	            // Uses the Inclusive flag, while HasIncludeFilters compares the action string;
	            // both are assumed to agree.
	            if (filter.Inclusive && filter.HasKey(sKey))
	            {
	                returnValue.Add(filter);
	            }
	        }

	        return returnValue;
	    }

		public List<DLL_Filter> GetFilters()
		{
			// Returns the live list, so callers can change it without going through sync
			// recording.
			return _filters;
		}

		public void AddFilter(string sKey, string sValue, string sType, bool inclusive, bool recordForAutoSync)
		{
			// Duplicates are judged on key and value only, so the same key and value with another
			// type or mode is not added again.
			if (!FilterExists(sKey, sValue))
			{
				AddFilter(new DLL_Filter(sKey, inclusive, sValue, sType), recordForAutoSync);
			}
		}

		private bool FilterExists(string sKey, string sValue)
		{
			foreach ( DLL_Filter filter in _filters.ToArray() )
			{
				if ( filter.Equals(sKey, sValue) )
				{
					return true;
				}
			}	
			
			return false;
		}

	    /// <summary>
	    /// A stricter match than the private overload: mode, key, type and value must all be equal.
	    /// </summary>
	    public bool FilterExists(DLL_Filter newFilter)
	    {
	        foreach (DLL_Filter filter in _filters.ToArray())
	        {
	            if (filter.Inclusive == newFilter.Inclusive && filter.Key.Equals(newFilter.Key) &&
	                filter.Type.Equals(newFilter.Type) && filter.Value.Equals(newFilter.Value))
	            {
	                return true;
	            }
	        }

	        return false;
	    }

		public void AddFilter(DLL_Filter newFilter, bool recordForAutoSync)
		{
			_filters.Add(newFilter);
			if (recordForAutoSync)
			{
				AutoSyncManager.RecordUpdateFilters(new List<DLL_Filter> { newFilter }, SyncUpdateFilterActionType.Add);
			}
		}

		public void AddFilters(List<DLL_Filter> filters, bool recordForAutoSync)
		{
			_filters.AddRange(filters);
			if (recordForAutoSync)
			{
				AutoSyncManager.RecordUpdateFilters(filters, SyncUpdateFilterActionType.Add);
			}
		}

		// Updates an exisiting filter
		// Or adds the filter if it doesn't exist
		public void UpdateFilter(string sKey, string sValue, string newType, bool inclusive, bool recordForAutoSync)
		{
			// Iterates the live list. That is fine because the method returns on the first match
			// and only adds after the loop.
			foreach ( DLL_Filter filterCompare in _filters )
			{
				if ( filterCompare.Key.Equals(sKey) && filterCompare.Value.Equals(sValue))
				{
					filterCompare.Inclusive = inclusive;
					filterCompare.Type = newType;
					if (recordForAutoSync)
					{
						AutoSyncManager.RecordUpdateFilters(new List<DLL_Filter> {filterCompare}, SyncUpdateFilterActionType.Update);
					}
				    return;
				}
			}

            AddFilter(sKey, sValue, newType, inclusive, recordForAutoSync);
		}

	    public void UpdateFilters(List<DLL_Filter> updatedFilters, bool recordForAutoSync)
	    {
	        
	        // Each updated filter changes only the first existing filter with the same key and
	        // value. Unmatched ones are added and skipped if a duplicate exists, and each change
	        // is recorded one at a time.
	        foreach (DLL_Filter updatedFilter in updatedFilters)
	        {
	            bool foundMatchingFilter = false;

	            foreach (DLL_Filter existingFilter in _filters)
	            {
	                if (existingFilter.Key.Equals(updatedFilter.Key) && existingFilter.Value.Equals(updatedFilter.Value))
	                {
	                    existingFilter.Inclusive = updatedFilter.Inclusive;
	                    existingFilter.Type = updatedFilter.Type;
	                    if (recordForAutoSync)
	                    {
	                        AutoSyncManager.RecordUpdateFilters(new List<DLL_Filter> { existingFilter }, SyncUpdateFilterActionType.Update);
	                    }
	                    foundMatchingFilter = true;
	                    break;
	                }
	            }

	            if (!foundMatchingFilter)
	            {
	                AddFilter(updatedFilter.Key, updatedFilter.Value, updatedFilter.Type, updatedFilter.Inclusive, recordForAutoSync);
	            }
	            

	        }
	    }

	    public void RemoveFilter(string sKey, string sValue, string sType, bool recordForAutoSync)
	    {
	        foreach (DLL_Filter filterCompare in _filters.ToArray())
	        {
	            // Removes only the first match on key, value and type.
	            if (filterCompare.Equals(sKey, sValue, sType))
	            {
	                _filters.Remove(filterCompare);
	                if (recordForAutoSync)
	                {
	                    AutoSyncManager.RecordUpdateFilters(new List<DLL_Filter> {filterCompare},
	                        SyncUpdateFilterActionType.Remove);
	                }
	                break;
	            }
	        }
	    }

	    public void RemoveFilters(List<DLL_Filter> filtersToRemove, bool recordForAutoSync)
		{
			// Every existing filter that matches any entry is removed. The whole input list is
			// recorded for sync, including entries that matched nothing.
			foreach ( DLL_Filter filterCompare in _filters.ToArray() )
			{
                foreach (DLL_Filter filterToRemove in filtersToRemove)
				{
					if ( filterCompare.Equals(filterToRemove.Key, filterToRemove.Value, filterToRemove.Type) )
					{
						_filters.Remove(filterCompare);
						break;
					}
				}

			}

			if (recordForAutoSync)
			{
				AutoSyncManager.RecordUpdateFilters(filtersToRemove, SyncUpdateFilterActionType.Remove);
			}
		}

	    public void RemoveFilters(bool recordForAutoSync)
	    {
	        _filters.Clear();
	        if (recordForAutoSync)
	        {
	            // Sends an empty list; the action type alone signals the clear.
	            AutoSyncManager.RecordUpdateFilters(new List<DLL_Filter>(),
	                SyncUpdateFilterActionType.Clear);
	        }
	    }

	    /// <summary>
		/// Find out how many tracks would be affected by a filter
		/// </summary>
		/// <param name="filterToTest"></param>
		/// <param name="oTracksToFilter"></param>
		/// <returns>Number of tracks filtered</returns>
		public static int TestFilter(DLL_Filter filterToTest, List<DLL_Track> oTracksToFilter)
		{
		    int returnValue = 0;

		    try
			{
				foreach ( DLL_Track track in oTracksToFilter )
				{
					if ( filterToTest.ShouldExclude(track) )
					{
                        returnValue++;
					}
				}
			}
			catch(Exception e)
			{
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Error while testing Filter"));
			}

			return returnValue;
		}

		/// <summary>
		/// Filter a list of tracks
		/// </summary>
		/// <param name="oTracksToFilter"></param>
		/// <param name="filterMode">Indentifies whether it's the include or exclude filters we should use.</param>
		/// <param name="bUpdateGUI"></param>
		public List<DLL_Track> FilterTracks(List<DLL_Track> oTracksToFilter, FilterMode filterMode, bool bUpdateGUI)
        {
            var returnValue = new List<DLL_Track>();
	        int nCount = 0;
			
			if ( bUpdateGUI && FilterStartEvent != null)
			{
				FilterStartEvent( oTracksToFilter.Count );
			}

			foreach ( DLL_Track oTrackToCompare in oTracksToFilter )
			{
				if ( bUpdateGUI )
				{
					nCount++;
					if ( FilterProgressEvent != null )
					{
						FilterProgressEvent(nCount);
					}
				}
					
					if ( !TrackShouldBeFilteredOut(oTrackToCompare, filterMode) )
					{
						returnValue.Add(oTrackToCompare);
					}

			}
				
			if ( bUpdateGUI && FilterFinishedEvent != null)
			{
				FilterFinishedEvent();
			}
				
			return returnValue;
		}

	/// <summary>
	/// Check whether a track needs to be included in the group of tracks to show, or should be filtered out.
	/// </summary>
	/// <param name="oTrackToCompare"></param>
	/// <param name="filterMode">Indentifies whether it's the include or exclude filters we should use.</param>
	/// <returns>True if the track should be filtered out. Otherwise false.</returns>
	private bool TrackShouldBeFilteredOut(DLL_Track oTrackToCompare, FilterMode filterMode)
		{
			// A null track is always kept.
			if ( _filters != null && oTrackToCompare != null )
			{
				var filtersToUse = new List<DLL_Filter>();

				foreach ( DLL_Filter filter in _filters.ToArray() )
				{
					// Both uses every filter; otherwise only filters whose action string equals
					// the mode name.
					if ( filterMode.Equals( FilterMode.Both) || 
						 filter.GetActionString().Equals(filterMode.ToString() )
					   )
					{
						filtersToUse.Add(filter);
					}
				}

				return TrackShouldBeFilteredOut(oTrackToCompare, filtersToUse );
			}

			return false;

		}


        /// <summary>
        /// Exclude wins over include. With any include filter present, a track must match at least
        /// one of them, e.g. include A plus exclude B drops anything not in A and anything in B.
        /// </summary>
        private bool TrackShouldBeFilteredOut(DLL_Track oTrackToCompare, List<DLL_Filter> filtersToUse)
	    {
            bool anInclusiveFilterExists = false;

			foreach ( DLL_Filter filter in filtersToUse )
			{
				if ( filter.IsExclude() && filter.Matches(oTrackToCompare) )
				{
                    // For filters that exclude tracks. If it's a match then we automatically exclude it. No need to check other filters.
					return true;
				}
			}

            // If we've got this far then the track has not been excluded, yet, so let's check inclusive filters.
            foreach (DLL_Filter filter in filtersToUse)
            {
                if (filter.IsInclude())
                {
                    anInclusiveFilterExists = true;

                    // Inclusive filters are used to exclude anything that doesn't match the filter. So if it IS a match then it should not be filtered, so we can stop checking.
                    if (filter.Matches(oTrackToCompare))
                    {
                        return false;
                    }
                }
            }

            // If we've got this far then the track has NOT been filtered and we currently have a track.
            // So, if there are any INCLUSIVE filters then these can only return false from within the loop. If we reach this point then we can return TRUE here.
            if (anInclusiveFilterExists)
            {
                return true;
            }
            return false;
        }

	    /// <summary>
	    /// Judges one filter on its own, without the exclude-first rule above.
	    /// </summary>
	    public bool TrackPassesThroughFilter(DLL_Track trackToTest, DLL_Filter filterToUse)
	    {
	        if (filterToUse.IsInclude())
	        {
	            if (filterToUse.Matches(trackToTest))
	            {
	                return true; // Match whilst filtering those separated tracks = track included.
	            }
	            return false;
	        }

	        if (filterToUse.Matches(trackToTest))
	        {
	            return false; // match whilst filtering for EXCLUDE = track NOT included.
	        }

	        return true;
	    }

	    public void Persist()
	    {
            _dataAccessManager.SaveFilters(_filters);
        }

        public event FilterManager.FilterStartEventHandler FilterStartEvent;

        public delegate void FilterStartEventHandler(int trackCount);

        public event FilterManager.FilterProgressEventHandler FilterProgressEvent;

        public delegate void FilterProgressEventHandler(int progress);

        public event FilterManager.FilterFinishedEventHandler FilterFinishedEvent;

        public delegate void FilterFinishedEventHandler();

    }
}
