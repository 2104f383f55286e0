/*
 * Drives the running example site over HTTP and prepares what the tests read: the first use of
 * Site recreates the test tables in the local PostgreSQL database and saves a configuration for
 * them through UpdateConfig. Post sends a web method's arguments as JSON, Call also requires
 * success and unwraps the answer, and Get fetches pages. Sqlite reaches the site's configuration
 * database directly, and RestartUntilGetTables recycles the application and polls until it answers
 * as expected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FireQuery.Tests
{
    /// <summary>
    /// Talks HTTP to the example site that stubs/start.sh runs, as the page's client does, and
    /// points the tool at an incident table of the tests' own.
    /// </summary>
    public class Site
    {
        public static readonly string Url = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("FIREQUERY_PORT") ?? "8080") + "/";
        public const string Table = "fq_test_incidents";
        /// <summary>
        /// Five levels up from an output folder such as
        /// tests/FireQuery.Tests/bin/Debug/&lt;framework&gt;/ is the repository root, so this
        /// resolves to the site's folder.
        /// </summary>
        public static readonly string Folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/Site"));
        public static readonly string[] VisibleAttributes = { "casualties", "property_type" };
        /// <summary>
        /// Runs Prepare once, when the Site type is first initialized, which is before any test's
        /// Site exists; the null value itself is never used.
        /// </summary>
        private static readonly object Setup = Prepare();

        /// <summary>
        /// The cookie container keeps one session across the calls of one Site, which downloading a
        /// search's result relies on.
        /// </summary>
        public readonly HttpClient Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url) };

        private static object Prepare()
        {
            using (var connection = new NpgsqlConnection("Host=127.0.0.1;Database=firequery;Username=firequery;Password=firequery"))
            {
                connection.Open();
                // fq_test_other gives the table list a second table; row 3's NULL property_type
                // and row 4's value Road, "A1" (each doubled quote of the verbatim string is one
                // quote) feed the attribute value and CSV tests.
                new NpgsqlCommand(@"DROP TABLE IF EXISTS fq_test_incidents, fq_test_other;
                    CREATE TABLE fq_test_other (remark text);
                    CREATE TABLE fq_test_incidents (incident_type varchar(50), station_ground varchar(50),
                        incident_date timestamp, easting integer, northing integer, property_type varchar(50), casualties integer);
                    INSERT INTO fq_test_incidents VALUES
                        ('Fire', 'North', '2020-02-01 08:15', 1, 10, 'House', 0),
                        ('Fire', 'South', '2020-02-03 10:00', 2, 20, 'Shop', 1),
                        ('Flood', 'North', '2020-02-04 22:40', 3, 30, NULL, 0),
                        ('Road Traffic Collision', 'East', '2020-02-08 17:05', 4, 40, 'Road, ""A1""', 2),
                        ('Fire', 'East', '2020-02-10 13:30', 5, 50, 'House', 0);", connection).ExecuteNonQuery();
            }
            // Saves the configuration with the default visible attributes, which tests that change
            // it put back.
            Configure(new Site(), VisibleAttributes);
            return null;
        }

        /// <summary>
        /// Saves the configuration for the tests' table, with these attributes visible.
        /// </summary>
        public static JsonElement Configure(Site site, params string[] visible)
        {
            string[] all = { "casualties", "easting", "incident_date", "incident_type", "northing", "property_type", "station_ground" };
            // All seven columns are sent, each with Selected set only when it is among the visible
            // ones; the UpdateConfig test expects the answer to be true.
            return site.Call("UpdateConfig", new
            {
                connectionName = "Incidents", incidentsTable = Table, incidentTypeColumn = "incident_type",
                attributeColumns = all.Select(c => new { Column = c, Selected = visible.Contains(c) }),
                stationGroundColumn = "station_ground", dateColumn = "incident_date", dateFormat = "dd/MM/yyyy HH:mm:ss",
                eastingColumn = "easting", northingColumn = "northing"
            });
        }

        /// <summary>
        /// Returns the response whatever its status, for tests that expect a failure.
        /// </summary>
        public HttpResponseMessage Post(string method, object arguments)
        {
            var body = new StringContent(JsonSerializer.Serialize(arguments), Encoding.UTF8, "application/json");
            return Client.PostAsync("FireQueryTools.asmx/" + method, body).Result;
        }

        /// <summary>
        /// Calls a web method and returns its answer, the "d" of the JSON.
        /// </summary>
        public JsonElement Call(string method, object arguments)
        {
            HttpResponseMessage response = Post(method, arguments);
            string text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, text);
            return JsonDocument.Parse(text).RootElement.GetProperty("d");
        }

        /// <summary>
        /// Restarts the site's application, as a change to its web.config does, and waits until
        /// GetTables answers with this status.
        /// </summary>
        public void RestartUntilGetTables(HttpStatusCode status)
        {
            // Touching web.config makes ASP.NET recycle the application.
            File.SetLastWriteTimeUtc(Path.Combine(Folder, "web.config"), DateTime.UtcNow);
            // Polls at most 60 times, a second apart; the final assertion fails if the status
            // never came.
            for (int i = 0; i < 60 && Post("GetTables", new { connName = "Incidents" }).StatusCode != status; i++)
            {
                System.Threading.Thread.Sleep(1000);
            }
            Assert.Equal(status, Post("GetTables", new { connName = "Incidents" }).StatusCode);
        }

        public string Get(string path)
        {
            return Client.GetStringAsync(path).Result;
        }

        /// <summary>
        /// Runs SQL on the site's configuration database.
        /// </summary>
        public static string Sqlite(string sql)
        {
            string database = Path.Combine(Folder, "App_Data/FireQuery.db");
            // The SQL goes as one argument to the sqlite3 shell, whose default output joins
            // columns with "|".
            var process = Process.Start(new ProcessStartInfo("sqlite3", new[] { database, sql }) { RedirectStandardOutput = true });
            // Output is read to the end before waiting, so a full pipe cannot block the process.
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        public static string[] Strings(JsonElement array)
        {
            // ToString of a JSON string gives its text without quotes.
            return array.EnumerateArray().Select(e => e.ToString()).ToArray();
        }
    }
}
