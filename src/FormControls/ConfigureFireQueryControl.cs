/*
 * Builds the admin form that configures the fire query tool and fills each field from the setup
 * stored by FireQueryDb.GetInitialSetup. CreateChildControls loads the lists in a chain:
 * connections always, tables only when a connection is saved, and columns and date columns only
 * when a table is saved. A later list therefore stays empty until the one before it has a stored
 * value. GetConfig reads the stored setup again and writes a script-object fragment listing the
 * attribute columns with their selected flags. OnPreRender emits the client script only when the
 * control is visible and licensed.
 */
using Talbenor.Web.UI.Controls.Admin;
using Talbenor.Web.UI.FireServiceQueryTool.BusinessObjects;
using Talbenor.Web.UI.FireServiceQueryTool.DatabaseFunctions;
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;


namespace Talbenor.Web.UI.FireServiceQueryTool.FormControls
{
    #region Admin Control

    /// <summary>
    /// This control forms part of the Fire Query Admin Dialog.
    /// It's Admin Control interface tells the framework that this control will
    /// need a save or update button.
    /// </summary>
    public class ConfigureFireQueryControl : AdminControlBase, System.Web.UI.INamingContainer
    {

        #region Properties

        private DropDownList m_connectionStringsDropDownList;

        private DropDownList m_tableDropDownList;

        private DropDownList m_incidentTypeColumnDropDownList;

        /// <summary>
        /// Added to the form empty; no server code here puts children into it.
        /// </summary>
        private HtmlGenericControl m_attributeColumnContainer;

        private DropDownList m_dateColumnDropDownList;

        private DropDownList m_searchAreaColumnDropDownList;

        private DropDownList m_eastingDropDownList;

        private DropDownList m_northingDropDownList;

        /// <summary>
        /// A plain HTML button element rather than a WebControls.Button, so it raises no
        /// server-side click event.
        /// </summary>
        private HtmlGenericControl m_submitButton;

        private TextBox m_dateFormatTextBox;

        /// <summary>
        /// Passed as the first argument to GetTextFromResources for the connection label, for that
        /// list's placeholder item and in GetConfig. No shown code assigns it.
        /// </summary>
        private string m_connectionStringsLabelText;

        private string m_tableLabelText;

        private string m_incidentTypeColumnLabelText;

        private string m_attributeColumnLabelText;

        private string m_dateColumnLabelText;

        private string m_searchAreaColumnLabelText;

        private string m_submitButtonText;

        private string m_dateFormatLabelText;

        private string m_eastingColumnLabelText;

        private string m_northingColumnLabelText;

        #endregion
        #region Initialisation

        public ConfigureFireQueryControl()
        {
            //Set the ID prefix for the control.
            this.IdPrefix = "";

            //This is setting the type of control set within the corresponding Javascript file.
            this.ControlClass = "Talbenor.UI.Extension.Admin.ConfigureFireQueryControl";
        }

        #endregion

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            var fireQueryDb = new FireQueryDb();
            // Falls back to an empty configuration when no setup is stored, so the IsNullOrEmpty
            // checks below skip every lookup and the lists bind empty.
            FireQueryConfiguration fireQueryConfiguration = fireQueryDb.GetInitialSetup() ?? new FireQueryConfiguration();

            //Create the Connection Strings Drop Down
            m_connectionStringsDropDownList = new DropDownList()
            {
                ID = "ConnectionStringsDropDownList"
            };

            //Add the Control and Label to the Hierarchy.
            base.AddControlWithContainer(m_connectionStringsDropDownList, new Label
            {
                Text = this.GetTextFromResources(m_connectionStringsLabelText, "FireQuery_Configuration_ConnectionStrings_Label", "Connection")
            });

            //Next retrieve the Connection Strings Specific For the Web Map
            Talbenor.Configuration.ConnectionStrings.DBConnectionBase[] connectionStrings = Talbenor.Configuration.ConfigurationManager.GetConnectionStrings();
            // Name serves as both the text and the value, so the selected value is the connection
            // name compared against ConnectionName.
            m_connectionStringsDropDownList.DataSource = connectionStrings;
            m_connectionStringsDropDownList.DataTextField = "Name";
            m_connectionStringsDropDownList.DataValueField = "Name";
            m_connectionStringsDropDownList.DataBind();
            // Inserted after DataBind because DataBind replaces the item list unless
            // AppendDataBoundItems is set. The empty value marks "nothing chosen".
            m_connectionStringsDropDownList.Items.Insert(0, new ListItem
            {
                Text = this.GetTextFromResources(m_connectionStringsLabelText, "FireQuery_Configuration_ConnectionStrings_DefaultText", "Select Connection String"),
                Value = ""
            });


            // Empty defaults let every list still bind, with no items, when a lookup is skipped or
            // throws.
            QueryColumn[] tables = new QueryColumn[] { };
            QueryColumn[] columns = new QueryColumn[] { };
            string[] dateColumns = new string[] { };
            if (!string.IsNullOrEmpty(fireQueryConfiguration.ConnectionName))
            {
                m_connectionStringsDropDownList.SelectedValue = fireQueryConfiguration.ConnectionName;
                try
                {
                    // A failure is only logged, leaving tables empty so the rest of the form still
                    // renders.
                    tables = fireQueryDb.GetAvailableTables(fireQueryConfiguration.ConnectionName);
                }
                catch (Exception ex)
                {
                    Talbenor.Util.ErrorReporter.WriteError("ConfigureFireQueryControl - CreateChildControls", ex, Talbenor.Web.UI.Common.Util.Utilities.GetErrorLogFolder());
                }

            }

            //Add the Table Drop Down
            m_tableDropDownList = new DropDownList() { ID = "TableDropDownList" };
            m_tableDropDownList.DataSource = tables;
            m_tableDropDownList.DataTextField = "Column";
            m_tableDropDownList.DataValueField = "Column";
            m_tableDropDownList.DataBind();
            m_tableDropDownList.Items.Insert(0, new ListItem { Text = this.GetTextFromResources(m_tableLabelText, "FireQuery_Configuration_Tables_DefaultText", "Select a Table"), Value = "" });

            base.AddControlWithContainer(m_tableDropDownList, new Label
            {
                Text = this.GetTextFromResources(m_tableLabelText, "FireQuery_Configuration_Tables_Label", "Table")
            });

            // Checks only TableName; the lookups inside reuse the saved ConnectionName as it
            // stands.
            if (!string.IsNullOrEmpty(fireQueryConfiguration.TableName))
            {
                m_tableDropDownList.SelectedValue = fireQueryConfiguration.TableName;

                try
                {
                    columns = fireQueryDb.GetAvailableColumns(fireQueryConfiguration.ConnectionName, fireQueryConfiguration.TableName);

                    // Date columns come from a separate call given the connection's date types, so
                    // this list can hold different names from the other column lists.
                    dateColumns = fireQueryDb.GetColumns(fireQueryConfiguration.ConnectionName, fireQueryConfiguration.TableName, fireQueryDb.GetDateTypes(fireQueryConfiguration.ConnectionName), new string[] { }, false);
                }
                catch (Exception ex)
                {
                    Talbenor.Util.ErrorReporter.WriteError("ConfigureFireQueryControl - CreateChildControls", ex, Talbenor.Web.UI.Common.Util.Utilities.GetErrorLogFolder());
                }

            }

            //Add the incident Type Column dropDown
            m_incidentTypeColumnDropDownList = new DropDownList() { ID = "IncidentTypeColumnDropDownList" };
            // This list, and the search area, easting and northing lists, share the same columns
            // array and have no placeholder item. Without a stored value, the first column shows
            // as selected.
            m_incidentTypeColumnDropDownList.DataSource = columns;
            m_incidentTypeColumnDropDownList.DataTextField = "Column";
            m_incidentTypeColumnDropDownList.DataValueField = "Column";
            m_incidentTypeColumnDropDownList.DataBind();
            // Set after DataBind so the stored name is matched against the bound items.
            m_incidentTypeColumnDropDownList.SelectedValue = fireQueryConfiguration.IncidentTypeColumn;
            base.AddControlWithContainer(m_incidentTypeColumnDropDownList, new Label
            {
                Text = this.GetTextFromResources(m_incidentTypeColumnLabelText, "FireQuery_Configuration_IncidentTypeColumn_Label", "Incident Type Column")
            });

            //Add the container for the attribute columns.
            m_attributeColumnContainer = new HtmlGenericControl("div")
            {
                ID = "AttributeColumnContainer"
            };
            m_attributeColumnContainer.Attributes.Add("class", "mapControlsContainer");
            base.AddControlWithContainer(m_attributeColumnContainer, new Label
            {
                Text = this.GetTextFromResources(m_attributeColumnLabelText, "FireQuery_Configuration_AttributeColumns_Label", "Attribute Columns"),
                CssClass = "controlsContainerLabel"
            });

            //add the dateColumn Drop down.
            m_dateColumnDropDownList = new DropDownList() { ID = "DateColumnDropDownList" };
            // A plain string array is bound with no DataTextField, so each string is both the text
            // and the value.
            m_dateColumnDropDownList.DataSource = dateColumns;
            m_dateColumnDropDownList.DataBind();
            m_dateColumnDropDownList.SelectedValue = fireQueryConfiguration.DateColumn;
            base.AddControlWithContainer(m_dateColumnDropDownList, new Label
            {
                Text = this.GetTextFromResources(m_dateColumnLabelText, "FireQuery_Configuration_DateColumn_Label", "Date Column")
            });

            m_searchAreaColumnDropDownList = new DropDownList() { ID = "SearchAreaColumnDropDownList" };
            m_searchAreaColumnDropDownList.DataSource = columns;
            m_searchAreaColumnDropDownList.DataTextField = "Column";
            m_searchAreaColumnDropDownList.DataValueField = "Column";
            m_searchAreaColumnDropDownList.DataBind();
            // The list labelled "Search Area Column" shows and selects the stored
            // StationGroundsColumn.
            m_searchAreaColumnDropDownList.SelectedValue = fireQueryConfiguration.StationGroundsColumn;
            base.AddControlWithContainer(m_searchAreaColumnDropDownList, new Label
            {
                Text = this.GetTextFromResources(m_searchAreaColumnLabelText, "FireQuery_Configuration_SearchAreaColumn_Label", "Search Area Column")
            });

            //Add the Easting Drop Down.
            m_eastingDropDownList = new DropDownList() { ID = "EastingDropDownList" };
            m_eastingDropDownList.DataSource = columns;
            m_eastingDropDownList.DataTextField = "Column";
            m_eastingDropDownList.DataValueField = "Column";
            m_eastingDropDownList.DataBind();
            m_eastingDropDownList.SelectedValue = fireQueryConfiguration.EastingColumn;
            base.AddControlWithContainer(m_eastingDropDownList, new Label
            {
                Text = this.GetTextFromResources(m_eastingColumnLabelText, "FireQuery_Configuration_EastingColumnColumn_Label", "Easting Column")
            });

            //Add the Northing Drop Down.
            m_northingDropDownList = new DropDownList() { ID = "NorthingDropDownList" };
            m_northingDropDownList.DataSource = columns;
            m_northingDropDownList.DataTextField = "Column";
            m_northingDropDownList.DataValueField = "Column";
            m_northingDropDownList.DataBind();
            m_northingDropDownList.SelectedValue = fireQueryConfiguration.NorthingColumn;
            base.AddControlWithContainer(m_northingDropDownList, new Label
            {
                Text = this.GetTextFromResources(m_northingColumnLabelText, "FireQuery_Configuration_NorthingColumn_Label", "Northing Column")
            });

            //Add the TextBox for the Date Format.
            m_dateFormatTextBox = new TextBox()
            {
                ID = "DateFormatTextBox",
                Text = fireQueryConfiguration.DateFormat
            };

            // The date format is free text; nothing here checks it against the date column.
            base.AddControlWithContainer(m_dateFormatTextBox, new Label
            {
                Text = this.GetTextFromResources(m_dateFormatLabelText, "FireQuery_Configuration_DateFormatTextBox_Label", "Date Format")
            });

            //Finally Add the Submit Button for Updating.
            m_submitButton = new HtmlGenericControl("button")
            {
                ID = "SubmitButton",
                InnerText = this.GetTextFromResources(m_submitButtonText, "FireQuery_Configuration_SubmitButton_Text", "Update")
            };

            // Styles the button; AddFormButtons below puts it in the form's button area rather
            // than in a labelled container.
            m_submitButton.Attributes.Add("class", "adminFloatLeft");

            //ALL ADMIN CONTROLS MUST HAVE A SUBMIT BUTTON
            base.AddFormButtons(
            //Add the Submit Button for this Control
            m_submitButton);
        }

        /// <summary>
        /// Reads the stored setup itself instead of the control fields, so the output does not
        /// depend on CreateChildControls having run.
        /// </summary>
        public override string GetConfig()
        {
            var fireQueryDb = new FireQueryDb();
            var configuration = fireQueryDb.GetInitialSetup();

            if (configuration == null)
            {
                // Empty strings and arrays stand in for a missing setup, so SetAttributeVisibility
                // and the format call below receive no nulls.
                configuration = new FireQueryConfiguration()
                {
                    ConnectionName = "",
                    TableName = "",
                    DateColumn = "",
                    DateFormat = "",
                    EastingColumn = "",
                    IncidentTypeColumn = "",
                    NorthingColumn = "",
                    ResultDisplayIcons = new QueryColumn[] { },
                    SearchableAttributeColumns = new QueryColumn[] { },
                    StationGroundsColumn = ""
                };
            }

            //Create an Array of Attributes with their Enabled Status Details..
            var attributeDeclaritiveArrays = new System.Collections.Generic.List<string>();
            // Each returned column supplies its Column name and Selected flag for one entry of the
            // attribute array.
            var columns = fireQueryDb.SetAttributeVisibility(configuration.SearchableAttributeColumns, configuration.ConnectionName, configuration.TableName);
            foreach (var col in columns)
            {
                // For a column "TYPE" with Selected true, this gives "{ Column:" +
                // GetJsonString("TYPE") + ", Selected:true }". ToLower turns bool's "True" into
                // the script literal true.
                attributeDeclaritiveArrays.Add(string.Format("{{ Column:{0}, Selected:{1} }}", this.GetJsonString(col.Column), col.Selected.ToString().ToLower()));
            }
            // With no columns the join gives an empty string, so the output reads "attributes: [
            // ]".
            string attributes = string.Join(",", attributeDeclaritiveArrays.ToArray());

            // The base fragment comes first and the extra keys follow after a comma, so the result
            // is one comma-separated list of properties.
            return string.Format("{0}, attributes: [ {1} ], connectionStringsLabel: {2}, selectText:{3}",
                //MANADITORY CALL TO ACTION GET BASE CONFIGURATION..
                            //INHERITS THE CONTROL CLASS , ID AND INSTANCEOFTYPE NAMES..

                            base.GetConfig(),
                            attributes,
                            this.GetJsonString(this.GetTextFromResources(m_connectionStringsLabelText, "FireQuery_Configuration_ConnectionStrings_Label", "Connection")),
                            this.GetJsonString(this.GetTextFromResources("Select", "FireQuery_Configuration_Select_Text", "Select")));                      

        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (this.Visible) //But only if the control is visible.
            {
                // Script is emitted only when licensed, so an unlicensed control renders its
                // markup without its client behaviour.
                if (this.IsLicenced())
                {
                    // With debugging on, the single unminified resource is emitted; otherwise the
                    // combined minified resource is emitted under the admin file name.
                    if (System.Web.HttpContext.Current.IsDebuggingEnabled)
                    {
                        this.EmitJavascriptFrom("ConfigureFireQueryControl.js", "Talbenor.Web.UI.FireServiceQueryTool.FormControls.Resources.ConfigureFireQueryControl.js", GetType());
                    }
                    else
                    {
                        // This will either use a versioned mini.js or concatinate the unminified into memory.
                        this.EmitJavascriptFrom("TalbenorFireQueryAdminMini.js", "Talbenor.Web.UI.FireServiceQueryTool.Resources.TalbenorFireQueryMini.js", GetType());
                    }
                }

            }
        }

        /// <summary>
        /// Implementation of base IsLicenced() method.
        /// </summary>
        /// <returns></returns>
        public override bool IsLicenced()
        {
            // Passes a fixed feature string and version to the base overload, which decides the
            // result.
            return IsLicenced("GeognoSIS|Webmap|Lyr|FSQ", "8.0");
        }
    }
    #endregion
}
