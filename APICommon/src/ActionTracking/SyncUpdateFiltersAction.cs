/*
 * Pairs one filter change type with the DLL_Filter it applies to; lists of these make up the Data
 * of ActionSyncUpdateFilters.
 */
using System;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    public class SyncUpdateFiltersAction
    {
        public SyncUpdateFilterActionType UpdateFilterAction { get; set; }
        public DLL_Filter Filter { get; set; }

        /// <summary>
        /// Needed by XmlSerializer; both properties stay at their defaults.
        /// </summary>
        public SyncUpdateFiltersAction()
        { }

        public SyncUpdateFiltersAction(SyncUpdateFilterActionType updateFilterAction, DLL_Filter filter)
        {
            UpdateFilterAction = updateFilterAction;
            Filter = filter;
        }
    }
}
