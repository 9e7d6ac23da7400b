/*
 * Carries the final result of a solution search, adding the found documents to the error,
 * cancellation flag and state kept by the base AsyncCompletedEventArgs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using VellaTia.Common;
using VellaTia.Harvesters;

namespace VellaTia.Controller
{
    public class FindSolutionsCompletedEventArgs : AsyncCompletedEventArgs
    {
        public FindSolutionsCompletedEventArgs(Dictionary<string, List<object>> foundDocuments, 
            Exception error, bool cancelled, object state) : base(error, cancelled, state)
        {
            FoundDocuments = foundDocuments;
            // TaskId repeats the state object handed to the base.
            TaskId = state;
        }
        public Dictionary<string, List<object>> FoundDocuments { get; private set; }
        public object TaskId { get; private set; }
    }
}
