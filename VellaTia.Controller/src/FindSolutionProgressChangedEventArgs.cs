/*
 * Carries one progress report for a solution search: the percentage and state go to the base
 * ProgressChangedEventArgs, while the found documents, grouped under string keys, and a detail
 * text travel alongside.
 */
using System.Collections.Generic;
using System.ComponentModel;
using VellaTia.Common;
using VellaTia.Harvesters;

namespace VellaTia.Controller
{
    public class FindSolutionProgressChangedEventArgs : ProgressChangedEventArgs
    {
        public FindSolutionProgressChangedEventArgs(int progressPercentage,  string eventDetails,
            Dictionary<string, List<object>> foundDocuments, object state) : base(progressPercentage, state)
        {
            FoundDocuments = foundDocuments;
            EventDetails = eventDetails;
            // TaskId is the same object the base exposes as UserState, so either property yields
            // the identifier passed in.
            TaskId = state;
        }
        public Dictionary<string, List<object>> FoundDocuments { get; private set; }
        public string EventDetails { get; private set; }
        public object TaskId { get; private set; }
    }
}
