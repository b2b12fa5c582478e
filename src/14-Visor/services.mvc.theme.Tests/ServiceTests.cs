/*
 * Runs end-to-end HTTP tests against a site process that is started once for the whole test class.
 * The Site fixture searches upward from the build output for the folder holding "stubs" and runs
 * its serve script with bash on port 8095. It polls api/values until the site answers and kills
 * the process tree when disposed. ServiceTests shares the fixture's HttpClient, and its Get helper
 * sends a GET with optional headers, unzips gzip bodies and parses the JSON. The tests cover the
 * sample values API, theme layouts and their error branches, gzip equivalence, and view packages
 * with their script files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace services.mvc.theme.Tests
{
    // Starts the site once, the way the README starts it, and stops it and all it started at the end.
    public sealed class Site : IDisposable
    {
        /// <summary>
        /// This must agree with the PORT set below; tests also expect returned paths to begin with
        /// it.
        /// </summary>
        public const string Url = "http://127.0.0.1:8095";
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(Url) };
        private readonly Process serve;

        public Site()
        {
            var root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                // TrimEnd makes GetDirectoryName step to the parent, e.g. "/a/b/bin/" becomes
                // "/a/b" rather than "/a/b/bin".
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }

            var start = new ProcessStartInfo("bash", Path.Combine(root, "stubs/iis/serve"));
            start.Environment["PORT"] = "8095";
            serve = Process.Start(start);
            // Polls up to 120 times, one second apart. Connection failures surface from .Result as
            // AggregateException and are swallowed so the loop retries.
            for (var i = 0; i < 120; i++)
            {
                try
                {
                    if (Http.GetAsync("api/values").Result.IsSuccessStatusCode) return;
                }
                catch (AggregateException) { }
                Thread.Sleep(1000);
            }
            // When the constructor throws, no fixture object exists to be disposed later, so the
            // process is killed here.
            Dispose();
            throw new Exception("the site did not start");
        }

        /// <summary>
        /// Kill(true) ends the whole process tree, so children started by the bash script stop too.
        /// </summary>
        public void Dispose() => serve.Kill(true);
    }

    /// <summary>
    /// IClassFixture shares one Site, and so one server process, across every test in this class.
    /// </summary>
    public class ServiceTests : IClassFixture<Site>
    {
        private readonly HttpClient http;

        public ServiceTests(Site site) => http = site.Http;

        private JsonElement Get(string url, out HttpResponseMessage response, params string[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            for (var i = 0; i < headers.Length; i += 2) request.Headers.Add(headers[i], headers[i + 1]);
            response = http.SendAsync(request).Result;
            Stream body = response.Content.ReadAsStream();
            // The client does not decompress automatically, so a gzip body is unwrapped here
            // before parsing.
            if (response.Content.Headers.ContentEncoding.Contains("gzip")) body = new GZipStream(body, CompressionMode.Decompress);
            return JsonDocument.Parse(body).RootElement;
        }

        [Fact]
        public void ValuesAnswersTheSampleApi()
        {
            // Raw text is compared, so the server's whitespace and element order must match
            // exactly.
            Assert.Equal("[\"value1\",\"value2\"]", Get("api/values", out _).GetRawText());
            Assert.Equal("value", Get("api/values/5", out _).GetString());
            var put = http.PutAsync("api/values/5", new StringContent("\"a\"", null, "application/json")).Result;
            Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);
        }

        [Fact]
        public void ThemeGivesItsLayout()
        {
            // The Origin header should bring back Access-Control-Allow-Origin, and the Referer
            // should be echoed as "referer".
            var json = Get("api/Theme/default/main", out var response, "Referer", "http://page/x", "Origin", "http://page");
            Assert.Equal(200, json.GetProperty("status").GetInt32());
            Assert.Contains("<header>Visor</header>", json.GetProperty("html").GetString());
            Assert.Equal(Site.Url + "/Content/themes/default", json.GetProperty("path").GetString());
            // These service addresses are expected on localhost regardless of Site.Url.
            Assert.Equal("http://localhost/services.mvc.css", json.GetProperty("serviceCss").GetString());
            Assert.Equal("http://localhost/services.mvc.js", json.GetProperty("serviceJs").GetString());
            Assert.Equal("http://page/x", json.GetProperty("referer").GetString());
            Assert.Equal("*", string.Join(",", response.Headers.GetValues("Access-Control-Allow-Origin")));
        }

        [Fact]
        public void ThemeBranches()
        {
            // An unknown layout in a known theme still reports status 200, with a noFound element
            // as the html.
            var missingLayout = Get("v1/Theme/default/other", out _);
            Assert.Equal(200, missingLayout.GetProperty("status").GetInt32());
            Assert.Contains("id=\"noFound\"", missingLayout.GetProperty("html").GetString());

            // An unknown theme reports 400 inside the JSON body and names the theme in brackets.
            var missingTheme = Get("api/Theme/nada/main", out _);
            Assert.Equal(400, missingTheme.GetProperty("status").GetInt32());
            Assert.Contains("[nada]", missingTheme.GetProperty("html").GetString());

            var zipped = Get("api/Theme/default/main", out var response, "Accept-Encoding", "gzip");
            Assert.Contains("gzip", response.Content.Headers.ContentEncoding);
            // Proves compression changes only the transfer: the decompressed body equals the plain
            // one.
            Assert.Equal(Get("api/Theme/default/main", out _).GetRawText(), zipped.GetRawText());
        }

        [Fact]
        public void ViewGivesItsPackage()
        {
            // A single segment after Theme asks for a view package rather than a theme layout.
            var json = Get("api/Theme/home", out _);
            Assert.Equal(200, json.GetProperty("status").GetInt32());
            Assert.Contains("class=\"home\"", json.GetProperty("html").GetString());
            Assert.Single(json.GetProperty("css").EnumerateArray());
            var js = Assert.Single(json.GetProperty("js").EnumerateArray()).GetString();
            // Each script entry is "@" plus an absolute URL with a version query; Substring(1)
            // drops the "@" so the file itself can be fetched.
            Assert.StartsWith("@" + Site.Url + "/Content/views/home/home.js?v=", js);
            Assert.Equal("console.log(\"home\");\n", http.GetStringAsync(js.Substring(1)).Result);

            var missing = Get("api/Theme/nada", out _);
            Assert.Equal(400, missing.GetProperty("status").GetInt32());
            Assert.Contains("[nada]", missing.GetProperty("html").GetString());
        }
    }
}
