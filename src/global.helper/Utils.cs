/*
 * Reads application files and converts paths; GetObjectJson parses a file's text with Json.NET
 * into a dynamic object.
 */
using System.IO;
using System.Web;
using Newtonsoft.Json;

namespace global.helper
{
    public static class Utils
    {
        public static dynamic GetObjectJson(string path)
        {
            return JsonConvert.DeserializeObject(GetContentFile(path));
        }

        public static string GetContentFile(string path)
        {
            return File.ReadAllText(path);
        }

        public static string GetUrlPath(string path)
        {
            // This expects the path to start with the app root, e.g. root "C:\site\" and
            // "C:\site\Content\x" gives "Content/x".
            return path.Substring(HttpRuntime.AppDomainAppPath.TrimEnd('/', '\\').Length).Replace('\\', '/').TrimStart('/');
        }
    }
}
