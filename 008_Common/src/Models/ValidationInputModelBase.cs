/*
 * Empty base type for provider validation inputs such as Azure and BackBlaze.
 */
namespace Common.Models
{
    public class ValidationInputModelBase
    {
    }
}
