/*
 * An error reply holding the error text, a type string and an integer code.
 */
namespace Common.Models
{
    public class RequestErrorModel
    {
        public string Error { get; set; }

        public string ErrorType { get; set; }

        public int ErrorCode { get; set; }
    }
}
