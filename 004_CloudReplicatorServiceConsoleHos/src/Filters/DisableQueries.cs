/*
 * Rejects every request with a query string that reaches a decorated action, answering 400 with a
 * short text instead of running the action.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Linq;

namespace CloudReplicatorServiceConsoleHost.Filters
{
    public class DisableQueries : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            // Any() is true once at least one query key is present, so "/jobs?a=1" is rejected
            // while "/jobs" passes on to the base filter.
            if (context.HttpContext.Request.Query.Any())
            {
                context.HttpContext.Response.StatusCode = 400;
                context.Result = new ContentResult()
                {
                    Content = "Queries are not allowed",
                }; // Setting Result shortcircuits the pipeline and directly returns response to the client
                return;
            }
            base.OnActionExecuting(context);
        }
    }
}
