// Stand-in for Microsoft.AspNet.WebApi.Cors (not served by any registry here): only the constructor
// that ThemeController calls. It gives Access-Control-Allow-Origin to a response whose request has an Origin.
using System;
using System.Linq;
using System.Web.Http.Filters;

namespace System.Web.Http.Cors
{
    public class EnableCorsAttribute : ActionFilterAttribute
    {
        private readonly string[] origins;

        /// <summary>
        /// Headers and methods are ignored here; the library applies them to preflight responses.
        /// </summary>
        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            this.origins = origins.Split(',').Select(o => o.Trim()).ToArray();
        }

        public override void OnActionExecuted(HttpActionExecutedContext context)
        {
            var origin = context.Request.Headers.Contains("Origin") ? context.Request.Headers.GetValues("Origin").First() : null;
            if (context.Response == null || origin == null)
            {
                return;
            }

            if (origins.Contains("*"))
            {
                context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            }
            else if (origins.Contains(origin, StringComparer.OrdinalIgnoreCase))
            {
                context.Response.Headers.Add("Access-Control-Allow-Origin", origin);
            }
        }
    }
}
