/*
 * Carries the settings of one incident query as plain properties with no logic: incident types,
 * attribute pairs, date and time choices, search area and result icon. Nothing here checks that
 * flags such as UseDateRange agree with FromDate and ToDate. Nothing checks that StartTime,
 * EndTime or Day hold valid values either, since they are free strings.
 */
using System;
using System.Web;
using System.Web.UI;

namespace Talbenor.Web.UI.FireServiceQueryTool.BusinessObjects
{
    public class FireQuery
    {
        public FireQuery()
        {
            
        }
        public string[] IncidentTypes
        { get; set; }

        public bool UseSingleIncidentWithCriteria
        { get; set; }

        public AttributeQueryCriteria[] AttributeSearch
        { get; set; }

        public bool UseDateRange
        { get; set; }

        public bool UseDateRangeWithTime
        { get; set; }

        public bool DefinedDate
        { get; set; }

        /// <summary>
        /// If never set, FromDate and ToDate hold DateTime.MinValue, because DateTime is a value
        /// type.
        /// </summary>
        public DateTime FromDate
        { get; set; }

        public DateTime ToDate
        { get; set; }

        public bool UseDefinedDay
        { get; set; }

        public string Day
        { get; set; }
        
        public bool UseDefinedTime
        { get; set; }

        public string StartTime
        { get; set; }

        public string EndTime
        { get; set; }

        public string SearchArea
        { get; set; }

        public string ResultDisplayIcon
        { get; set; }
    }
}
