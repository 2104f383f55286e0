/*
 * Builds and runs searches over a configured incident table and reads and writes the tool's own
 * setup. The setup lives in the FireQueryConfiguration and FireQueryAttributes tables. These are
 * reached through the connection string and provider held in two fields. Incident data is reached
 * instead through a named connection picked from Talbenor.Configuration.ConfigurationManager.
 * Search and GetQueryString both start from GetInitialSetup, which names the incident table, its
 * key columns and the date format. They add one criterion for each filter the caller set and then
 * join them with AND. Search binds values as parameters and hides the differences between SQL
 * Server, Oracle, Npgsql and other providers. GetQueryString only renders text.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;

using Talbenor.Util;

using Talbenor.DataAccess;

using Talbenor.Web.UI.FireServiceQueryTool.BusinessObjects;
using Talbenor.Web.UI.FireServiceQueryTool.Configuration;
using Talbenor.Web.UI.Common.Util;



using Talbenor.Configuration;
using Talbenor.Configuration.ConnectionStrings;
using System.Globalization;
using System.Text.RegularExpressions;


namespace Talbenor.Web.UI.FireServiceQueryTool.DatabaseFunctions
{
    /// <summary>
    /// Reads the tool's setup from the "FireQueryConfigurationDatabase" connection string and
    /// queries incident tables through named connections from
    /// Talbenor.Configuration.ConfigurationManager.
    /// </summary>
    public class FireQueryDb : DbDatabase
    {
        /// <summary>
        /// Connection string for the configuration database. Every method that touches
        /// FireQueryConfiguration or FireQueryAttributes uses it, while incident queries use a
        /// named connection instead.
        /// </summary>
        private string m_connectionString = null;
        /// <summary>
        /// Provider name for the configuration database, passed to every parameter and query helper
        /// together with m_connectionString.
        /// </summary>
        private string m_provider = null;
        
        /// <summary>
        /// Both fields are read from the same application connection string entry, so they always
        /// start out as a matching pair. The ConnectionString and Provider properties can later
        /// replace them.
        /// </summary>
        public FireQueryDb()
        {
            // The indexer yields null for a missing entry, so construction throws
            // NullReferenceException when "FireQueryConfigurationDatabase" is not configured.
            m_connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["FireQueryConfigurationDatabase"].ConnectionString;
            m_provider = System.Configuration.ConfigurationManager.ConnectionStrings["FireQueryConfigurationDatabase"].ProviderName;
        }


        /// <summary>
        /// Quotes an identifier so names with spaces or reserved words can go straight into SQL
        /// text. The quoting style is chosen by looking, case-insensitively, at both the connection
        /// string and the provider name. SQL Server style connections get brackets, and every other
        /// case gets double quotes. Embedded closing quotes are doubled, so for SQL Server
        /// "Incident Type" becomes "[Incident Type]" and "a]b" becomes "[a]]b]". A null name
        /// becomes an empty quoted identifier.
        /// </summary>
        private string WrapColumnNameForSpaces(DBConnectionBase conn, string columnName)
        {
            if (conn.ConnectionString.ToLower().Contains("sqloledb")
               || conn.ConnectionString.ToLower().Contains("system.data.sqlclient")
               || conn.ProviderName.ToLower() == "system.data.sqlclient"
               || conn.ProviderName.ToLower() == "sqloledb"
               || conn.ProviderName.ToLower() == "msdasql"
               )
            {
                // Doubling "]" keeps a closing bracket inside the name from ending the identifier
                // early.
                columnName = "[" + (columnName ?? string.Empty).Replace("]", "]]") + "]";
            }
            else if (conn.ConnectionString.ToLower().Contains("oraoledb")
               || conn.ConnectionString.ToLower().Contains("msdaora")
               || conn.ProviderName.ToLower() == "system.data.oracleclient")
            {
                // Double quotes are the quoting style for the Oracle providers, and an inner quote
                // is written twice, so a"b becomes "a""b".
                columnName = "\"" + (columnName ?? string.Empty).Replace("\"", "\"\"") + "\"";
            }
            else if (conn.ProviderName.ToLower() == "npgsql")
            {
                columnName = "\"" + (columnName ?? string.Empty).Replace("\"", "\"\"") + "\"";
            }
            else
            {
                // Any provider not recognised above falls back to the same double-quote style as
                // Oracle and Npgsql.
                columnName = "\"" + (columnName ?? string.Empty).Replace("\"", "\"\"") + "\"";
            }
            return columnName;
        }

        /// <summary>
        /// Renders the filters as readable text, in the same order Search applies them, without
        /// running anything. Values are written literally between single quotes instead of being
        /// bound. Unlike Search, a time range is added even when no dates are given, and the
        /// weekday is shown by its name. With no filters at all the result is "All records".
        /// </summary>
        public string GetQueryString(string[] incidentTypes,
                                    bool singleIncidentWithCriteria,
                                    AttributeCriteria[] incidentCriteria,
                                    bool betweenDates,
                                    bool betweenTimes,
                                    string definedDay,
                                    bool definedDate,
                                    string fromDate,
                                    string toDate,
                                    string fromTime,
                                    string toTime,
                                    string searchArea)
        {
            // The configuration supplies the column names, and the named connection decides how
            // they are quoted.
            FireQueryConfiguration config = GetInitialSetup();
            DBConnectionBase conn = GetDbConnection(config.ConnectionName);
            List<string> criteria = new List<string>();
            List<string> incTypes = new List<string>();
            int count = 0;
            // With singleIncidentWithCriteria set, only the first incident type is kept. For types
            // {"A","B"} the result is "(col = 'A')" in that mode and "(col = 'A' OR col = 'B')"
            // otherwise.
            foreach (string incType in incidentTypes)
            {
                if ((singleIncidentWithCriteria && count == 0)
                        || !singleIncidentWithCriteria
                    )
                {
                    incTypes.Add(string.Format("{0} = '{1}'",
                                WrapColumnNameForSpaces(conn, config.IncidentTypeColumn),
                                incType));
                }
                count++;
            }
            // The OR group is wrapped in parentheses so that the later AND joins cannot split it.
            if (incTypes.Count > 0)
            {
                criteria.Add(string.Format("({0})", string.Join(" OR ", incTypes.ToArray())));
            }
            // Attribute criteria only apply in single-incident mode, and each one becomes its own
            // column = 'value' term.
            if (singleIncidentWithCriteria)
            {
                count = 0;
                foreach (AttributeCriteria attrib in incidentCriteria)
                {
                    criteria.Add(string.Format("{0}='{1}'",
                                WrapColumnNameForSpaces(conn, attrib.attribute),
                                attrib.value));
                    count++;
                }
            }

            // An empty or null searchArea adds no criterion.
            if (!string.IsNullOrEmpty(searchArea))
            {
                criteria.Add(string.Format("{0} = '{1}'",
                            WrapColumnNameForSpaces(conn, config.StationGroundsColumn),
                            searchArea));
            }

            // A date filter needs either both dates, or a fromDate together with definedDate. This
            // mirrors the condition Search uses before calling DateSearch.
            if (
                    (!string.IsNullOrEmpty(fromDate)
                    && !string.IsNullOrEmpty(toDate)
                    ) ||
                    (!string.IsNullOrEmpty(fromDate) && definedDate)
                )
            {
                if (betweenDates)
                {
                    criteria.Add(string.Format("{0} BETWEEN '{1}' AND '{2}'",
                                WrapColumnNameForSpaces(conn, config.DateColumn),
                                fromDate,
                                toDate));
                }
                // betweenDates and definedDate are checked independently, so setting both adds
                // both a range term and an equality term.
                if (definedDate)
                {
                    criteria.Add(string.Format("{0} = '{1}'",
                                WrapColumnNameForSpaces(conn, config.DateColumn),
                                fromDate));
                }
            }
            // The time range is shown against the date column, since times are stored inside the
            // same column.
            if (betweenTimes)
            {
                criteria.Add(string.Format("{0} BETWEEN '{1}' AND '{2}'",
                            WrapColumnNameForSpaces(conn, config.DateColumn),
                            fromTime,
                            toTime));
            }
            // "-1" means no day chosen. Otherwise the value is a DayOfWeek number, so "3" is
            // rendered as "Wednesday". A non-numeric value throws FormatException from int.Parse.
            if (!string.IsNullOrEmpty(definedDay) && definedDay != "-1")
            {

                criteria.Add(string.Format("{0}='{1}'",
                            WrapColumnNameForSpaces(conn, config.DateColumn),
                            ((DayOfWeek)int.Parse(definedDay)).ToString()));
            }
            return criteria.Count > 0 ? string.Join(" AND ", criteria.ToArray()) : "All records";
        }

        /// <summary>
        /// Runs the incident search and returns the single result table. Criteria are built in this
        /// order: incident types, attribute criteria, search area, date range and weekday. They are
        /// joined with AND after " WHERE ", and the WHERE clause is left out entirely when nothing
        /// applies. Every value is bound as a parameter. Each placeholder made by
        /// GetDBParameterString is paired by name with a GetParameter entry such as IncType0,
        /// IncCrit0, SearchArea, StartDate, EndDate or Day.
        /// </summary>
        public DataTable Search(string[] incidentTypes, 
                                bool singleIncidentWithCriteria,
                                AttributeCriteria[] incidentCriteria,
                                bool betweenDates,
                                bool betweenTimes, 
                                string definedDay, 
                                bool definedDate, 
                                string fromDate, 
                                string toDate,
                                string fromTime,
                                string toTime, 
                                string searchArea,
                                string icon)
        {
            // A null configuration from GetInitialSetup, or an unknown connection name giving a
            // null conn, makes the following lines throw NullReferenceException.
            FireQueryConfiguration config = GetInitialSetup();
            DBConnectionBase conn = GetDbConnection(config.ConnectionName);
            // The select list holds every wrapped column of the table except those whose data type
            // is "geometry". The table name itself is inserted without quoting.
            string select = string.Format("SELECT {0} FROM {1}",
                            string.Join(",",GetColumns(config.ConnectionName, config.TableName, new string[0], new string[] { "geometry" }, true)),
                            config.TableName);
            List<string> criteria = new List<string>();
            int count = 0;
            List<DbParameter> parameters = new List<DbParameter>();

            List<string> incTypeCrit = new List<string>();
            // count goes up for every type, including skipped ones, so parameter names stay
            // unique. In single-incident mode only IncType0 is ever added.
            foreach (string incType in incidentTypes)
            {
                if  ( (singleIncidentWithCriteria && count == 0 ) 
                        || !singleIncidentWithCriteria
                    )
                {
                    incTypeCrit.Add(string.Format("{0} = {1}",
                             WrapColumnNameForSpaces(conn, config.IncidentTypeColumn),
                             GetDBParameterString("IncType" + count.ToString(), conn.ProviderName)));
                    parameters.Add(GetParameter("IncType" + count.ToString(), incType, conn.ProviderName));
                }
                count++;
            }
            if (incTypeCrit.Count > 0)
            {
                criteria.Add(string.Format("({0})", string.Join(" OR ", incTypeCrit.ToArray())));
            }
            if (singleIncidentWithCriteria)
            {
                // count restarts at zero because the IncCrit prefix gives these parameters their
                // own name range.
                count = 0;
                foreach (AttributeCriteria attrib in incidentCriteria)
                {
                    criteria.Add(string.Format("{0}={1}", 
                                    WrapColumnNameForSpaces(conn, attrib.attribute),
                                    GetDBParameterString("IncCrit" + count.ToString(), conn.ProviderName)));
                    parameters.Add(GetParameter("IncCrit" + count.ToString(), attrib.value, conn.ProviderName));
                    count++;
                }
            }
            if (!string.IsNullOrEmpty(searchArea))
            {
                criteria.Add(string.Format("{0} = {1}",
                            WrapColumnNameForSpaces(conn, config.StationGroundsColumn),
                            GetDBParameterString("SearchArea", conn.ProviderName)));
                parameters.Add(GetParameter("SearchArea", searchArea, conn.ProviderName));
            }


            // DateSearch also handles the time range, so times are applied only when this date
            // condition holds.
            if (
                    (!string.IsNullOrEmpty(fromDate)
                    && !string.IsNullOrEmpty(toDate)
                    ) ||
                    (!string.IsNullOrEmpty(fromDate) && definedDate)
                )
            {
                DateSearch( conn,config, 
                            ref criteria, ref parameters,
                            betweenDates, betweenTimes,
                            fromDate, toDate, 
                            fromTime, toTime);
            }

            // definedDay uses DayOfWeek numbering, with "-1" meaning no day. DaySearch turns it
            // into each database's own weekday numbering.
            if (!string.IsNullOrEmpty(definedDay) && definedDay != "-1")
            {
                DaySearch(conn, config, ref criteria, ref parameters, definedDay);
            }
            string criteriaString = 
                criteria.Count > 0 ? string.Format(" WHERE {0}", string.Join(" AND ", criteria.ToArray())) : "";

            // The result is returned as the first table of the DataSet filled under the name
            // "Results".
            DataSet results = RunQuery(conn.ConnectionString,
                        select + criteriaString, parameters.ToArray(), "Results", conn.ProviderName);
            return results.Tables[0];
            
        }

        /// <summary>
        /// Turns a .NET style date format into the format language used by to_date or to_timestamp,
        /// but only for the Oracle providers and Npgsql. Other connections get the string back
        /// unchanged. "mmm" is replaced before "mm", so a month abbreviation becomes "mon" rather
        /// than "mim". Replace is case-sensitive, so "MM" (month) is left alone while "mm"
        /// (minutes) becomes "mi". For example, "dd/MM/yyyy HH:mm:ss" becomes "dd/MM/yyyy
        /// HH24:mi:ss".
        /// </summary>
        private string DbDateFormatString(DBConnectionBase conn, string formatString)
        {
            if (
                conn.ConnectionString.ToLower().Contains("oraoledb")
                || conn.ConnectionString.ToLower().Contains("msdaora")
                || conn.ProviderName.ToLower() == "system.data.oracleclient"
               || conn.ProviderName.ToLower() == "npgsql"
                )
            {
                formatString = formatString.Replace("mmm", "mon");
                formatString = formatString.Replace("mm", "mi");
                formatString = formatString.Replace("HH", "HH24");
            }
            return formatString;
        }

        /// <summary>
        /// Adds one BETWEEN criterion on the date column with StartDate and EndDate parameters.
        /// Both ends are sent as strings formatted with config.DateFormat, and the database
        /// converts them back in a provider-specific way. The range starts at midnight of fromDate
        /// and, by default, ends at 23:59:59.999 of toDate. fromTime and toTime must not be null,
        /// because Regex.IsMatch throws on null input.
        /// </summary>
        private void DateSearch(DBConnectionBase conn, FireQueryConfiguration config, ref List<string> criteria, 
                                ref List<DbParameter> parameters, bool betweenDates, bool betweenTimes, 
                                string fromDate, string toDate, string fromTime, string toTime)
        {
            // Both dates must be dd/MM/yyyy, parsed with en-GB; anything else throws
            // FormatException. An empty toDate, as with only definedDate set, is fromDate's day.
            DateTime startDate = DateTime.ParseExact(fromDate, "dd/MM/yyyy", new CultureInfo("en-GB"));
            DateTime toDateTime = string.IsNullOrEmpty(toDate) ? startDate : DateTime.ParseExact(toDate, "dd/MM/yyyy", new CultureInfo("en-GB"));

            // Widening to whole days makes a single-day search cover the entire day, not just its
            // first instant.
            startDate = ChangeTime(startDate, 0, 0, 0, 0);
            toDateTime = ChangeTime(toDateTime, 23, 59, 59, 999);
            // Times are only used when both are exactly HH:mm in 24-hour form, from 00:00 to
            // 23:59. Any other value keeps the whole-day range without reporting an error.
            if (Regex.IsMatch(fromTime, @"^([01][0-9]|2[0-3])\:[0-5]{1}[0-9]{1}$") && Regex.IsMatch(toTime, @"^([01][0-9]|2[0-3])\:[0-5]{1}[0-9]{1}$"))
            {
                string[] fromTimes = fromTime.Split(':');
                string[] toTimes = toTime.Split(':');

                // For example, with betweenTimes set, "08:30" and "17:15" give a start of
                // 08:30:00.000 on fromDate and an end of 17:15:59.999 on toDate. The end keeps its
                // last minute in the range.
                if (betweenTimes && (!string.IsNullOrEmpty(fromTime) && !string.IsNullOrEmpty(toTime)))
                {
                    startDate = ChangeTime(startDate, int.Parse(fromTimes[0]), int.Parse(fromTimes[1]), 0, 0);
                    toDateTime = ChangeTime(toDateTime, int.Parse(toTimes[0]), int.Parse(toTimes[1]), 59, 999);
                }
            }
            if (conn.ConnectionString.ToLower().Contains("sqloledb")
               || conn.ConnectionString.ToLower().Contains("system.data.sqlclient")
               || conn.ProviderName.ToLower() == "system.data.sqlclient"
               || conn.ProviderName.ToLower() == "sqloledb"
               || conn.ProviderName.ToLower() == "msdasql"
               )
            {
                // On SQL Server style connections the string parameters are cast to datetime so
                // that the comparison is between dates, not text.
                criteria.Add(string.Format("{0} BETWEEN (select cast({1} as datetime)) AND (select cast({2} as datetime))",
                           WrapColumnNameForSpaces(conn, config.DateColumn),
                           GetDBParameterString("StartDate", conn.ProviderName),
                           GetDBParameterString("EndDate", conn.ProviderName)));
                parameters.Add(GetParameter("StartDate", startDate.ToString(config.DateFormat), conn.ProviderName));
                parameters.Add(GetParameter("EndDate", toDateTime.ToString(config.DateFormat), conn.ProviderName));
            }
            else if (conn.ConnectionString.ToLower().Contains("oraoledb")
               || conn.ConnectionString.ToLower().Contains("msdaora")
               || conn.ProviderName.ToLower() == "system.data.oracleclient")
            {
                // Oracle parses the strings with to_date, using DateFormat translated by
                // DbDateFormatString. The format is written into the SQL as a literal inside
                // quotes.
                criteria.Add(string.Format("{0} BETWEEN to_date({1},'{3}') AND to_date({2},'{3}')",
                           WrapColumnNameForSpaces(conn, config.DateColumn),
                           GetDBParameterString("StartDate", conn.ProviderName),
                           GetDBParameterString("EndDate", conn.ProviderName),
                           DbDateFormatString(conn, config.DateFormat)));
                parameters.Add(GetParameter("StartDate", startDate.ToString(config.DateFormat), conn.ProviderName));
                parameters.Add(GetParameter("EndDate", toDateTime.ToString(config.DateFormat), conn.ProviderName));
            }
            else if (conn.ProviderName.ToLower() == "npgsql")
            {
                // to_timestamp, unlike PostgreSQL's to_date, keeps the time of both ends.
                criteria.Add(string.Format("{0} BETWEEN to_timestamp({1},'{3}') AND to_timestamp({2},'{3}')",
                           WrapColumnNameForSpaces(conn, config.DateColumn),
                           GetDBParameterString("StartDate", conn.ProviderName),
                           GetDBParameterString("EndDate", conn.ProviderName),
                           DbDateFormatString(conn, config.DateFormat)));
                parameters.Add(GetParameter("StartDate", startDate.ToString(config.DateFormat), conn.ProviderName));
                parameters.Add(GetParameter("EndDate", toDateTime.ToString(config.DateFormat), conn.ProviderName));

            }
            else
            {
                // Other providers compare the formatted strings directly, so DateFormat has to
                // match how that database stores or converts dates.
                criteria.Add(string.Format("{0} BETWEEN {1} AND {2}",
                           WrapColumnNameForSpaces(conn, config.DateColumn),
                           GetDBParameterString("StartDate", conn.ProviderName),
                           GetDBParameterString("EndDate", conn.ProviderName)));
                parameters.Add(GetParameter("StartDate",startDate.ToString(config.DateFormat),conn.ProviderName));
                parameters.Add(GetParameter("EndDate", toDateTime.ToString(config.DateFormat),conn.ProviderName));
            }

        }

        /// <summary>
        /// Adds a weekday criterion. day is a DayOfWeek number as text, where Sunday is "0" and
        /// Saturday is "6", and it is converted to each database's numbering. The SQL Server style
        /// branch and the fallback branch add one, so "0" is bound as 1. The Npgsql branch binds
        /// the number unchanged, because EXTRACT(DOW) also counts Sunday as 0. Oracle's
        /// TO_CHAR(...,'D') gets the unchanged number as well.
        /// </summary>
        private void DaySearch(DBConnectionBase conn, FireQueryConfiguration config, ref List<string> criteria, 
                                ref List<DbParameter> parameters, string day)
        {
            if (conn.ConnectionString.ToLower().Contains("sqloledb")
               || conn.ConnectionString.ToLower().Contains("system.data.sqlclient")
               || conn.ProviderName.ToLower() == "system.data.sqlclient"
               || conn.ProviderName.ToLower() == "sqloledb"
               || conn.ProviderName.ToLower() == "msdasql"
               )
            {
                // DATEPART(dw) counts from 1, so the bound value is the DayOfWeek number plus one.
                criteria.Add(string.Format("DATEPART(dw, {0})={1}",
                           WrapColumnNameForSpaces(conn, config.DateColumn),
                           GetDBParameterString("Day", conn.ProviderName)));
                parameters.Add(GetParameter("Day", int.Parse(day) + 1, conn.ProviderName));
            }
            else if (conn.ConnectionString.ToLower().Contains("oraoledb")
               || conn.ConnectionString.ToLower().Contains("msdaora")
               || conn.ProviderName.ToLower() == "system.data.oracleclient")
            {
                criteria.Add(string.Format("TO_CHAR({0},'D') = {1}",
                           WrapColumnNameForSpaces(conn, config.DateColumn),
                           GetDBParameterString("Day", conn.ProviderName)));
                parameters.Add(GetParameter("Day", int.Parse(day), conn.ProviderName));
            }
            else if (conn.ProviderName.ToLower() == "npgsql")
            {
                criteria.Add(string.Format("EXTRACT(DOW FROM {0}) = {1}",
                           WrapColumnNameForSpaces(conn, config.DateColumn),
                           GetDBParameterString("Day", conn.ProviderName)));
                parameters.Add(GetParameter("Day", int.Parse(day), conn.ProviderName));
            }
            else
            {
                // Weekday with first-day argument 1 counts Sunday as 1, while DayOfWeek counts it
                // as 0, so the day number is raised by one.
                criteria.Add(string.Format("Weekday({0},1) = {1}",
                           WrapColumnNameForSpaces(conn,config.DateColumn),
                           GetDBParameterString("Day", conn.ProviderName)));
                parameters.Add(GetParameter("Day",int.Parse(day) + 1,conn.ProviderName));
            }

        }

        /// <summary>
        /// Returns the same calendar day and DateTimeKind with the given time of day. Values
        /// outside the valid clock ranges throw ArgumentOutOfRangeException from the DateTime
        /// constructor.
        /// </summary>
        public DateTime ChangeTime(DateTime dateTime, int hours, int minutes, int seconds, int milliseconds)
        {
            return new DateTime(
                dateTime.Year,
                dateTime.Month,
                dateTime.Day,
                hours,
                minutes,
                seconds,
                milliseconds,
                dateTime.Kind);
        }

        /// <summary>
        /// Returns the names of all attributes marked Visible in FireQueryAttributes, across every
        /// configuration row, sorted. A failure while reading rows is logged, and the names read so
        /// far are still returned. A failure in running the query itself is not caught here.
        /// </summary>
        public string[] GetAttributeColumns()
        {
            List<string> atrbs = new List<string>();

            string query = string.Format("SELECT * FROM FireQueryAttributes WHERE Visible={0}", 
                            GetDBParameterString("Visibility",m_provider));
            using (DbResultSet results = RunQuery(m_connectionString,
                                            query,
                                            new DbParameter[] { GetParameter("Visibility",true,m_provider) } , m_provider))
            {
                try
                {
                    if (results.HasRows)
                    {
                        while (results.Next())
                        {
                            atrbs.Add(results.GetString("AttributeName"));
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorReporter.WriteError("GetAttributeColumns", ex, Utilities.GetErrorLogFolder());
                }
            }
            // Sorting happens after the using block, so a partial list from a logged error is
            // sorted too.
            atrbs.Sort();
            return atrbs.ToArray();
        }

        /// <summary>
        /// Returns the ConfigurationID of the configuration row, creating a blank row first when
        /// the table is empty. If several rows exist, the last one read wins. The caller's open
        /// connection is used for the query, the insert and the id lookup.
        /// </summary>
        private int CheckAddConfigRow(DbConnection connection)
        {
            int configId = -1;
            string query = "SELECT * FROM FireQueryConfiguration";


                using (DbResultSet results = RunQuery(connection, m_connectionString, query, new DbParameter[0], m_provider))
                {
                    if (results.HasRows)
                    {
                        while (results.Next())
                        {
                            configId = (int)results.GetLong("ConfigurationID");
                        }
                    }
                }

                if (configId == -1)
                {
                    int result = 0;
                    // The new row starts with empty strings so that UpdateConfig can fill it by ID
                    // straight afterwards.
                    query = "INSERT INTO FireQueryConfiguration(ConnectionStringName,TableName,IncidentTypeColumn,DateColumn,SearchAreaColumn) VALUES('','','','','')";

                    RunQuery(connection, query, new DbParameter[0], ref result, m_provider);
                    // configId is still -1 here, so -1 is returned if the id lookup finds no rows.
                    configId = GetLastCreatedRowID(configId, connection);
                }

            return configId;
        }

        /// <summary>
        /// Runs last_insert_rowid() on the given connection and returns its value. When no row
        /// comes back, inputId is returned unchanged. The connection that did the insert has to be
        /// passed, because the query runs on it.
        /// </summary>
        public int GetLastCreatedRowID(int inputId, DbConnection connection)
        {
            string query = "select last_insert_rowid() AS ReturnID";
                using (DbResultSet results = RunQuery(connection, m_connectionString, query, new DbParameter[0], m_provider))
                {
                    if (results.HasRows)
                    {
                        while (results.Next())
                        {
                            // The value is read through ToString and int.Parse, so any numeric
                            // type the provider returns is accepted.
                            inputId = int.Parse(results.Get("ReturnID").ToString());
                        }
                    }

                }
            return inputId;
        }

        

        /// <summary>
        /// Replaces the stored attribute list of one configuration by first deleting all of its
        /// rows and then inserting one row for each column. The Visible flag comes from
        /// QueryColumn.Selected. A null attributeColumns leaves the configuration with no attribute
        /// rows.
        /// </summary>
        private void SetAttributeColumns(DbConnection connection, int configId, QueryColumn[] attributeColumns, string connName, string tableName)
        {
            string deleteQuery = string.Format("DELETE FROM FireQueryAttributes WHERE ConfigurationID={0}", 
                            GetDBParameterString("ConfigurationID",m_provider));
            int result = -1;

            RunQuery(connection,
                            deleteQuery,
                            new DbParameter[] { GetParameter("ConfigurationID", configId, m_provider) },
                            ref result, m_provider);

            // The column name Visible is written in brackets, a quoting style tied to the
            // configuration database's SQL dialect.
            string insertQuery = string.Format("INSERT INTO FireQueryAttributes(ConfigurationID,AttributeName,[Visible]) VALUES({0},{1},{2})",
                GetDBParameterString("ConfigurationID",m_provider),
                GetDBParameterString("AttributeName",m_provider),
                GetDBParameterString("Visible",m_provider)
                );
            List<QueryColumn> cols = new List<QueryColumn>();
            if (attributeColumns != null)
                cols.AddRange(attributeColumns);
            foreach (QueryColumn qc in cols)
            {

                RunQuery(connection,
                                insertQuery,
                                new DbParameter[] { GetParameter("ConfigurationID",configId,m_provider),
                                GetParameter("AttributeName",qc.Column,m_provider),
                                GetParameter("Visible",qc.Selected,m_provider)},
                                ref result, m_provider);
            }
        }

        /// <summary>
        /// Saves the whole setup in one transaction: it makes sure a configuration row exists,
        /// updates it, and then rewrites its attribute rows. Attribute rows are rewritten only when
        /// the update reported a result other than -1. The return value is true when the update's
        /// result was above zero. Any error is logged, the transaction is rolled back, and the
        /// exception is thrown again. The connection and transaction are always disposed.
        /// </summary>
        public bool UpdateConfig(   string connectionName,
                                    string incidentsTable,
                                    string incidentTypeColumn,
                                    QueryColumn[] attributeColumns,
                                    string stationGroundColumn,
                                    string dateColumn,
                                    string dateFormat,
                                    string eastingColumn,
                                    string northingColumn
                                )
        {
            DbConnection connection = null;
            DbTransaction trans = null;
            int result = -1;
            try
            {
                // The ConnectionString and Provider properties read the same fields as
                // m_connectionString and m_provider.
                connection = GetDbConnection(ConnectionString, Provider);
                connection.Open();
                trans = connection.BeginTransaction();
                int configId = CheckAddConfigRow(connection);

                // The placeholders are numbered out of order: {5}, the ConfigurationID, appears
                // only in the WHERE clause, matching the sixth argument below.
                string updateQuery = string.Format("UPDATE FireQueryConfiguration SET ConnectionStringName={0}, TableName={1}, IncidentTypeColumn={2}, DateColumn={3}, SearchAreaColumn={4},DateFormat={6}, EastingColumn={7},NorthingColumn={8} WHERE ConfigurationID={5}",
                            GetDBParameterString("ConnectionStringName",m_provider),
                            GetDBParameterString("TableName",m_provider),
                            GetDBParameterString("IncidentTypeColumn",m_provider),
                            GetDBParameterString("DateColumn",m_provider),
                            GetDBParameterString("SearchAreaColumn",m_provider),
                            GetDBParameterString("ConfigurationID",m_provider),
                            GetDBParameterString("DateFormat",m_provider),
                            GetDBParameterString("EastingColumn",m_provider),
                            GetDBParameterString("NorthingColumn",m_provider)
                            );

                                RunQuery(connection,
                                updateQuery,
                                new DbParameter[] { GetParameter("ConnectionStringName",connectionName,m_provider),
                                    GetParameter("TableName",incidentsTable,m_provider),
                                    GetParameter("IncidentTypeColumn",incidentTypeColumn,m_provider),
                                    GetParameter("DateColumn",dateColumn,m_provider),
                                    GetParameter("SearchAreaColumn",stationGroundColumn,m_provider),
                                    GetParameter("ConfigurationID",configId,m_provider),
                                    GetParameter("DateFormat",dateFormat,m_provider),
                                    GetParameter("EastingColumn",eastingColumn,m_provider),
                                    GetParameter("NorthingColumn",northingColumn,m_provider)},
                                ref result,Provider);
                // result keeps its initial -1 unless RunQuery sets it, and in that case the
                // attribute rows are left as they were.
                if (result != -1)
                {
                    SetAttributeColumns(connection, configId, attributeColumns, connectionName, incidentsTable);
                    
                }
                trans.Commit();
            }
            catch (Exception ex)
            {
                ErrorReporter.WriteError(
                        "Update Style",
                        ex,
                        System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_data/errorlog"));
                if (trans != null)
                {
                    trans.Rollback();
                }
                // Rethrowing after the rollback means the caller sees the failure, and the return
                // value at the end of the method is never reached.
                throw ex;
            }
            finally
            {
                if (trans != null)
                {
                    trans.Dispose();
                }
                if (connection != null)
                {
                    connection.Close();
                    connection.Dispose();
                }
            }
            return result  > 0 ; 
        }

        /// <summary>
        /// Loads the active configuration from FireQueryConfiguration. Rows with an empty TableName
        /// are ignored, and the last row with a table name wins. SearchableAttributeColumns comes
        /// from GetAvailableColumns, so it includes stored visibility. When no usable row exists,
        /// the fact is logged and a configuration with empty strings and empty arrays is returned.
        /// On an exception, the error is logged and config is returned as it stands, which can be
        /// null.
        /// </summary>
        public FireQueryConfiguration GetInitialSetup()
        {
            FireQueryConfiguration config = null;
            DbConnection dbConnection = null;
            try
            {
                dbConnection = GetDbConnection(m_connectionString, m_provider);
                dbConnection.Open();
                string selectQuery = string.Format("SELECT * FROM FireQueryConfiguration");
                using (DbResultSet results = RunQuery(dbConnection,
                                                    m_connectionString,
                                                    selectQuery,
                                                    new DbParameter[0],
                                                    m_provider))
                {
                    if (results.HasRows)
                    {
                        while (results.Next())
                        {
                            // connectionName and tableName are needed before the object is built,
                            // because they drive the column lookups below.
                            string connectionName = results.GetString("ConnectionStringName");
                            string tableName = results.GetString("TableName");

                            if (!string.IsNullOrEmpty(tableName))
                            {
                                QueryColumn[] attribs = FireQueryConfigurationManager.GetColumns(connectionName, tableName);
                                List<QueryColumn> searchableAttribs = new List<QueryColumn>((QueryColumn[])attribs.Clone());
                                List<QueryColumn> resultSetAttribs = new List<QueryColumn>((QueryColumn[])attribs.Clone());
                                List<QueryColumn> resultDisplayIconAttribs = new List<QueryColumn>((QueryColumn[])attribs.Clone());

                                config = new FireQueryConfiguration()
                                {
                                    ConnectionName = results.GetString("ConnectionStringName"),
                                    TableName = results.GetString("TableName"),
                                    IncidentTypeColumn = results.GetString("IncidentTypeColumn"),
                                    StationGroundsColumn = results.GetString("SearchAreaColumn"),
                                    DateColumn = results.GetString("DateColumn"),
                                    SearchableAttributeColumns = GetAvailableColumns(connectionName, tableName),
                                    DateFormat = results.GetString("DateFormat"),
                                    EastingColumn = results.GetString("EastingColumn"),
                                    NorthingColumn = results.GetString("NorthingColumn")
                                };
                            }
                        }
                    }
                }
                dbConnection.Close();
                if (config == null)
                {
                    // The empty fallback lets callers read string properties without null checks
                    // when the tool has not been set up yet.
                    ErrorReporter.WriteError("GetInitialSetup", "There is no initial setup defined.", Utilities.GetErrorLogFolder());
                    config = new FireQueryConfiguration()
                    {
                        ConnectionName = "",
                        DateColumn = "",
                        DateFormat = "",
                        EastingColumn = "",
                        IncidentTypeColumn = "",
                        NorthingColumn = "",
                        ResultDisplayIcons = new QueryColumn[0],
                        SearchableAttributeColumns = new QueryColumn[0],
                        StationGroundsColumn = "",
                        TableName=""
                    };
                }
            }
            catch (Exception ex)
            {
                ErrorReporter.WriteError("GetInitialSetup", ex, Utilities.GetErrorLogFolder());
            }
            finally
            {
                if (dbConnection != null)
                {
                    if (dbConnection.State != System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                    dbConnection.Dispose();
                }
            }
            return config;
        }



        /// <summary>
        /// Marks exactly those columns whose name equals columnName as selected and clears all
        /// others. The same list objects are changed and returned.
        /// </summary>
        private List<QueryColumn> SetColumnSelected(string columnName, List<QueryColumn> colList)
        {
            foreach (QueryColumn col in colList)
            {
                col.Selected = col.Column == columnName;
            }
            return colList;
        }

        /// <summary>
        /// Copies the stored Visible flag onto each entry of attributes whose column name matches
        /// an attribute row. Matching is by table name only, joined through ConfigurationID.
        /// Entries without a stored row keep their Selected value. The array is changed in place
        /// and returned. If a name is stored more than once, Find takes the first row read.
        /// </summary>
        public QueryColumn[] SetAttributeVisibility(QueryColumn[] attributes, string connectionName, string table)
        {
            List<QueryColumn> allColumns = new List<QueryColumn>();
            string query = string.Format("SELECT FireQueryAttributes.* FROM FireQueryAttributes INNER JOIN FireQueryConfiguration ON " +
                        "FireQueryAttributes.[ConfigurationID] = FireQueryConfiguration.[ConfigurationID] WHERE FireQueryConfiguration.TableName = {0}",
                        GetDBParameterString("TableName",m_provider));
            // The bracketed [ConfigurationID] names in this query follow the same bracket quoting
            // used for the configuration database elsewhere.
            using (DbResultSet results = RunQuery(m_connectionString,query,new DbParameter[] { GetParameter("TableName",table,m_provider)}, m_provider))
            {
                if (results.HasRows)
                {
                    while (results.Next())
                    {
                        allColumns.Add(new QueryColumn()
                        {
                            Column = results.GetString("AttributeName"),
                            Selected = results.GetBool("Visible")
                        });
                    }
                }
            }
            // Changing column.Selected alters the caller's QueryColumn objects, not copies of
            // them.
            foreach (QueryColumn column in attributes)
            {
                QueryColumn foundColumn = allColumns.Find(x => x.Column == column.Column);
                if (foundColumn != null)
                {
                    column.Selected = foundColumn.Selected;
                }
            }
            return attributes;
        }

        /// <summary>
        /// Returns true when at least one configuration row has both this connection name and this
        /// table name. The parameter named "ConnectionString" is bound to the ConnectionStringName
        /// column.
        /// </summary>
        public bool IsSameTable(string connectionName, string table)
        {
            using (DbConnection connection = GetDbConnection(ConnectionString, Provider))
            {
                connection.Open();
                string query = string.Format("SELECT COUNT(*) FROM FireQueryConfiguration WHERE ConnectionStringName={0} AND TableName={1}",
                    GetDBParameterString("ConnectionString",m_provider),
                    GetDBParameterString("TableName",m_provider));
                long configurationCount = RunScalarQuery(connection,
                                                query,
                                                new DbParameter[] { 
                                                        GetParameter("ConnectionString",connectionName,m_provider),
                                                        GetParameter("TableName",table,m_provider)
                                                });
                connection.Close();
                return configurationCount > 0;
            }
        }

        /// <summary>
        /// Configuration database connection string. Changing it redirects every later
        /// configuration query made by this instance.
        /// </summary>
        public string ConnectionString
        {
            get { return m_connectionString; }
            set { m_connectionString = value; }
        }

        /// <summary>
        /// Provider for the configuration database, used with ConnectionString when opening
        /// connections and building parameters.
        /// </summary>
        public string Provider
        {
            get { return m_provider; }
            set { m_provider = value; }
        }

        

        /// <summary>
        /// Returns the distinct values of one attribute column in the configured table, as text,
        /// sorted. Database nulls are returned as the string "NULL", so they sort among the real
        /// values. An unknown connection name gives an empty array. Query errors are logged and
        /// thrown again.
        /// </summary>
        public string[] GetFireQueryAttributeValues(string attribute, FireQueryConfiguration config)
        {
            DBConnectionBase connection = GetDbConnection(config.ConnectionName);
            List<string> vals = new List<string>();
            if (connection != null)
            {
                try
                {


                    // The column name is quoted for the provider, but the table name is inserted
                    // as it stands. The values are aliased as ATTRIB so they can be read by one
                    // fixed name.
                    string selectQuery = string.Format("SELECT DISTINCT {0} AS ATTRIB FROM {1}", 
                        WrapColumnNameForSpaces(connection, attribute), 
                        config.TableName);
                    using (DbResultSet results = RunQuery(connection.ConnectionString,
                                                        selectQuery,
                                                        new DbParameter[0],
                                                        connection.ProviderName))
                    {
                        while (results.Next())
                        {
                            if (results.HasValue("ATTRIB"))
                            {
                                vals.Add(results.Get("ATTRIB").ToString());
                            }
                            else
                            {
                                vals.Add("NULL");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorReporter.WriteError("GetFireQueryAttributeValues - " + attribute,
                                                ex,
                                                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_data/errorlog"));
                    throw ex;
                }
            }
            vals.Sort();
            return vals.ToArray();
        }
        
        /// <summary>
        /// Looks up a named connection in the application's connection list. The name comparison is
        /// exact and case-sensitive, a later entry with the same name overrides an earlier one, and
        /// null is returned when nothing matches.
        /// </summary>
        private DBConnectionBase GetDbConnection(string connName)
        {
            DBConnectionBase connection = null;
            DBConnectionBase[] connections = Talbenor.Configuration.ConfigurationManager.GetConnectionStrings();
            foreach (DBConnectionBase conn in connections)
            {
                if (conn.Name == connName)
                {
                    connection = conn;
                }
            }
            return connection;
        }

        /// <summary>
        /// Lists the tables of a named connection from the ADO.NET "Tables" schema collection, as
        /// unselected QueryColumn entries sorted by name. An unknown connection name leaves conn
        /// null and throws NullReferenceException.
        /// </summary>
        public QueryColumn[] GetAvailableTables(string connName)
        {
            List<QueryColumn> cols = new List<QueryColumn>();
            DBConnectionBase conn = GetDbConnection(connName);
            using (DbConnection connection = GetDbConnection(conn.ConnectionString, conn.ProviderName))
            {
                connection.Open();
                // The restriction array must follow the order of the provider's restriction rows
                // for "Tables". Each row's index becomes a slot in the array passed to GetSchema.
                DataRow[] dataRows = GetRestrictions(connection, "Tables");
                string[] restrictions = new string[dataRows.Length];
                for (int i = 0; i < dataRows.Length; i++)
                {
                    if (dataRows[i]["RestrictionName"].ToString().ToLower() == "table_type")
                    {
                        // Only the table_type slot is filled. The other slots stay null and do not
                        // narrow the schema query.
                        restrictions[i] = "TABLE";
                    }
                }
                DataTable dt = connection.GetSchema("Tables", restrictions);
                foreach (DataRow row in dt.Rows)
                {
                    cols.Add(new QueryColumn()
                    {
                        Column = row["TABLE_NAME"].ToString(),
                        Selected = false
                    });
                }
                
                connection.Close();
            }
            cols.Sort((x, y) => x.Column.CompareTo(y.Column));
            return cols.ToArray();
        }

        /// <summary>
        /// Returns the rows of the Restrictions metadata collection that belong to one schema
        /// collection, such as "Tables" or "Columns". The collection name is placed inside quotes
        /// in the DataTable filter expression.
        /// </summary>
        private DataRow[] GetRestrictions(DbConnection connection, string collectionName)
        {
            DataTable restrictionsTable = connection.GetSchema(DbMetaDataCollectionNames.Restrictions);
            return restrictionsTable.Select("CollectionName='" + collectionName + "'");
        }

        /// <summary>
        /// Returns the provider's native type names that map to System.DateTime, read from the
        /// DataTypes metadata collection. Errors are logged and thrown again, and the connection is
        /// disposed in every case.
        /// </summary>
        public string[] GetDateTypes(string connName)
        {
            DbConnection connection = null;
            List<string> dateTypes = new List<string>();
            try
            {
                DBConnectionBase conn = GetDbConnection(connName);
                connection = GetDbConnection(conn.ConnectionString, conn.ProviderName);
                connection.Open();
                DataTable dataTypes = connection.GetSchema(DbMetaDataCollectionNames.DataTypes);
                foreach (DataRow type in dataTypes.Rows)
                {
                    if (type["DataType"].ToString().ToLower() == "system.datetime")
                    {
                        dateTypes.Add(type["TypeName"].ToString());
                    }
                }
                connection.Close();
            }
            catch (Exception ex)
            {
                ErrorReporter.WriteError("GetDateTypes", ex, Utilities.GetErrorLogFolder());
                throw ex;
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                    connection.Dispose();
                }
            }
            return dateTypes.ToArray();
        }

        /// <summary>
        /// Returns every column of the table as an unquoted, unselected QueryColumn. When a
        /// configuration row exists for this connection and table, the stored visibility flags are
        /// applied. Errors are logged, not thrown: if GetColumns fails, the result is empty, and if
        /// a later step fails, it holds the unselected list.
        /// </summary>
        public QueryColumn[] GetAvailableColumns(string connName, string tableName)
        {
            List<QueryColumn> cols = new List<QueryColumn>();
            try
            {
                // Empty include and exclude lists mean no type filtering, and wrap=false keeps the
                // raw names for comparison with stored attribute names.
                string[] attributes = GetColumns(connName, tableName, new string[0],new string[0],false);

                foreach (string attrib in attributes)
                {
                    cols.Add(new QueryColumn()
                    {
                        Column = attrib,
                        Selected = false
                    });
                }
                QueryColumn[] queryCols = cols.ToArray();
                
                if (IsSameTable(connName, tableName))
                {
                    queryCols = SetAttributeVisibility(queryCols, connName, tableName);
                }
                cols = new List<QueryColumn>(queryCols);
            }
            catch (Exception ex)
            {
                ErrorReporter.WriteError("GetAvailableColumns", ex, Utilities.GetErrorLogFolder());
            }
            return cols.ToArray();
        }

        /// <summary>
        /// Finds the schema column that holds each column's data type by name, for example
        /// "DATA_TYPE". The last column whose name contains both "data" and "type", ignoring case,
        /// is chosen. An empty string is returned when there is none.
        /// </summary>
        private string GetDataTypeColumnName(DataTable dt)
        {
            string columnName = "";
            foreach (DataColumn col in dt.Columns)
            {
                if (col.ColumnName.ToLower().Contains("data") && col.ColumnName.ToLower().Contains("type"))
                {
                    columnName = col.ColumnName;
                }
            }
            return columnName;
        }

        /// <summary>
        /// Get list of columns from connection table
        /// </summary>
        /// <param name="connName">Connection name</param>
        /// <param name="tableName">Table Name</param>
        /// <param name="allowTypeRestriction">Columns types to be allowed if any</param>
        /// <param name="excludeTypeRestriction">Columns types that must not be displayed</param>
        /// <param name="wrap">Wrap Column</param>
        public string[] GetColumns(string connName, string tableName, string[] allowTypeRestriction,string[] excludeTypeRestriction, bool wrap)
        {
            // An unknown connection name makes connection null, so the next line throws before the
            // try block and nothing is logged.
            DBConnectionBase connection = GetDbConnection(connName);
            List<string> cols = new List<string>();
            DbConnection dbConnection = GetDbConnection(connection.ConnectionString, connection.ProviderName);

            try
            {
                dbConnection.Open();
                DataRow[] dataRows = GetRestrictions(dbConnection, "Columns");
                string[] restrictions = new string[dataRows.Length];
                // Only the slot for the "table" restriction ("TableName" in Npgsql) is filled, so
                // the schema lookup is limited to tableName.
                for (int i = 0; i < dataRows.Length; i++)
                {
                    string restrictionName = dataRows[i]["RestrictionName"].ToString().ToLower();
                    if (restrictionName == "table" || restrictionName == "tablename")
                    {
                        restrictions[i] = tableName;
                    }
                }
                // An empty allow list means all types are allowed. An exclude match always removes
                // the column. Type names are compared ignoring case.
                List<string> includeTypes = new List<string>(allowTypeRestriction);
                List<string> excludeTypes = new List<string>(excludeTypeRestriction);
                DataTable dbtables = dbConnection.GetSchema("Columns", restrictions);
                foreach (DataRow row in dbtables.Rows)
                {
                    // For example, Search passes an empty allow list and {"geometry"} as the
                    // exclude list, so every column except geometry ones is kept.
                    if (
                        (
                         includeTypes.Count == 0
                         || (includeTypes.Find(x => x.ToLower() == row[GetDataTypeColumnName(dbtables)].ToString().ToLower()) != null)
                        ) &&
                         (excludeTypes.Find(x => x.ToLower() == row[GetDataTypeColumnName(dbtables)].ToString().ToLower()) == null)
                       )
                    {
                        // With wrap set, each name is quoted by WrapColumnNameForSpaces so it can
                        // go straight into a select list.
                        cols.Add(wrap ? WrapColumnNameForSpaces(connection,row["COLUMN_NAME"].ToString()) : row["COLUMN_NAME"].ToString());
                    }
                }
                dbConnection.Close();
            }
            catch (Exception ex)
            {
                ErrorReporter.WriteError(
                        "GetColumns",
                        ex,
                        System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_data/errorlog"));
                throw ex;
            }
            finally
            {
                if (dbConnection != null)
                {
                    if(dbConnection.State == ConnectionState.Open)dbConnection.Close();
                    dbConnection.Dispose();
                }
            }
            // Sorting is done on the returned text, so with wrap set the quoted names are what get
            // compared.
            cols.Sort((x, y) => x.CompareTo(y));
            return cols.ToArray();
        }
        
    }
}
