/*
 * Serves HTML templates and view packages as JSON, looking them up on disk through the catalog in
 * ~/Content/global.json. Each public action picks a private builder that reads the catalog,
 * matches files by name and returns an anonymous object holding the HTML, the application's base
 * path and the Referer. When the lookup fails, the exception becomes the response: its encoded
 * message replaces the HTML, its stack trace goes in error, and status is set to 400 inside the
 * body. Theme responses also carry the optional serviceCss and serviceJs app settings, while view
 * responses list the versioned URLs of the package's script and style files.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using global.helper;
using global.helper.Api;
using Newtonsoft.Json;

namespace services.mvc.theme.Controllers
{
    /// <summary>
    /// Accepts requests from any origin, with any header and method, and the responses go through
    /// the CompressApi filter.
    /// </summary>
    [EnableCors("*", "*", "*")]
    [CompressApi()]
    public class ThemeController : ApiController
    {
        /// <summary>
        /// The same action answers under both the v1 and api prefixes.
        /// </summary>
        [Route("v1/Theme/{theme}/{layout}")]
        [Route("api/Theme/{theme}/{layout}")]
        public IHttpActionResult Get(string theme, string layout)
        {
            JsonSerializerSettings jSettings = new JsonSerializerSettings();
            jSettings.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;

            return Json(this.GetTheme(theme, layout), jSettings);
        }

        [Route("v1/Theme/{view}")]
        [Route("api/Theme/{view}")]
        public IHttpActionResult Get(string view)
        {
            JsonSerializerSettings jSettings = new JsonSerializerSettings();
            jSettings.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;

            return Json(this.GetView(view), jSettings);
        }

        /// <summary>
        /// Collects every file in the views catalog whose base name equals the view, compared
        /// without regard to case, and sorts them by extension into HTML, script and style lists.
        /// </summary>
        private object GetView(string view)
        {
            int status = 200;
            string error = "";
            string html = "";
            string global = System.Web.HttpContext.Current.Server.MapPath("~/Content/global.json");

            dynamic catalog = Utils.GetObjectJson(global);
            string pathView = "";

            string urlApp = System.Web.HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);
            // If the request has no Referer header, the base URL is returned in its place.
            string referer = urlApp;
            var js = new List<string>();
            var css = new List<string>();

            if (System.Web.HttpContext.Current.Request.Headers.AllKeys.Contains("Referer"))
            {
                referer = System.Web.HttpContext.Current.Request.Headers["Referer"].ToString();
            }

            try
            {
                string dir = catalog.views;
                // Only the first level of subdirectories is scanned, so files lying directly in
                // the views folder or nested deeper are never matched.
                string[] dirs = Directory.GetDirectories(System.Web.HttpContext.Current.Server.MapPath(dir));
                pathView = Utils.GetUrlPath(System.Web.HttpContext.Current.Server.MapPath(dir));

                foreach (string dirAux in dirs)
                {
                    string[] files = Directory.GetFiles(dirAux);
                    foreach (string path in files)
                    {
                        if (System.IO.Path.GetFileNameWithoutExtension(path).ToLower() == view.ToLower())
                        {
                            FileInfo fi = new FileInfo(path);

                            if (path.ToLower().Contains(".html") || path.ToLower().Contains(".cshtml"))
                            {
                                // When several matching files are HTML, their contents are joined
                                // in the order the directories are listed.
                                html += Utils.GetContentFile(path);
                            }

                            if (path.ToLower().Contains(".js"))
                            {
                                // The version query is the file's last write time, so the URL
                                // changes whenever the file is rewritten; each entry starts with a
                                // literal "@".
                                js.Add(string.Format("@{0}/{1}?v={2}", urlApp, Utils.GetUrlPath(path), fi.LastWriteTime.ToString("ddMMyyyyHHmmss")));
                            }

                            if (path.ToLower().Contains(".css"))
                            {
                                css.Add(string.Format("@{0}/{1}?v={2}", urlApp, Utils.GetUrlPath(path), fi.LastWriteTime.ToString("ddMMyyyyHHmmss")));
                            }
                        }
                    }
                }

                // A package that has scripts or styles but no HTML file still counts as missing.
                if (html.Length == 0)
                {
                    throw new Exception(string.Format("El paquete de vista [{0}] no existe en el catálogo.", view));
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing views folder, ends up here, and the message is
                // HTML-encoded before it goes into the paragraph.
                html = string.Format("<p>{0}</p>", HttpUtility.HtmlEncode(ex.Message));
                error = ex.StackTrace;
                status = 400;
            }

            return new
            {
                html = html,
                path = string.Format("{0}/{1}", urlApp, pathView),
                referer = referer,
                status = status,
                error = error,
                css = css,
                js = js,
            };
        }

        /// <summary>
        /// Finds the theme's entry in the catalog and returns the file from its folder whose name
        /// contains the layout text, falling back to the theme's default section file when no file
        /// matches.
        /// </summary>
        private object GetTheme(string theme, string layout)
        {
            int status = 200;
            string error = "";
            string html = "";
            string global = System.Web.HttpContext.Current.Server.MapPath("~/Content/global.json");

            dynamic catalog = Utils.GetObjectJson(global);

            string urlApp = System.Web.HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);
            string pathTheme = "";
            string referer = urlApp;
            string serviceCss = "";
            string serviceJs = "";

            if (System.Web.HttpContext.Current.Request.Headers.AllKeys.Contains("Referer"))
            {
                referer = System.Web.HttpContext.Current.Request.Headers["Referer"].ToString();
            }

            try
            {
                bool findTheme = false;
                bool findLayout = false;
                string pathPartial = "";
                string nameSection = "";
                string htmlPartial = "";

                if (System.Configuration.ConfigurationManager.AppSettings.AllKeys.Contains("serviceCss"))
                {
                    serviceCss = System.Configuration.ConfigurationManager.AppSettings["serviceCss"].ToString();
                }

                if (System.Configuration.ConfigurationManager.AppSettings.AllKeys.Contains("serviceJs"))
                {
                    serviceJs = System.Configuration.ConfigurationManager.AppSettings["serviceJs"].ToString();
                }

                // Each catalog entry is compared by exact, case-sensitive name, and the first
                // match supplies the folder path and the name of the fallback section.
                foreach (var temVal in catalog.theme)
                {
                    if (temVal.Name == theme)
                    {
                        var value = temVal.Value;
                        pathPartial = value.path;
                        nameSection = value.noFound;
                        findTheme = true;
                        break;
                    }
                }

                if (findTheme)
                {
                    string[] files = Directory.GetFiles(System.Web.HttpContext.Current.Server.MapPath(pathPartial));
                    foreach (string path in files)
                    {
                        // An empty noFound value turns the fallback off, because otherwise every
                        // file name would contain it.
                        if (nameSection.Length > 0 && System.IO.Path.GetFileName(path).Contains(nameSection))
                        {
                            htmlPartial = Utils.GetContentFile(path);
                        }

                        // This is a substring match, and a later matching file overwrites an
                        // earlier one, so the last match in listing order wins.
                        if (System.IO.Path.GetFileName(path).Contains(layout))
                        {
                            html = Utils.GetContentFile(path);
                            findLayout = true;
                        }
                    }

                    // sino se encuentra el layout, se le asigna la sección por defecto
                    if (!findLayout && nameSection.Length > 0)
                    {
                        findLayout = true;
                        html = htmlPartial;
                    }

                    // The path is computed only when the theme is found; for an unknown theme it
                    // stays empty and the response path is just the base URL with a trailing
                    // slash.
                    pathTheme = Utils.GetUrlPath(System.Web.HttpContext.Current.Server.MapPath(pathPartial));

                    if (!findLayout)
                    {
                        throw new Exception(string.Format("El Layout [{1}] de la plantilla [{0}] no existe en el catálogo.", theme, layout));
                    }
                }
                else
                {
                    throw new Exception(string.Format("La plantilla [{0}] no existe en el catálogo.", theme));
                }
            }
            catch (Exception ex)
            {
                html = string.Format("<p>{0}</p>", HttpUtility.HtmlEncode(ex.Message));
                error = ex.StackTrace;
                status = 400;
            }

            return new
            {
                html = html,
                path = string.Format("{0}/{1}", urlApp, pathTheme),
                serviceCss = serviceCss,
                serviceJs = serviceJs,
                referer = referer,
                status = status,
                error = error
            };
        }
    }
}
