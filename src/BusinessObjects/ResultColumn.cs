/*
 * Holds one named value of a result row, with the value kept as an untyped object. It is marked
 * Serializable like ResultRow, which holds an array of these.
 */
using System;

namespace Talbenor.Web.UI.FireServiceQueryTool.BusinessObjects
{
    [Serializable]
    public class ResultColumn
    {
        private Object m_value;
        private String m_name;

        public Object Value
        {
            get { return m_value; }
            set { m_value = value; }
        }

        public String Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public ResultColumn(String name, Object value)
        {
            m_name = name;
            m_value = value;
        }

        public ResultColumn()
        { }
    }
}
