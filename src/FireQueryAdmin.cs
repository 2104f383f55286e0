/*
 * Supplies the admin form of the fire query tool to the host through IWMLExtenderComponent. It
 * returns fixed IDs and flags, and hands out a configuration dialog and a menu item that the
 * constructor builds once. The dialog and the menu item find each other only through matching
 * string IDs, so those literals must change together.
 */
using Talbenor.Web.UI.Controls.Dialog;
using Talbenor.Web.UI.Controls.Menu;
using Talbenor.Web.UI.FireServiceQueryTool.Dialogs;
using Talbenor.Web.UI.Interfaces;
using Talbenor.Web.UI.OpenLayers;
using System.Collections.Generic;

namespace Talbenor.Web.UI.FireServiceQueryTool
{
    /// <summary>
    /// This class is insantiated by the framework when loading the Fire Query AdminComponent.
    /// </summary>
    public class FireQueryAdmin : IWMLExtenderComponent, System.Web.UI.INamingContainer
    {

        /// <summary>
        /// Holds the ConfigureFireQueryDialog typed as DialogBase. It is assigned only in the
        /// constructor, so ControlDialog returns the same instance on every call.
        /// </summary>
        private DialogBase m_fireQueryAdminDialog;
        public DialogBase ControlDialog { get { return m_fireQueryAdminDialog; } }

        MenuItem m_fireQueryAdminMenuItem;
        public MenuItem ControlMenuItem { get { return m_fireQueryAdminMenuItem; } }

        /// <summary>
        /// Always true here, while FireQueryComponent returns false; this is the only flag that
        /// differs between the two.
        /// </summary>
        public bool IsAdminControl { get { return true; } }

        public bool IsAuthenticated { get { return false; } }

        public OLControlBase MapControl { get { return null; } }

        public Controls.ButtonBase ToolStripButton { get { return null; } }

        public string DialogControllerID
        {
            get { return "dController"; }
        }

        /// <summary>
        /// Fire Query Tools does not need a map.
        /// </summary>
        public string MapId
        {
            get { return ""; }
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
            get { return "Configure Fire Query Tool"; }
        }

        /// <summary>
        /// A constructor to initialise the child controls.
        /// </summary>
        public FireQueryAdmin()
        {
            ConfigureFireQueryDialog localConfigureFireQueryDialog = new ConfigureFireQueryDialog();
            // This ID must equal the DialogID given to the menu item below.
            localConfigureFireQueryDialog.ID = "FireQueryAdminDlg";
            localConfigureFireQueryDialog.MenuItemID = "FireQueryAdminMenuItem";
            localConfigureFireQueryDialog.TitleText = "Configure Fire Query Tool";
            localConfigureFireQueryDialog.DialogWidth = Talbenor.Web.UI.Controls.DialogWidthEnum.Small;
            localConfigureFireQueryDialog.CssClass = "hidden";
            // Copies the FooterId property rather than repeating "sortable", so changing that
            // property moves both.
            localConfigureFireQueryDialog.FooterId = this.FooterId;
            m_fireQueryAdminDialog = localConfigureFireQueryDialog;

            // DialogID and ID mirror the dialog's ID and MenuItemID set above, so change both
            // pairs together.
            m_fireQueryAdminMenuItem = new MenuItem
            {
                DialogID = "FireQueryAdminDlg",
                ID = "FireQueryAdminMenuItem",
                Text = "Configure Fire Query Tool"
                
            };
        }
    }
}
