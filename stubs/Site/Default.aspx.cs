// The example host's page: it does the host's part of creating the plug-in's components.
using System;
using System.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;
using Talbenor.Web.UI.FireServiceQueryTool;
using Talbenor.Web.UI.Interfaces;
using Talbenor.Web.UI.OpenLayers;

namespace ExampleHost
{
    public class DefaultPage : Page
    {
        protected PlaceHolder MenuPlaceHolder;
        protected PlaceHolder MapPlaceHolder;
        protected PlaceHolder DialogPlaceHolder;

        /// <summary>
        /// Creates every component of the plug-in's assembly and places its menu item, its dialog
        /// and, where it names one, its map.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            foreach (Type type in typeof(FireQueryTools).Assembly.GetTypes())
            {
                if (!typeof(IWMLExtenderComponent).IsAssignableFrom(type) || type.IsAbstract) continue;
                var component = (IWMLExtenderComponent)Activator.CreateInstance(type, true);
                MenuPlaceHolder.Controls.Add(component.ControlMenuItem);
                if (!string.IsNullOrEmpty(component.MapId) && MapPlaceHolder.FindControl(component.MapId) == null)
                {
                    MapPlaceHolder.Controls.Add(new Map { ID = component.MapId, MapName = ConfigurationManager.AppSettings["MapName"] });
                }
                DialogPlaceHolder.Controls.Add(component.ControlDialog);
            }
        }
    }
}
