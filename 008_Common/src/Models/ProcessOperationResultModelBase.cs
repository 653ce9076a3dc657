/*
 * An operation result with an int processed code and a separate string code.
 */
namespace Common.Models
{
    public class ProcessOperationResultModelBase
    {
        public int ProcessedCode { get; set; }
        public string ProcessedCodeStr { get; set; }
    }
}
