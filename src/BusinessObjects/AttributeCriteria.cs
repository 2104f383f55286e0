/*
 * Holds one attribute, its value and a joining word, all as plain strings.
 */
using System.Web;

namespace Talbenor.Web.UI.FireServiceQueryTool.BusinessObjects
{
    public class AttributeCriteria
    {
        public string attribute
        { get; set; }

        public string value
        { get; set; }

        public string joiningWord
        { get; set; }
    }
}
