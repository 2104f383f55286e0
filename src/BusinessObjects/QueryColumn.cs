/*
 * Pairs a column name with a selected flag and renders both as a JSON-like fragment.
 */
using System;
using System.Web;
using System.Web.UI;

namespace Talbenor.Web.UI.FireServiceQueryTool.BusinessObjects
{
    public class QueryColumn
    {
        public QueryColumn()
        {

        }

        public string Column {
            get; 
            set;}

        public bool Selected {
            get;
            set;
        }

        /// <summary>
        /// Bool.ToString gives True, so ToLower makes a JSON literal; Column X, Selected true gives
        /// Column:'X',Visible:true, with a trailing comma.
        /// </summary>
        public string GetJSON()
        {
            return String.Format("Column:'{0}',Visible:{1},", Column, Selected.ToString().ToLower());

        }
    }
}
