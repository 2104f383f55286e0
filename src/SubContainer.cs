using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Talbenor.Web.UI.FireServiceQueryTool
{
    /// <summary>
    /// Thisis a Generic SubContainer for Dialog Controls, it adds a Collection that proxies
    /// The UI Add hooks, the Internal Controls are added into the container, but the wrappers
    /// are added to this Controls Controls Hook. This allows the same ability as the Organised
    /// Dialog's less the organised dialog fluid ability to dock and change columns etc, but keeps the CSS Style.
    /// </summary>
    public class SubContainer : CompositeControl, System.Web.UI.INamingContainer
    {
        #region Properties

        HtmlGenericControl subContainerContentContainer;

        string m_controlTitle;

        public string ContentContainerCssClass { get; set; }

        /// <summary>
        /// Return the Controls Collection of this Control, Hooking to the Controls that the Inheriting
        /// controls will add to the Controls Collection.
        /// </summary>
        public new ControlCollection Controls
        {
            // The new modifier hides Control.Controls only when the reference is typed as
            // SubContainer. A reference typed as Control reaches the outer collection instead.
            // Children added here go into the inner content div.
            get
            {
                return subContainerContentContainer.Controls;
            }
        }

        /// <summary>
        /// Sets and Gets the Title of the Control.
        /// </summary>
        public string ControlTitle
        {
            get
            {
                return m_controlTitle;
            }

            set
            {
                m_controlTitle = value;
            }
        }

        private string m_styleContainerCssClass;

        #endregion
        #region Initialization

        /// <summary>
        /// Initialises a new instance of SubContainer.
        /// </summary>
        public SubContainer()
        {
            // Created in the constructor so Controls can be used before CreateChildControls runs.
            subContainerContentContainer = new HtmlGenericControl("div")
            {
                ID = "SubContainer"
            };
        }

        /// <summary>
        /// Renders the child controls of this container.
        /// </summary>
        /// <param name="writer"></param>
        protected override void Render(HtmlTextWriter writer)
        {
            // Render the Form's Child Controls.
            this.RenderChildren(writer);
        }

        /// <summary>
        /// Override the protetected abstract method to create the controls.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            //CREATE THE FIRE QUERY CONTAINER..
            HtmlGenericControl outerContainer = new HtmlGenericControl("div");
            // The outer div is added to base.Controls because this.Controls points at the content
            // div, which is placed inside this outer div.
            outerContainer.Attributes.Add("class", "fireQueryContainer");

            // Add the Outercontainer to the Hierarchy.
            base.Controls.Add(outerContainer);



            HtmlGenericControl subContainerTitleContainer = new HtmlGenericControl("div");
            subContainerTitleContainer.Attributes.Add("class", "fireQueryTitleContainer");

            //Create a Mock SubContainer Title,
            HtmlGenericControl titleBar = new HtmlGenericControl("div");
            titleBar.Attributes.Add("class", "ui-dialog-titlebar ui-widget-header ui-corner-all ui-helper-clearfix");
            // ControlTitle is read only here, so it must be set before child controls are created.
            // Changing it later does not update the label.
            Label titleLabel = new Label()
            {
                Text = this.ControlTitle
            };
            titleBar.Controls.Add(titleLabel);
            subContainerTitleContainer.Controls.Add(titleBar);
            // The title goes in before the content div so it renders above it.
            outerContainer.Controls.Add(subContainerTitleContainer);

            //Render this Subcontainers Control Hook Container.
            subContainerContentContainer.Attributes.Add("class", this.ContentContainerCssClass);
            // The content div from the constructor is attached last, along with anything already
            // added through Controls.
            outerContainer.Controls.Add(subContainerContentContainer);
        }

        #endregion
    }
}
