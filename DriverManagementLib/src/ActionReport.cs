/*
 * A report's type and text, settable only inside this library, carried to subscribers by
 * ManagerBase.ProgressReport.
 */
namespace DriverManagementLib
{
    public struct ActionReport
    {
        public ActionType ActionType { get; internal set; }
        public string ActionDescription { get; internal set; }
        public ActionReport(ActionType actionType, string actionDescription)
        {
            this.ActionType = actionType;
            this.ActionDescription = actionDescription;
        }
    }
}
