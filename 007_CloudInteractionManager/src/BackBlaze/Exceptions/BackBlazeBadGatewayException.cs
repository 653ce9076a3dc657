/*
 * HTTP exception fixed at status 502 with an empty message and error code.
 */
namespace CloudInteractionManager.BackBlaze.Exceptions
{
    public class BackBlazeBadGatewayException : BackBlazeHttpException
    {
        public BackBlazeBadGatewayException() : base(string.Empty, string.Empty, 502)
        {
        }
    }
}
