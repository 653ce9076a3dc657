/*
 * The four HTTP request methods available to this HTTP client.
 */
namespace CloudInteractionManager.BackBlaze.Client.Http
{
    public enum WebRequestMethodEnum
    {
        GET,
        POST,
        DELETE,
        PUT
    }
}
