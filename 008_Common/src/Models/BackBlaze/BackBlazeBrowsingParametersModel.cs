/*
 * Base browsing parameters reused unchanged for BackBlaze.
 */
namespace Common.Models.BackBlaze
{
    public class BackBlazeBrowsingParametersModel : BrowsingParametersModel
    {
    }
}
