using Talbenor.Util;
using Talbenor.Web.UI.Controls.Dialog;
using Talbenor.Web.UI.Controls.Menu;
using Talbenor.Web.UI.FireServiceQueryTool.Configuration;
using Talbenor.Web.UI.FireServiceQueryTool.Dialogs;
using Talbenor.Web.UI.Interfaces;
using Talbenor.Web.UI.OpenLayers;
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace Talbenor.Web.UI.FireServiceQueryTool
{
    /// <summary>
    /// This class is insantiated by the framework when loading the Fire Query Component.
    /// </summary>
    internal class FireQueryComponent : IWMLExtenderComponent, System.Web.UI.INamingContainer
    {
        private FireQueryDialog m_fireQueryDialog;
        public DialogBase ControlDialog { get { return m_fireQueryDialog; } }

        MenuItem m_fireQueryMenuItem;
        public MenuItem ControlMenuItem { get { return m_fireQueryMenuItem; } }

        public bool IsAdminControl { get { return false; } }

        public bool IsAuthenticated { get { return false; } }

        public OLControlBase MapControl { get { return null; } }

        public Controls.ButtonBase ToolStripButton { get { return null; } }

        public string DialogControllerID
        {
            get { return "dController"; }
        }

        public string MapId
        {
            get { return "theMap"; }
        }

        public string FooterId
        {
            get { return "sortable"; }
        }

        public string MenuId
        {
            get { return "menu"; }
        }

        /// <summary>
        /// The fire query component does not have any script.
        /// </summary>
        public Dictionary<string, System.Type> WebScriptUrls
        {
            get { return null; }
        }

        public string FriendlyName
        {
            get { return "Fire Query Tools"; }
        }

        /// <summary>
        /// A constructor to initialise the child controls.
        /// </summary>
        public FireQueryComponent()
        {
            FireQueryDialog localFireQueryDialog = new FireQueryDialog();
            // "FireQueryDlg" and "FireQueryMenuItem" must stay equal to the DialogID and ID of the
            // menu item created below.
            localFireQueryDialog.ID = "FireQueryDlg";
            localFireQueryDialog.MenuItemID = "FireQueryMenuItem";
            localFireQueryDialog.TitleText = "Fire Query Tools";
            // MapId, DialogControllerID, MenuId and FooterId are read from this class's own
            // properties, so each value is set in one place.
            localFireQueryDialog.MapId = this.MapId;
            localFireQueryDialog.DialogWidth = Talbenor.Web.UI.Controls.DialogWidthEnum.Small;
            localFireQueryDialog.CssClass = "hidden";
            localFireQueryDialog.DialogControllerID = this.DialogControllerID;
            localFireQueryDialog.MenuId = this.MenuId;
            localFireQueryDialog.FooterId = this.FooterId;
            m_fireQueryDialog = localFireQueryDialog;

            m_fireQueryMenuItem = new MenuItem
            {
                ID = "FireQueryMenuItem",
                Text = "Fire Query Tools",
                DialogID = "FireQueryDlg"
            };
        }
    }

    /// <summary>
    /// This class handles the Download URL analyses whether a SearchID Parameter is available.
    /// if so it returns from the User's Session that dataset to convert to CSV and return.
    /// </summary>
    public class FireQueryDownloadHandler : IHttpHandler, System.Web.SessionState.IReadOnlySessionState, System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// Run the Download method.
        /// </summary>
        /// <param name="context"></param>
        public void ProcessRequest(HttpContext context)
        {
            string searchID = context.Request.QueryString["SearchID"];
            try
            {
                // If the SearchID is not in the session, nothing is written and the client gets an
                // empty response.
                if (context.Session[searchID] != null)
                {
                    // The entry is stored by FireQueryTools.Search under a GUID key. Any other
                    // type stored under that key makes this cast throw, and the catch returns 500.
                    var returnTable = (System.Data.DataTable)context.Session[searchID];

                    var s = new StringBuilder();

                    foreach (System.Data.DataColumn c in returnTable.Columns)
                    {
                        s.Append(CsvField(c.ColumnName) + ",");
                    }
                    // Drops the trailing comma after the last heading. With no columns the builder
                    // is empty, so Remove gets -1, throws, and the request ends as a 500.
                    s.Remove(s.Length - 1, 1);
                    s.Append(Environment.NewLine);


                    foreach (System.Data.DataRow r in returnTable.Rows)
                    {
                        for (int i = 0; i < returnTable.Columns.Count; i++)
                        {
                            // Fields are written by column index, so each line follows the header
                            // order.
                            s.Append((i > 0 ? "," : "") + CsvField(r[i].ToString()));
                        }
                        s.Append(Environment.NewLine);
                    }

                    context.Response.AddHeader("Content-Type", "text/csv");
                    context.Response.AddHeader("Content-Disposition", "attachment;filename=ExportedSQResults.csv");
                    context.Response.Write(s.ToString());
                }
            }
            catch (Exception ex)
            {
                ErrorReporter.WriteError("FireQueryDownloadHandler", ex, Talbenor.Web.UI.Common.Util.Utilities.GetErrorLogFolder());
                // On any failure the status is 500 and the response body is the exception message.
                context.Response.StatusCode = 500;
                context.Response.Write(ex.Message);
            }
        }

        /// <summary>
        /// Quotes a CSV field that holds a comma, a quote or a line break, doubling its quotes.
        /// </summary>
        private static string CsvField(string value)
        {
            // Example: He said "hi", ok becomes "He said ""hi"", ok". A value without a comma,
            // quote or line break is returned unchanged.
            return value.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Implement the IsReusable Method for the HttpHander as Required.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                // True lets ASP.NET reuse one instance across requests. This only holds while the
                // handler keeps no per-request fields.
                return true;
            }
        }
    }


}
