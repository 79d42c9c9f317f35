/*
 * Outcome of a manager operation, with two values for existence checks.
 */
namespace DriverManagementLib
{
    public enum OperationResult
    {
        Success,
        Failure,
        Exist,
        NotExist
    }
}
