/*
 * Has no members; it serves as the common type for validation parameters.
 */
namespace ReplicatorCommon
{
    public class ValidationParamsBase
    {
    }
}
