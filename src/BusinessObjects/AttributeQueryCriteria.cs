/*
 * Pairs an attribute name with a value to match, both plain strings.
 */
using System;
using System.Web;

namespace Talbenor.Web.UI.FireServiceQueryTool.BusinessObjects
{
    public class AttributeQueryCriteria
    {
        public string Attribute
        { get; set; }

        public string Value
        { get; set; }
    }
}
