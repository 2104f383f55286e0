// Stands in for the web-map host framework: the base of its controls, dialogs, admin forms and
// menu items, and the map, which here is a placeholder that only carries its name.
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Talbenor.Web.UI.Controls
{
    public enum DialogWidthEnum { Small }

    public class ButtonBase : WebControl { }

    public abstract class ControlBase : CompositeControl
    {
        public string ControlClass { get; set; }

        public Control ScriptContentPlaceHolder { get; set; }

        /// <summary>
        /// The control's part of the client configuration: a JavaScript object-literal fragment.
        /// </summary>
        public virtual string GetConfig()
        {
            return string.Format("controlClass:{0}, id:{1}, instanceOfType:{2}",
                GetJsonString(ControlClass), GetJsonString(ClientID), GetJsonString(GetType().FullName));
        }

        public abstract bool IsLicenced();

        /// <summary>
        /// The licence check: this stand-in holds no licence, so every key is refused.
        /// </summary>
        public bool IsLicenced(string componentCode, string version)
        {
            return false;
        }

        public void EmitJavascriptFrom(string name, string resourceName)
        {
            EmitJavascriptFrom(name, resourceName, typeof(ControlBase));
        }

        public void EmitJavascriptFrom(string name, string resourceName, Type type)
        {
            Page.ClientScript.RegisterClientScriptResource(type, resourceName);
        }

        public string GetTextFromResources(string text, string resourceKey, string defaultText)
        {
            return string.IsNullOrEmpty(text) ? defaultText : text;
        }

        public string GetJsonString(string value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }

        /// <summary>
        /// Hands the control's configuration to the client as a script.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Page.ClientScript.RegisterStartupScript(typeof(ControlBase), ClientID,
                string.Format("window.controlConfigs = window.controlConfigs || {{}}; window.controlConfigs[{0}] = {{ {1} }};", GetJsonString(ClientID), GetConfig()), true);
        }
    }
}

namespace Talbenor.Web.UI.Controls.Dialog
{
    public abstract class DialogBase : ControlBase
    {
        protected DialogBase(string controlClass)
        {
            ControlClass = controlClass;
        }

        public string MenuItemID { get; set; }
        public string TitleText { get; set; }
        public DialogWidthEnum DialogWidth { get; set; }
        public string FooterId { get; set; }
        public string MapId { get; set; }
        public string DialogControllerID { get; set; }
        public string MenuId { get; set; }

        public override string GetConfig()
        {
            return string.Format("{0}, menuItemID:{1}, titleText:{2}", base.GetConfig(), GetJsonString(MenuItemID), GetJsonString(TitleText));
        }

        /// <summary>
        /// Searches the whole tree below the collection for the control with this ID.
        /// </summary>
        public Control ReallyFindControl(ControlCollection controls, string id)
        {
            foreach (Control control in controls)
            {
                if (control.ID == id) return control;
                Control found = ReallyFindControl(control.Controls, id);
                if (found != null) return found;
            }
            return null;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, CssClass);
            writer.AddAttribute(HtmlTextWriterAttribute.Title, TitleText);
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.RenderBeginTag(HtmlTextWriterTag.H2);
            writer.WriteEncodedText(TitleText ?? "");
            writer.RenderEndTag();
            RenderChildren(writer);
            writer.RenderEndTag();
        }
    }
}

namespace Talbenor.Web.UI.Controls.Admin
{
    public abstract class AdminControlBase : ControlBase
    {
        public string IdPrefix { get; set; }

        /// <summary>
        /// Adds the label and its control together in one container.
        /// </summary>
        public void AddControlWithContainer(Control control, Label label)
        {
            var container = new HtmlGenericControl("div");
            container.Attributes.Add("class", "adminControlContainer");
            container.Controls.Add(label);
            container.Controls.Add(control);
            Controls.Add(container);
        }

        public void AddFormButtons(params Control[] buttons)
        {
            var container = new HtmlGenericControl("div");
            container.Attributes.Add("class", "adminFormButtons");
            foreach (Control button in buttons) container.Controls.Add(button);
            Controls.Add(container);
        }
    }
}

namespace Talbenor.Web.UI.Controls.Menu
{
    /// <summary>
    /// A menu entry that opens the dialog DialogID.
    /// </summary>
    public class MenuItem : Control
    {
        public string Text { get; set; }
        public string DialogID { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            writer.AddAttribute("data-dialog", DialogID);
            writer.RenderBeginTag(HtmlTextWriterTag.Li);
            writer.WriteEncodedText(Text ?? "");
            writer.RenderEndTag();
        }
    }
}

namespace Talbenor.Web.UI.Controls.Map
{
    public static class MapComponent
    {
        public const string COMPONENT_CODE = "Webmap|Map";
        public const string VERSION = "8.0";
    }
}

namespace Talbenor.Web.UI.OpenLayers
{
    public class OLControlBase : WebControl { }

    /// <summary>
    /// A placeholder for the host's map: it renders an empty element and carries the map's name.
    /// </summary>
    public class Map : WebControl
    {
        public string MapName { get; set; }
    }
}

namespace Talbenor.Web.UI.Interfaces
{
    /// <summary>
    /// A plug-in component that the host creates by reflection and places on its page.
    /// </summary>
    public interface IWMLExtenderComponent
    {
        Talbenor.Web.UI.Controls.Dialog.DialogBase ControlDialog { get; }
        Talbenor.Web.UI.Controls.Menu.MenuItem ControlMenuItem { get; }
        bool IsAdminControl { get; }
        bool IsAuthenticated { get; }
        Talbenor.Web.UI.OpenLayers.OLControlBase MapControl { get; }
        Talbenor.Web.UI.Controls.ButtonBase ToolStripButton { get; }
        string DialogControllerID { get; }
        string MapId { get; }
        string FooterId { get; }
        string MenuId { get; }
        Dictionary<string, Type> WebScriptUrls { get; }
        string FriendlyName { get; }
    }
}
