/*
 * Names the table, connection and date format, and the columns for incident type, station grounds,
 * date, easting and northing. Also lists the attribute and icon columns on offer. All are settable
 * values with no checks.
 */
using System.Web;
using System.Web.UI;

namespace Talbenor.Web.UI.FireServiceQueryTool.BusinessObjects
{
    public class FireQueryConfiguration
    {
        public string TableName {
            get; 
            set;}

        public string ConnectionName
        { get; set; }

        public string DateFormat
        { get; set; }

        public string IncidentTypeColumn  
        { get; set; }

        public string StationGroundsColumn
        { get; set; }

        public string DateColumn
        { get; set; }

        public string EastingColumn
        { get; set; }
        public string NorthingColumn
        { get; set; }

        public QueryColumn[] SearchableAttributeColumns
        { get; set; }

        public QueryColumn[] ResultDisplayIcons
        { get; set; }
    }
}
