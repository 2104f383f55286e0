/*
 * Checks the filters of the site's Search web method against the five rows Site.Prepare loads,
 * comparing the eastings of the returned rows and, where it matters, the query text the method
 * reports. Search fills every argument with a neutral default, so each test names only the filter
 * it exercises, and Eastings sorts what it reads, so row order does not matter.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using Xunit;

namespace FireQuery.Tests
{
    /// <summary>
    /// The rules of Search, on the tests' table (eastings 1 to 5 name its rows).
    /// </summary>
    public class SearchTests
    {
        private readonly Site site = new Site();

        /// <summary>
        /// Null types and criteria become empty arrays; betweenDates is derived, so fromDate
        /// "01/02/2020" alone gives a date range, while the same date with definedDate true does
        /// not.
        /// </summary>
        public static object Arguments(string[] types, bool single, object[] criteria, string fromDate, string toDate,
            bool definedDate, bool betweenTimes, string fromTime, string toTime, string day, string area)
        {
            return new
            {
                incidentTypes = types ?? new string[0], singleIncidentWithCriteria = single, incidentCriteria = criteria ?? new object[0],
                betweenDates = fromDate != "" && !definedDate, betweenTimes, definedDay = day, definedDate,
                fromDate, toDate, fromTime, toTime, searchArea = area, icon = "1"
            };
        }

        /// <summary>
        /// The defaults leave every filter unset, with day "-1" and no area, which
        /// NothingChosenFindsAllRecords shows returns every row.
        /// </summary>
        public static JsonElement Search(Site site, string[] types = null, bool single = false, object[] criteria = null,
            string fromDate = "", string toDate = "", bool definedDate = false, bool betweenTimes = false,
            string fromTime = "", string toTime = "", string day = "-1", string area = "")
        {
            return site.Call("Search", Arguments(types, single, criteria, fromDate, toDate, definedDate, betweenTimes, fromTime, toTime, day, area));
        }

        public static int[] Eastings(JsonElement result)
        {
            // Titles are upper case when rows come back, hence "EASTING"; with no rows IndexOf
            // gives -1, harmless because data is then empty.
            int column = result.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("title").GetString()).ToList().IndexOf("EASTING");
            return result.GetProperty("data").EnumerateArray().Select(row => int.Parse(row[column].GetString())).OrderBy(e => e).ToArray();
        }

        [Fact]
        public void SeveralIncidentTypesAreJoinedWithOr()
        {
            JsonElement result = Search(site, types: new[] { "Fire", "Flood" });
            Assert.Equal(new[] { 1, 2, 3, 5 }, Eastings(result));
            Assert.Equal("(\"incident_type\" = 'Fire' OR \"incident_type\" = 'Flood')", result.GetProperty("query").GetString());
        }

        [Fact]
        public void SingleIncidentWithCriteriaUsesOnlyTheFirstTypeAndTheAttributes()
        {
            var criteria = new object[] { new { attribute = "station_ground", value = "North", joiningWord = "is" } };
            JsonElement result = Search(site, types: new[] { "Fire", "Flood" }, single: true, criteria: criteria);
            // Flood row 3 is also on North ground, yet only row 1 is found, because with single
            // set only the first type, Fire, is used.
            Assert.Equal(new[] { 1 }, Eastings(result));
            Assert.Equal("(\"incident_type\" = 'Fire') AND \"station_ground\"='North'", result.GetProperty("query").GetString());
        }

        [Fact]
        public void ASearchAreaKeepsThatStationGround()
        {
            Assert.Equal(new[] { 4, 5 }, Eastings(Search(site, area: "East")));
        }

        [Fact]
        public void BetweenDatesRunsToTheEndOfTheLastDay()
        {
            // Row 2 falls at 10:00 on the last day, 3 February, so the range must reach past that
            // day's midnight to include it.
            Assert.Equal(new[] { 1, 2 }, Eastings(Search(site, fromDate: "01/02/2020", toDate: "03/02/2020")));
        }

        [Fact]
        public void BetweenDatesWithTimesMovesBothEnds()
        {
            JsonElement result = Search(site, fromDate: "01/02/2020", toDate: "04/02/2020", betweenTimes: true, fromTime: "09:00", toTime: "22:00");
            // Row 1 at 08:15 on the first day is before 09:00 and row 3 at 22:40 on the last day
            // is after 22:00, leaving only row 2.
            Assert.Equal(new[] { 2 }, Eastings(result));
        }

        [Fact]
        public void ADefinedDateKeepsThatDay()
        {
            Assert.Equal(new[] { 3 }, Eastings(Search(site, fromDate: "04/02/2020", toDate: "04/02/2020", definedDate: true)));
            // The second call has no toDate and still finds row 3, so a defined date needs only
            // fromDate.
            Assert.Equal(new[] { 3 }, Eastings(Search(site, fromDate: "04/02/2020", definedDate: true)));
        }

        [Fact]
        public void ADefinedDayKeepsThatWeekday()
        {
            JsonElement result = Search(site, day: "1");
            // Day "1" is Monday, as the query text shows; rows 2 and 5 fall on Monday 3 and Monday
            // 10 February 2020.
            Assert.Equal(new[] { 2, 5 }, Eastings(result));
            Assert.Equal("\"incident_date\"='Monday'", result.GetProperty("query").GetString());
        }

        [Fact]
        public void NothingChosenFindsAllRecords()
        {
            JsonElement result = Search(site);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Eastings(result));
            Assert.Equal("All records", result.GetProperty("query").GetString());
        }

        [Fact]
        public void NoRowsGiveTheConfiguredTablesHeadings()
        {
            JsonElement result = Search(site, types: new[] { "Chimney" });
            Assert.Equal(0, result.GetProperty("data").GetArrayLength());
            // With no rows the headings are all seven configured columns in lower case, not only
            // the visible ones.
            Assert.Equal(new[] { "casualties", "easting", "incident_date", "incident_type", "northing", "property_type", "station_ground" },
                result.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("title").GetString()));
        }

        [Fact]
        public void ADateThatIsNotDayMonthYearIsAnError()
        {
            // Post rather than Call, because Call asserts success; ISO dates make the method fail
            // with a FormatException in the error body.
            var response = site.Post("Search", Arguments(null, false, null, "2020-02-01", "2020-02-03", false, false, "", "", "-1", ""));
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("FormatException", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void DownloadOfAnUnknownSearchIdIsEmpty()
        {
            var response = site.Client.GetAsync("FireQueryDownload.ashx?SearchID=unknown").Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("", response.Content.ReadAsStringAsync().Result);
        }
    }
}
