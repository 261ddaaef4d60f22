/*
 * Defines the base record for a tracked user action: an ID, a timestamp, an ActionCode saying what
 * happened, an ActionStatus and an untyped Data payload, along with the ActionSyncAddToShortlist
 * subclass. The XmlInclude list names each subclass defined alongside it, plus a filter-action
 * list, so XmlSerializer can write and read derived actions and their payloads through the Action
 * and object types. Constructors that take no date stamp local time with DateTime.Now, those that
 * take no status use Fresh, and those that take no id use 0.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(ActionAddToShortlist))]
    [XmlInclude(typeof(ActionAddToSollavanCart))]
    [XmlInclude(typeof(ActionAddToStoreCart))]
    [XmlInclude(typeof(ActionInAppMessageRead))]
    [XmlInclude(typeof(ActionCustomEvent))]
    [XmlInclude(typeof(ActionSyncAddHistory))]
    [XmlInclude(typeof(ActionSyncAddMultipleToPlaylist))]
    [XmlInclude(typeof(ActionSyncAddToShortlist))]
    [XmlInclude(typeof(ActionSyncRemoveFromShortlist))]
    [XmlInclude(typeof(ActionSyncRemoveFromPlaylist))]
    [XmlInclude(typeof(ActionSyncChangeSources))]
    [XmlInclude(typeof(ActionSyncUpdateFilters))]
    [XmlInclude(typeof(List<SyncUpdateFiltersAction>))]
    [XmlInclude(typeof(ActionSyncMarkListened))]
    [XmlInclude(typeof(ActionSyncMarkNotListened))]
    [XmlInclude(typeof(ActionSyncMultiMarkListened))]
    [XmlInclude(typeof(ActionSyncCustomEvent))]
    [XmlInclude(typeof(ActionSyncUpdateMultipleToShortlist))]
    [XmlInclude(typeof(ActionSyncLastFetchTimesChanged))]
    public class Action
    {
        /// <summary>
        /// Every constructor without an id argument sets this to 0.
        /// </summary>
        public long ID { get; set; }
        public DateTime Date { get; set; }
        public ActionCode Code { get; set; }
        public ActionStatus Status { get; set; }
        /// <summary>
        /// Untyped payload whose runtime type depends on Code, for example a DLL_Track for
        /// shortlist actions or a List&lt;DLL_Track&gt; for cart actions; the subclasses set it.
        /// </summary>
        public object Data { get; set; }

        public Action(int id, DateTime date, ActionCode code, ActionStatus status)
        {
            ID = id;
            Date = date;
            Code = code;
            Status = status;
        }
        
        public Action(DateTime date, ActionCode code, ActionStatus status, object data)
        {
            ID = 0;
            Date = date;
            Code = code;
            Status = status;
            Data = data;
        }

        public Action(DateTime date, ActionCode code, ActionStatus status)
        {
            ID = 0;
            Date = date;
            Code = code;
            Status = status;
        }

        /// <summary>
        /// Stamps the current local time and Fresh status, for an action recorded as it happens.
        /// </summary>
        public Action(ActionCode code, object data)
        {
            ID = 0;
            Date = DateTime.Now;
            Code = code; 
            Status = ActionStatus.Fresh;
            Data = data;
        }

        public Action(ActionCode code)
        {
            ID = 0;
            Date = DateTime.Now;
            Code = code;
            Status = ActionStatus.Fresh;
        }

        /// <summary>
        /// Parameterless form used by XmlSerializer; Code stays at its default enum value and Data
        /// stays null.
        /// </summary>
        public Action()
        {
            ID = 0;
            Date = DateTime.Now;
            Status = ActionStatus.Fresh;
        }
    }

    /// <summary>
    /// Wraps one DLL_Track in Data under the SyncAddToShortlist code.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(DLL_Track))]
    public class ActionSyncAddToShortlist : Action
    {
        public ActionSyncAddToShortlist() 
            : base()
        { }

        public ActionSyncAddToShortlist(DLL_Track track)
            : base(ActionCode.SyncAddToShortlist)
        {
            Data = track;
        }

        /// <summary>
        /// Rebuilds a stored action: the base sets Code, the current time and Fresh, and then the
        /// stored id, date and status overwrite the last three.
        /// </summary>
        public ActionSyncAddToShortlist(long id, DateTime date, ActionStatus status, DLL_Track track)
            : base(ActionCode.SyncAddToShortlist)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = track;
        }
    }
}
