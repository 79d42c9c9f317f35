/*
 * Marks a reported progress message as informational or as an error.
 */
namespace DriverManagementLib
{
    public enum ActionType
    {
        Info,
        Error
    }
}
