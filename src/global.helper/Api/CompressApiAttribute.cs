/*
 * Compresses an action's response body after the action has run, using gzip or deflate when the
 * request's Accept-Encoding lists either one.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Filters;

namespace global.helper.Api
{
    public class CompressApiAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext context)
        {
            var response = context.Response;
            // Takes whichever of gzip or deflate appears first in the header and ignores quality
            // values, so "deflate, gzip" selects deflate.
            var encoding = context.Request.Headers.AcceptEncoding
                .Select(e => e.Value.ToLowerInvariant())
                .FirstOrDefault(e => e == "gzip" || e == "deflate");
            if (response == null || response.Content == null || encoding == null)
            {
                return;
            }

            var body = response.Content.ReadAsByteArrayAsync().Result;
            var output = new MemoryStream();
            // The compressor must be disposed before output.ToArray, because it writes its final
            // bytes on close.
            using (Stream zip = encoding == "gzip"
                ? (Stream)new GZipStream(output, CompressionMode.Compress)
                : new DeflateStream(output, CompressionMode.Compress))
            {
                zip.Write(body, 0, body.Length);
            }

            // The new content carries only the original content type plus the encoding; other
            // original content headers are not copied.
            var content = new ByteArrayContent(output.ToArray());
            content.Headers.ContentType = response.Content.Headers.ContentType;
            content.Headers.ContentEncoding.Add(encoding);
            response.Content = content;
        }
    }
}
