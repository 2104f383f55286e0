using Talbenor.Util;
using Talbenor.Web.UI.Common.Util;
using Talbenor.Web.UI.FireServiceQueryTool.BusinessObjects;
using Talbenor.Web.UI.FireServiceQueryTool.DatabaseFunctions;
using Talbenor.Web.UI.FireServiceQueryTool.Configuration;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Web.SessionState;

namespace Talbenor.Web.UI.FireServiceQueryTool
{
    /// <summary>
    /// This class implements the main Fire Query calls, it's used by Java Script for things such as 
    /// Geting Database Connections and Returning JSON Objects.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class FireQueryTools : System.Web.Services.WebService
    {
        /// <summary>
        /// Obtain the unique Fire Query Tools Attribute Values.
        /// </summary>
        /// <param name="columnName">The Column Name to return the values for.</param>
        /// <returns>An array of Attribute Values</returns>
        [WebMethod(true)]
        public string[] GetFireQueryAttributeValues(string columnName)
        {
            // The stored configuration is read on every call.
            var fireQueryDb = new FireQueryDb();
            var fireQueryConfiguration = fireQueryDb.GetInitialSetup();
            return fireQueryDb.GetFireQueryAttributeValues(columnName, fireQueryConfiguration);
        }

        /// <summary>
        /// This method returns the connections to the Configuration Dialog and Admin Control.
        /// </summary>
        /// <returns>Returns the set of connections which have currently been setup.</returns>
        [WebMethod(true)]
        public string[] RefreshConnectionsControl()
        {
            
            //Gte a list of Connections
            var connectionNames = new List<string>();
            // Only the names are returned, in the order the configuration manager supplies them.
            var connectionStrings = Talbenor.Configuration.ConfigurationManager.GetConnectionStrings();
            foreach (var connection in connectionStrings)
            {
                connectionNames.Add(connection.Name);
            }
            return connectionNames.ToArray();

        }

        /// <summary>
        /// Searches the incidents, stores the result table in the session for download and returns the result.
        /// </summary>
        /// <param name="incidentTypes"></param>
        /// <param name="singleIncidentWithCriteria"></param>
        /// <param name="incidentCriteria"></param>
        /// <param name="betweenDates"></param>
        /// <param name="betweenTimes"></param>
        /// <param name="definedDay"></param>
        /// <param name="definedDate"></param>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        /// <param name="fromTime"></param>
        /// <param name="toTime"></param>
        /// <param name="searchArea"></param>
        /// <param name="icon"></param>
        /// <returns>A Search Result.</returns>
        [WebMethod(true)]
        public object Search(string[] incidentTypes, bool singleIncidentWithCriteria, AttributeCriteria[] incidentCriteria, bool betweenDates, bool betweenTimes, string definedDay, bool definedDate, string fromDate, string toDate, string fromTime, string toTime, string searchArea, string icon) 
        {
            object searchResults = null;

            try
            {
                var allIcons = Talbenor.Configuration.ConfigurationManager.GetIcons();

                List<Talbenor.Configuration.ImageInfo> iconList = new List<Talbenor.Configuration.ImageInfo>(allIcons);
                // Icons are matched on the string form of their id. If nothing matches, iconInfo
                // is null and is returned to the script as null.
                var iconInfo = iconList.Find(x => x.id.ToString() == icon);

                var fireQueryDb = new FireQueryDb();

                var returnTable = fireQueryDb.Search(incidentTypes, singleIncidentWithCriteria, incidentCriteria, betweenDates, betweenTimes, definedDay, definedDate, fromDate, toDate, fromTime, toTime, searchArea, icon);

                // A new GUID per search keeps several result tables apart within one session. It
                // is also the SearchID that FireQueryDownloadHandler reads back.
                var guid = System.Guid.NewGuid().ToString();

                // Session is usable here because the method is declared WebMethod(true). The CSV
                // download depends on this entry.
                Session[guid] = returnTable;

                // The JSON rows leave out the geometry column. The session copy keeps every
                // column, so the CSV includes geometry.
                var resultRows = DataTable2List(returnTable);

                // Here we Return back to the Javascript a Total blind search Result.
                searchResults = new { query = fireQueryDb.GetQueryString(incidentTypes, singleIncidentWithCriteria, incidentCriteria, betweenDates, betweenTimes, definedDay, definedDate, fromDate, toDate, fromTime, toTime, searchArea), columns = this.GetColumns(resultRows), data = this.GetData(resultRows), iconInfo = iconInfo, searchID = guid };
            }
            catch (Exception ex)
            {
                ErrorReporter.WriteError("Fire Query - Search", ex, Utilities.GetErrorLogFolder());
                throw ex;
            }


            return searchResults;
        }

        private object[] GetColumns(ResultRow[] rows)
        {
            List<object> columns = new List<object>();
            // Titles are taken from the first row only, so every row is assumed to have the same
            // columns in the same order.
            if (rows.Length != 0)
            {
                foreach (var column in rows[0].Columns)
                {
                    columns.Add(new { title = column.Name });
                }
            }
            else
            {
                //Get the headings from the config screen..
                var fireQueryDb = new FireQueryDb();
                // With no rows, headings come from the configured table, so an empty result still
                // has column titles.
                var fireQueryConfiguration = fireQueryDb.GetInitialSetup();
                var headers = Configuration.FireQueryConfigurationManager.GetColumns(fireQueryConfiguration.ConnectionName, fireQueryConfiguration.TableName);
                foreach (var header in headers)
                {
                    // Geometry is skipped in any letter case, as in DataTable2List. These titles
                    // keep the database case, while titles taken from rows are upper-cased.
                    if (header.Column.ToLower() != "geometry")
                    {
                        columns.Add(new { title = header.Column });
                        
                    }
                }

            }


            return columns.ToArray();
        }

        private string[][] GetData(ResultRow[] rows)
        {
            // Each inner array follows its row's column order, which is the order GetColumns uses
            // for titles.
            List<string[]> data = new List<string[]>();
            foreach (var row in rows)
            {
                List<string> dataRow = new List<string>();
                foreach (var column in row.Columns)
                {
                    dataRow.Add(column.Value.ToString());
                }
                data.Add(dataRow.ToArray());
            }
            return data.ToArray();
        }

        /// <summary>
        /// Converts a DataTable into an array of result rows, leaving out the geometry column.
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        private ResultRow[] DataTable2List(DataTable dt)
        {
            // One ResultRow per DataRow, in table order. An empty table gives an empty array.
            ResultRow[] resultRows = new ResultRow[dt.Rows.Count];
            for (int j = 0; j < dt.Rows.Count; j++)
            {
                DataRow dr = dt.Rows[j];
                List<ResultColumn> newList = new List<ResultColumn>();
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    var column = dt.Columns[i];
                    // Any column named "geometry", in any letter case, is dropped.
                    if (column.ColumnName.ToLower() != "geometry")
                    {
                        // Column names are upper-cased. A value whose string form is empty, DBNull
                        // included, becomes an empty string.
                        newList.Add(new ResultColumn(column.ColumnName.ToUpper(), (string.Empty == dr[column].ToString() ? "" : dr[column] == null ? "null" : dr[column].ToString())));
                    }
                }

                resultRows[j] = new ResultRow();
                resultRows[j].Columns = newList.ToArray();

            }

            return resultRows;
        }
        #region Fire Query Configuration Administration Methods

        /// <summary>
        /// Update the Configuration of the Fire Query Tool.
        /// </summary>
        /// <param name="connectionName">The connection which the table lies in.</param>
        /// <param name="incidentsTable">The incidents Table.</param>
        /// <param name="incidentTypeColumn">The Column Used to identify the different types of incidents.</param>
        /// <param name="attributeColumns">The Table's Attribute Columns.</param>
        /// <param name="stationGroundColumn">The Column that contains the station Grounds for the search.</param>
        /// <param name="dateColumn">The column that contains the Date of the Incident.</param>
        /// <param name="dateFormat">The format of the Data.</param>
        /// <param name="eastingColumn">The easting/x column of the dataset.</param>
        /// <param name="northingColumn">the northing/y column of the dataset.</param>
        /// <returns></returns>
        [WebMethod(true)]
        public bool UpdateConfig(string connectionName, string incidentsTable, string incidentTypeColumn, QueryColumn[] attributeColumns, string stationGroundColumn, string dateColumn, string dateFormat, string eastingColumn, string northingColumn)
        {
            var fireQueryDb = new FireQueryDb();
            // The result of FireQueryDb.UpdateConfig is returned unchanged.
            bool success = fireQueryDb.UpdateConfig(connectionName, incidentsTable, incidentTypeColumn, attributeColumns, stationGroundColumn, dateColumn, dateFormat, eastingColumn, northingColumn);
            
            return success;

        }

        /// <summary>
        /// Get the tables from the nominated connection.
        /// </summary>
        /// <param name="connName">The connection to retrieve the tables for.</param>
        /// <returns></returns>
        [WebMethod(true)]
        public Talbenor.Web.UI.FireServiceQueryTool.BusinessObjects.QueryColumn[] GetTables(string connName)
        {
            return FireQueryConfigurationManager.GetTables(connName);
        }

        /// <summary>
        /// Retrieves the columns from the nominated connection and table.
        /// </summary>
        /// <param name="connName">The connection to retrieve the columns for.</param>
        /// <param name="tableName">The tables Table name.</param>
        /// <returns></returns>
        [WebMethod(true)]
        public Talbenor.Web.UI.FireServiceQueryTool.BusinessObjects.QueryColumn[] GetColumns(string connName, string tableName)
        {
            return FireQueryConfigurationManager.GetColumns(connName, tableName);
        }

        /// <summary>
        /// Return the DateType Columns
        /// </summary>
        /// <param name="connName">The connection to retrieve the columns for.</param>
        /// <param name="tableName">The tables Table name.</param>
        /// <returns></returns>
        [WebMethod(true)]
        public string[] GetDateColumns(string connName, string tableName)
        {
            return FireQueryConfigurationManager.GetDateColumns(connName, tableName);
        }
        
        #endregion
    }
}
