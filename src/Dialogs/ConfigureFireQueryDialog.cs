using System;
using System.Security.Permissions;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Talbenor.Web.UI.Controls.Map;
using Talbenor.Web.UI.Controls.Dialog;
using Talbenor.Web.UI.FireServiceQueryTool.FormControls;


namespace Talbenor.Web.UI.FireServiceQueryTool.Dialogs
{
    /// <summary>
    /// A Page-Manager dialog which allows all places to to the configuration for the Fire Query tool
    /// </summary>
    public class ConfigureFireQueryDialog : Talbenor.Web.UI.Controls.Dialog.DialogBase
                                                     , INamingContainer
    {
        #region Member Variables
        private HtmlGenericControl m_contents = null;
        #endregion Member Variables
        #region Initialisation
        /// <summary>
        /// Create the Dialog
        /// </summary>
        public ConfigureFireQueryDialog()
            : base("Talbenor.UI.Extension.Admin.Dialogs.ConfigureFireQueryDialog")
        {
            //Nothing to do
        }
        #endregion Initialisation
        #region Control Composition
        /// <summary>
        /// Creates the Child Controls
        /// </summary>
        protected override void CreateChildControls()
        {
            // The base composition runs first, so the form is added after any controls the base
            // dialog creates.
            base.CreateChildControls();
            // The form receives this dialog's script placeholder so its scripts render where the
            // dialog's do.
            ConfigureFireQueryControl configureFireQueryForm = new ConfigureFireQueryControl() { ID = "ConfigureFireQuery", ScriptContentPlaceHolder = this.ScriptContentPlaceHolder };
           
            Controls.Add(configureFireQueryForm);
        }
        #endregion Control Composition

        #region ControlBase Overrides
        /// <summary>
        /// Template
        /// </summary>
        public override string GetConfig()
        {
            // This adds nothing to the base configuration; it returns it unchanged as a string.
            return string.Format("{0}", base.GetConfig());
        }
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // Components can only render scripts and style sheets if they are visible and if they are licensed.
            if (this.Visible && this.IsLicenced())
            {
                HttpContext hc = System.Web.HttpContext.Current;
                // With debugging enabled in configuration, the readable per-dialog script is sent;
                // otherwise one minified admin script is sent instead, so both resources must stay
                // in step.
                if (hc.IsDebuggingEnabled)
                {
                    // The resource name must match the embedded resource path exactly, including
                    // the Dialogs.Resources folder, or the script is not found in the assembly.
                    EmitJavascriptFrom("ConfigureFireQueryDialog.js", "Talbenor.Web.UI.FireServiceQueryTool.Dialogs.Resources.ConfigureFireQueryDialog.js", this.GetType());
                }
                else
                {
                    // The minified script is embedded under the tool's Resources folder, not the
                    // dialog's, so its resource name differs in more than the file name.
                    EmitJavascriptFrom("TalbenorFireQueryAdminMini.js", "Talbenor.Web.UI.FireServiceQueryTool.Resources.TalbenorFireQueryAdminMini.js", this.GetType());
                }
            }
        }

        #endregion ControlBase Overrides
        #region ControlBase Abstract Implementations
        /// <summary>
        /// Checks the licence for the Fire Query tool
        /// </summary>
        public override bool IsLicenced()
        {
            // The licence key is the map component code with "|FSQ" appended, checked against the
            // map component's version; a failed check stops the scripts from being sent in
            // OnPreRender.
            return this.IsLicenced(MapComponent.COMPONENT_CODE + "|FSQ", MapComponent.VERSION );
        }

        #endregion ControlBase Abstract Implementations
    }
}
