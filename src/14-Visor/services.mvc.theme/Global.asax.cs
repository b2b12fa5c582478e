/*
 * Runs WebApiConfig.Register once at application start to configure Web API routing.
 */
using System.Web.Http;

namespace services.mvc.theme
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
