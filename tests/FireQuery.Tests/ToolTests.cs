/*
 * Exercises each feature of the tool through the running site: the rendered dialogs and their
 * client configuration, search, CSV download of a search's result, attribute values, saving the
 * configuration, the connection and schema look-ups, and the loading of platform libraries. Tests
 * that change shared state, the configuration database or the site's bin folder, put it back in a
 * finally block, since all tests share one site and one database.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using Xunit;

namespace FireQuery.Tests
{
    /// <summary>
    /// One test for each thing the tool does, through the running site.
    /// </summary>
    public class ToolTests
    {
        private readonly Site site = new Site();

        [Fact]
        public void TheFireQueryDialogCarriesTheIncidentTypesStationGroundsAttributesMapAndIcons()
        {
            string page = site.Get("Default.aspx");
            // Incident types and station grounds are listed distinct and sorted, but attributes
            // only as the visible ones.
            Assert.Contains("incidentTypes: [\"Fire\",\"Flood\",\"Road Traffic Collision\"]", page);
            Assert.Contains("stationGrounds: [\"East\",\"North\",\"South\"]", page);
            Assert.Contains("attributes: [\"casualties\",\"property_type\"]", page);
            Assert.Contains("mapName:\"Incident Map\"", page);
            Assert.Contains("<option value=\"2\">flood.png</option>", page);
            Assert.Contains("id=\"FireQueryMenuItem\" data-dialog=\"FireQueryDlg\"", page);
        }

        [Fact]
        public void SearchReturnsTheQueryColumnsRowsIconAndSearchId()
        {
            JsonElement result = SearchTests.Search(site, types: new[] { "Flood" });
            Assert.Equal("(\"incident_type\" = 'Flood')", result.GetProperty("query").GetString());
            // With rows the titles come back upper case, and all seven columns, not only the
            // visible ones.
            Assert.Equal(new[] { "CASUALTIES", "EASTING", "INCIDENT_DATE", "INCIDENT_TYPE", "NORTHING", "PROPERTY_TYPE", "STATION_GROUND" },
                result.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("title").GetString()));
            Assert.Equal(new[] { 3 }, SearchTests.Eastings(result));
            // The icon "1" that the search arguments always send resolves to fire.png.
            Assert.Equal("fire.png", result.GetProperty("iconInfo").GetProperty("ImageName").GetString());
            Assert.NotEmpty(result.GetProperty("searchID").GetString());
        }

        [Fact]
        public void DownloadReturnsTheSessionsResultAsCsv()
        {
            // The same Site, and so the same session cookie, searches and then downloads by the
            // returned searchID.
            string id = SearchTests.Search(site, types: new[] { "Road Traffic Collision" }).GetProperty("searchID").GetString();
            // Trimming makes either line ending compare alike.
            string[] lines = site.Get("FireQueryDownload.ashx?SearchID=" + id).Split('\n').Select(l => l.Trim()).ToArray();
            Assert.Equal("casualties,easting,incident_date,incident_type,northing,property_type,station_ground", lines[0]);
            // The date column in the middle is skipped by checking only the start and end; row 4's
            // property type, holding a comma and quotes, is quoted with its quotes doubled.
            Assert.StartsWith("2,4,", lines[1]);
            Assert.EndsWith(",Road Traffic Collision,40,\"Road, \"\"A1\"\"\",East", lines[1]);
            // An empty third line shows the CSV ends with a line break after its only row.
            Assert.Equal("", lines[2]);
        }

        [Fact]
        public void AttributeValuesAreTheDistinctValuesWithNullNamed()
        {
            // Row 3's database null appears as "NULL", and each value appears once, in this order.
            Assert.Equal(new[] { "House", "NULL", "Road, \"A1\"", "Shop" },
                Site.Strings(site.Call("GetFireQueryAttributeValues", new { columnName = "property_type" })));
        }

        [Fact]
        public void TheAdminDialogShowsTheSavedConfiguration()
        {
            string page = site.Get("Default.aspx");
            Assert.Contains("<option selected=\"selected\" value=\"Incidents\">Incidents</option>", page);
            Assert.Contains("<option selected=\"selected\" value=\"" + Site.Table + "\">" + Site.Table + "</option>", page);
            Assert.Contains("<option selected=\"selected\" value=\"incident_date\">incident_date</option>", page);
            // Each attribute column reaches the admin configuration with its Selected flag.
            Assert.Contains("{ Column:\"casualties\", Selected:true },{ Column:\"easting\", Selected:false }", page);
            Assert.Contains("menuItemID:\"FireQueryAdminMenuItem\"", page);
            Assert.Contains("id=\"FireQueryAdminMenuItem\" data-dialog=\"FireQueryAdminDlg\"", page);
        }

        [Fact]
        public void UpdateConfigMakesTheFirstConfigurationRowThenReplacesItsValues()
        {
            try
            {
                // Emptying both configuration tables makes the first Configure create the row and
                // the second replace its values.
                Site.Sqlite("DELETE FROM FireQueryAttributes; DELETE FROM FireQueryConfiguration;");
                Assert.True(Site.Configure(site, "casualties").GetBoolean());
                Assert.True(Site.Configure(site, "property_type").GetBoolean());
                // One row, holding the second call's values.
                Assert.Equal("1|Incidents|" + Site.Table + "|dd/MM/yyyy HH:mm:ss", Site.Sqlite("SELECT COUNT(*), ConnectionStringName, TableName, DateFormat FROM FireQueryConfiguration"));
                Assert.Contains("attributes: [\"property_type\"]", site.Get("Default.aspx"));
            }
            finally
            {
                // Restores the visible attributes other tests expect.
                Site.Configure(site, Site.VisibleAttributes);
            }
        }

        [Fact]
        public void RefreshConnectionsListsTheSitesConnections()
        {
            Assert.Equal(new[] { "FireQueryConfigurationDatabase", "Incidents" }, Site.Strings(site.Call("RefreshConnectionsControl", new { })));
        }

        [Fact]
        public void SchemaLookUpsListTheTablesAndThatTablesColumns()
        {
            string[] tables = site.Call("GetTables", new { connName = "Incidents" }).EnumerateArray().Select(t => t.GetProperty("Column").GetString()).ToArray();
            Assert.Contains(Site.Table, tables);
            Assert.Contains("fq_test_other", tables);
            // The table names come back in ordinal order.
            Assert.Equal(tables.OrderBy(t => t, System.StringComparer.Ordinal), tables);
            // Columns come in name order, not the order of CREATE TABLE, and only the timestamp
            // column counts as a date column.
            Assert.Equal(new[] { "casualties", "easting", "incident_date", "incident_type", "northing", "property_type", "station_ground" },
                site.Call("GetColumns", new { connName = "Incidents", tableName = Site.Table }).EnumerateArray().Select(c => c.GetProperty("Column").GetString()));
            Assert.Equal(new[] { "incident_date" }, Site.Strings(site.Call("GetDateColumns", new { connName = "Incidents", tableName = Site.Table })));
        }
    
        [Fact]
        public void PlatformLibrariesAreLoadedWithInteropSkippedAndAFailedLoadLoggedAndRethrown()
        {
            string[] folders = { Path.Combine(Site.Folder, "bin/x64"), Path.Combine(Site.Folder, "bin/x86") };
            try
            {
                foreach (string folder in folders)
                {
                    Directory.CreateDirectory(folder);
                    // A file that is no assembly, placed in both platform folders, makes the load
                    // fail, so GetTables answers 500.
                    File.WriteAllText(Path.Combine(folder, "Broken.dll"), "not an assembly");
                }
                site.RestartUntilGetTables(HttpStatusCode.InternalServerError);
                // The setup cannot be read then, and both dialogs still render.
                Assert.Contains("<option value=\"Incidents\">Incidents</option>", site.Get("Default.aspx"));
                // The log line is checked only up to "/bin/x", which matches either folder.
                Assert.Contains("FireQueryConfigurationManager constructor - Failed to load " + Site.Folder + "/bin/x",
                    File.ReadAllText(Path.Combine(Site.Folder, "app_data/errorlog/errors.log")));
                foreach (string folder in folders)
                {
                    // Renamed to end in .Interop.dll, the same file is skipped and the site works
                    // again.
                    File.Move(Path.Combine(folder, "Broken.dll"), Path.Combine(folder, "Broken.Interop.dll"));
                }
                site.RestartUntilGetTables(HttpStatusCode.OK);
            }
            finally
            {
                foreach (string folder in folders) Directory.Delete(folder, true);
                // If the site still fails once the folders are gone, it is restarted until
                // GetTables succeeds.
                if (site.Post("GetTables", new { connName = "Incidents" }).StatusCode != HttpStatusCode.OK) site.RestartUntilGetTables(HttpStatusCode.OK);
            }
        }
    }
}
