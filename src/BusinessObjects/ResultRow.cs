/*
 * Groups the columns of one result row; the array stays null until Columns is set.
 */
using System;

namespace Talbenor.Web.UI.FireServiceQueryTool.BusinessObjects
{
    [Serializable]
    public class ResultRow
    {
        ResultColumn[] m_columns;

        public ResultRow() { }

        public ResultColumn[] Columns
        {
            get { return m_columns; }
            set { m_columns = value; }
        }
    }
}
