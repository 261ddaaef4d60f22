/*
 * Wraps a list of RemoteAction records; the parameterless constructor starts with an empty list,
 * and the other keeps the caller's list reference.
 */
using System.Collections.Generic;

using APICommon.ActionTracking;

namespace APICommon
{
    public class ActionStats
    {
        public List<RemoteAction> Actions { get; set; }

        public ActionStats()
        {
            Actions = new List<RemoteAction>();
        }

        public ActionStats(List<RemoteAction> actions)
        {
            Actions = actions;
        }
    }
}
