/*
 * Shape for any result carrying an error message and int code.
 */
namespace Common.Interfaces
{
    public interface IGeneralErrorsFormat
    {
        string ErrorMessage { get; set; }
        int ErrorCode { get; set; }
    }
}
