/*
 * Base class for progress reporting: subclasses call OnActionReport, which wraps the report in
 * event args and raises ProgressReport synchronously on the caller's thread; when nothing is
 * subscribed, the report is dropped.
 */
using System;

namespace DriverManagementLib
{
    public class ActionReportEventArgs : EventArgs
    {
        public ActionReport Args { get; } // readonly

        internal ActionReportEventArgs(ActionReport args)
        {
            this.Args = args;
        }
    }

    public abstract class ManagerBase
    {
        
        public event EventHandler<ActionReportEventArgs> ProgressReport;
        protected ManagerBase()
        {   
        }
        protected virtual void OnActionReport(ActionReport report)
        {
            
            ActionReportEventArgs e = new ActionReportEventArgs(report);
            ProgressReport?.Invoke(this, e);
            
        }

    }
}
