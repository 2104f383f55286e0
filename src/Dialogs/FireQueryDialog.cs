/*
 * Builds the server-side markup of a fire query dialog and the configuration that its client
 * scripts read. CreateChildControls builds the form: incident type and attribute pickers, a time
 * period section, a search area list, a result icon list, and reset and search buttons. Rows are
 * laid out through PopulateContainerColumns and list items through BuildList. GetConfig returns a
 * comma-separated key/value fragment holding the map name, localized texts, and the attribute
 * names, incident types and station grounds read through FireQueryDb. OnPreRender emits the
 * scripts only when the control is visible and the licence check passes. The text fields below are
 * read during control creation and configuration, so they must be set before those run.
 */
using System;
using System.Globalization;
using System.Web.UI;
using System.Web;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using Talbenor.Configuration;
using Talbenor.Web.UI.OpenLayers;
using Talbenor.Web.UI.Controls.Dialog;
using System.Web.UI.HtmlControls;
using Talbenor.Web.UI.FireServiceQueryTool.DatabaseFunctions;
using Talbenor.Web.UI.FireServiceQueryTool.BusinessObjects;

namespace Talbenor.Web.UI.FireServiceQueryTool.Dialogs
{
    /// <summary>
    /// Control that renders a dialog containing a form to generate
    /// a fire query result set.
    /// </summary>
    public class FireQueryDialog : DialogBase
    {
		/// <summary>
		/// Text and size settings read in CreateChildControls and GetConfig, mostly as the first
		/// argument of GetTextFromResources, paired with a resource key and a default text.
		/// </summary>
		private string m_incidentSelectText;
		private string m_noDatesLabel;
		private string m_attributeSelectText;
		private string m_stationGroundsSelectText;
		private string m_singleIncidentCheckBoxLabel;
		private string m_mapName;
		private string m_joiningWord;
		private string m_betweenTwoDatesLabel;
		private string m_betweenTwoDatesWithTimeLabel;
		private string m_definedDateLabel;
		private string m_definedDayLabel;
		private string m_betweenTimesLabel;
		private string m_fromLabel;
		private string m_toLabel;
		private string m_timeLabel;
		private string m_dayLabel;
		private string m_datePlaceHolder;
		private string m_timePlaceHolder;
		private bool m_allowMultiLayerSearch;
		private string m_downloadText;
		private string m_resultDialogTitle;
		private string m_zoomToSelectedText;
		private int m_popupWidth;
		private int m_popupHeight;
		private string m_topDescriptionText;
		private string m_bottomDescriptionText;
		private string m_searchingText;
		private bool m_showAdvancedSearchOptions;
		public int m_pageSize;
		private string m_noFeaturesFoundText;
		private string m_featuresFoundText;
		private string m_showMoreText;
		private string m_resetFormButtonText;
		private string m_searchButtonText;
		private string m_displayResultsAsText;
		private string m_selectIncidentTypeText;
		/// <summary>
		/// Gets or sets the noDatesLabel localization.
		/// </summary>
		public string NoDatesLabel
		{
			get { return m_noDatesLabel; }
			set { m_noDatesLabel = value; }
		}
		/// <summary>
		/// Gets or sets the IncidentSelectText localization.
		/// </summary>
		public string IncidentSelectText
		{
			get { return m_incidentSelectText; }
			set { m_incidentSelectText = value; }
		}
		/// <summary>
		/// Gets or sets the AttributeSelectText localization.
		/// </summary>
		public string AttributeSelectText
		{
			get { return m_attributeSelectText; }
			set { m_attributeSelectText = value; }
		}
		/// <summary>
		/// Gets or sets the StationGroundsSelectText localization.
		/// </summary>
		public string StationGroundsSelectText
		{
			get { return m_stationGroundsSelectText; }
			set { m_stationGroundsSelectText = value; }
		}
		/// <summary>
		/// Gets or sets the SingleIncidentCheckBoxLabel localization.
		/// </summary>
		public string SingleIncidentCheckBoxLabel
		{
			get { return m_singleIncidentCheckBoxLabel; }
			set { m_singleIncidentCheckBoxLabel = value; }
		}
		/// <summary>
		/// Gets or sets the name of map the plugin is working on.
		/// </summary>
		public string MapName
		{
			get { return m_mapName; }
			set { m_mapName = value; }
		}
		/// <summary>
		/// Gets or sets the JoiningWord localization.
		/// </summary>
		public string JoiningWord
		{
			get { return m_joiningWord; }
			set { m_joiningWord = value; }
		}
		/// <summary>
		/// Gets or sets the BetweenTwoDatesLabel localization.
		/// </summary>
		public string BetweenTwoDatesLabel
		{
			get{return m_betweenTwoDatesLabel;}
			set{m_betweenTwoDatesLabel=value;}
		}
	
		/// <summary>
		/// Gets or sets the BetweenTwoDatesWithTimeLabel localization.
		/// </summary>
		public string BetweenTwoDatesWithTimeLabel
		{
			get{return m_betweenTwoDatesWithTimeLabel;}
			set{m_betweenTwoDatesWithTimeLabel=value;}
		}
	
		/// <summary>
		/// Gets or sets the DefinedDateLabel localization.
		/// </summary>
		public string DefinedDateLabel
		{
			get{return m_definedDateLabel;}
			set{m_definedDateLabel=value;}
		}
	
		/// <summary>
		/// Gets or sets the DefinedDayLabel localization.
		/// </summary>
		public string DefinedDayLabel
		{
			get{return m_definedDayLabel;}
			set{m_definedDayLabel=value;}
		}
	
		/// <summary>
		/// Gets or sets the BetweenTimesLabel localization.
		/// </summary>
		public string BetweenTimesLabel
		{
			get{return m_betweenTimesLabel;}
			set{m_betweenTimesLabel=value;}
		}
	
		/// <summary>
		/// Gets or sets the FromLabel localization.
		/// </summary>
		public string FromLabel
		{
			get{return m_fromLabel;}
			set{m_fromLabel=value;}
		}
	
		/// <summary>
		/// Gets or sets the ToLabel localization.
		/// </summary>
		public string ToLabel
		{
			get{return m_toLabel;}
			set{m_toLabel=value;}
		}
	
		/// <summary>
		/// Gets or sets the TimeLabel localization.
		/// </summary>
		public string TimeLabel
		{
			get{return m_timeLabel;}
			set{m_timeLabel=value;}
		}
	
		/// <summary>
		/// Gets or sets the DayLabel localization.
		/// </summary>
		public string DayLabel
		{
			get{return m_dayLabel;}
			set{m_dayLabel=value;}
		}
	
		/// <summary>
		/// Gets or sets the DatePlaceHolder.
		/// </summary>
		public string DatePlaceHolder
		{
			get{return m_datePlaceHolder;}
			set{m_datePlaceHolder=value;}
		}
	
		/// <summary>
		/// Gets or sets the TimePlaceHolder.
		/// </summary>
		public string TimePlaceHolder
		{
			get{return m_timePlaceHolder;}
			set{m_timePlaceHolder=value;}
		}
		
		/// <summary>
		/// Gets or sets the allow multi layer search option.
		/// </summary>
		public bool AllowMultiLayerSearch
		{
			get { return m_allowMultiLayerSearch; }
			set { m_allowMultiLayerSearch = value; }
		}

		/// <summary>
		/// Gets or sets the DownloadText localization.
		/// </summary>
		public string DownloadText
		{
			get { return m_downloadText; }
			set { m_downloadText = value; }
		}
		
		/// <summary>
		/// Gets or sets the ResultDialogTitle localization.
		/// </summary>
		public string ResultDialogTitle
		{
			get { return m_resultDialogTitle;}
			set { m_resultDialogTitle =value;}
		}
		
		/// <summary>
		/// Gets or sets the ZoomToSelectedText localization.
		/// </summary>
		public string ZoomToSelectedText
		{
			get { return m_zoomToSelectedText; }
			set { m_zoomToSelectedText = value; }
		}
		
		/// <summary>
		/// Gets or sets the PopupWidth localization.
		/// </summary>
		public int PopupWidth
		{
			// GetConfig passes this value on only when it is above zero; zero or a negative value
			// becomes null, which is passed with the resource key and the default "400".
			get { return m_popupWidth; }
			set { m_popupWidth = value; }
		}
		
		/// <summary>
		/// Gets or sets the PopupHeight localization.
		/// </summary>
		public int PopupHeight
		{
			// GetConfig passes this value on only when it is above zero; otherwise null is passed
			// with the resource key and the default "150".
			get { return m_popupHeight; }
			set { m_popupHeight = value; }
		}
		
		/// <summary>
		/// Gets or sets the TopDescriptionText localization.
		/// </summary>
		public string TopDescriptionText
		{
			get { return m_topDescriptionText; }
			set { m_topDescriptionText = value;}
		}
		
		/// <summary>
		/// Gets or sets the BottomDescriptionText localization.
		/// </summary>
		public string BottomDescriptionText
		{
			get { return m_bottomDescriptionText; }
			set { m_bottomDescriptionText = value;}
		}
		
		/// <summary>
		/// Gets or sets the SearchingText localization.
		/// </summary>
		public string SearchingText
		{
			get { return m_searchingText; }
			set { m_searchingText = value;}
		}
		/// <summary>
		/// Gets or sets a value indicating whether the advanced search options are visible
		/// The Default value is false.
		/// </summary>
		public bool ShowAdvancedSearchOptions
		{
			get { return m_showAdvancedSearchOptions;}
			set { m_showAdvancedSearchOptions=value;}
		}
		/// <summary>
		/// Gets or sets the results table size for pagination.
		/// </summary>
		public int PageSize
		{
			get { return m_pageSize; }
			set { m_pageSize = value; }
		}
		/// <summary>
		/// Gets or sets the NoFeaturesFoundText localization.
		/// </summary>
		public string NoFeaturesFoundText
		{
			get { return m_noFeaturesFoundText; }
			set { m_noFeaturesFoundText = value; }
		}
		/// <summary>
		/// Gets or sets the FeaturesFoundText localization.
		/// </summary>
		public string FeaturesFoundText
		{
			get { return m_featuresFoundText; }
			set { m_featuresFoundText = value; }
		}
		/// <summary>
		/// Gets or sets the ShowMoreText localization.
		/// </summary>
		public string ShowMoreText
		{
			get { return m_showMoreText; }
			set { m_showMoreText = value; }
		}

        /// <summary>
        /// Initializes a new instance of the <see cref="FireQueryDialog"/> class.
        /// </summary>
        public FireQueryDialog()
            : base("Talbenor.UI.Extension.Dialogs.FireQueryDialog")
        {
        }

		/// <summary>
		/// Returns the Column of the first QueryColumn whose Selected flag is true. If none is
		/// selected the result is the empty string. For example, with columns A (not selected), B
		/// (selected) and C (selected), the result is B's Column.
		/// </summary>
		private string GetTableName(QueryColumn[] columns)
		{
			string columnName = "";
			// List.Find is used on a copy of the array. The List constructor throws
			// ArgumentNullException if columns is null.
			List<QueryColumn> queryList = new List<QueryColumn>(columns);
			QueryColumn columnQuery = queryList.Find(x => x.Selected == true);
			if (columnQuery != null)
				columnName = columnQuery.Column;
			return columnName;
		}

		/// <summary>
		/// Appends one row of three divs to the parent, with the CSS classes for the first input,
		/// button and last input columns, and moves each array's controls into its div in order. An
		/// empty array still adds its div, which keeps a row's columns aligned with the rows above
		/// it. Each call adds a new set of three divs after any earlier ones.
		/// </summary>
		private void PopulateContainerColumns(SubContainer parentContainer, Control[] column1, Control[] column2, Control[] column3)
		{
			HtmlGenericControl column1Cont = new HtmlGenericControl("div");
			parentContainer.Controls.Add(column1Cont);
			HtmlGenericControl column2Cont = new HtmlGenericControl("div");
			parentContainer.Controls.Add(column2Cont);
			HtmlGenericControl column3Cont = new HtmlGenericControl("div");
			parentContainer.Controls.Add(column3Cont);
			column1Cont.Attributes.Add("class", "fireQueryFirstInputColumn");
			foreach(Control ctrl in column1)
			{
				column1Cont.Controls.Add(ctrl);
			}
			column2Cont.Attributes.Add("class", "fireQueryButtonColumn");
			foreach (Control ctrl in column2)
			{
				column2Cont.Controls.Add(ctrl);
			}
			column3Cont.Attributes.Add("class", "fireQueryLastInputColumn");
			foreach (Control ctrl in column3)
			{
				column3Cont.Controls.Add(ctrl);
			}
		}

		/// <summary>
		/// Wraps the given controls, in array order, in one new li whose HTML id is listItemId, and
		/// appends it to parentList. The li id is separate from the IDs of the controls inside it.
		/// </summary>
		public void BuildList(HtmlGenericControl parentList, Control[] controlsToAdd, string listItemId)
		{
			HtmlGenericControl list = new HtmlGenericControl("li");
			list.Attributes.Add("id", listItemId);
			foreach (Control ctrl in controlsToAdd)
			{
				list.Controls.Add(ctrl);
			}
			parentList.Controls.Add(list);
		}

        /// <summary>
        /// Creates the FireQueryDialog child controls
        /// </summary>
        protected override void CreateChildControls()
        {
            // The base dialog builds its own controls first, so everything below is added after
            // them in the Controls collection.
            base.CreateChildControls();
			HtmlGenericControl queryBox = new HtmlGenericControl("div");
			queryBox.Attributes.Add("class", "queryBox");
			Controls.Add(queryBox);
			FireQueryDb database = new FireQueryDb();
			FireQueryConfiguration fireQueryConfig = database.GetInitialSetup();
			// The incident type section holds three rows: incident type choice, attribute and
			// value choice, and the chosen criteria. A checkbox between the first two rows
			// switches attribute use.
			SubContainer incidentTypeContainer = new SubContainer {
				ID = "IncidentTypeContainer",
				ControlTitle = GetTextFromResources(m_selectIncidentTypeText, "FireQuery_Dialog_IncidentTypes_SelectIncidentTypes", "Select Incident Type(s)"),
				ContentContainerCssClass = "fireQueryContentContainer"
			};
			queryBox.Controls.Add(incidentTypeContainer);
			DropDownList incidentTypeDropDown = new DropDownList {
				ID = "IncidentTypesDropDownList"
			};
			HtmlGenericControl incidentTypeAddButton = new HtmlGenericControl("button") { 
				ID = "AddIncidentTypeButon",
				InnerText = GetTextFromResources("", "FireQuery_Dialog_AddButton_Text", "Add")
			};
			HtmlGenericControl incidentTypeRemoveButton = new HtmlGenericControl("button") { 
				ID = "RemoveIncidentTypeButon",
				InnerText = GetTextFromResources("", "FireQuery_Dialog_RemoveButton_Text", "Remove")
			};
			ListBox incidentListBox = new ListBox {
				ID = "SelectedIncidentTypesListBox"
			};
			// The drop-downs and list boxes get no items on the server. The incident types,
			// attribute names and station grounds reach the client as arrays in GetConfig.
			PopulateContainerColumns(incidentTypeContainer, new Control[]{ incidentTypeDropDown }, new Control[]{ incidentTypeAddButton, incidentTypeRemoveButton }, new Control[] { incidentListBox });
			incidentTypeContainer.Controls.Add(new HtmlGenericControl("hr"));
			CheckBox singleIncidentCheckBox = new CheckBox
			{
				ID = "SingleIncidentCriteriaCheckBox",
				TextAlign = TextAlign.Right,
				Text = GetTextFromResources(m_singleIncidentCheckBoxLabel, "FireQuery_Dialog_UseSinleIncidentCheckBox_Label", "Use attributes in your search.<br/>Note – with this option only one overlay can be selected."),
				CssClass = "fireQueryContainerCheckBox"
			};
			incidentTypeContainer.Controls.Add(singleIncidentCheckBox);
			DropDownList attributeDropDown = new DropDownList {
				ID = "AttributeDropDownList"
			};
			ListBox valueSelectListBox = new ListBox {
				ID = "ValueSelectListBox"
			};
			// The middle column is empty, so the attribute drop-down and the value list line up
			// under the incident drop-down and the selected-types list.
			PopulateContainerColumns(incidentTypeContainer, new Control[] { attributeDropDown }, new Control[] { }, new Control[] { valueSelectListBox });
			HtmlGenericControl criteriaAddButton = new HtmlGenericControl("button")
			{
				ID = "CriteriaAddButton",
				InnerText = GetTextFromResources("", "FireQuery_Dialog_AddButton_Text", "Add")
			};
			HtmlGenericControl criteriaRemoveButton = new HtmlGenericControl("button")
			{
				ID = "CriteriaRemoveButton",
				InnerText = GetTextFromResources("", "FireQuery_Dialog_RemoveButton_Text", "Remove")
			};
			ListBox criteriaListBox = new ListBox
			{
				ID = "SelectedCriteriaListBox"
			};
			// The first column is empty, so the add/remove buttons and the criteria list sit under
			// the button and last-input columns of the rows above.
			PopulateContainerColumns(incidentTypeContainer, new Control[] { }, new Control[] { criteriaAddButton, criteriaRemoveButton }, new Control[] { criteriaListBox });

			SubContainer timePeriodContainer = new SubContainer
			{
				ID = "TimePeriodContainer",
				ControlTitle = GetTextFromResources("", "FireQuery_Dialog_SelectTimePeriod_Text", "Select Time Period"),
				ContentContainerCssClass = "fireQueryContentContainer"
			};
			queryBox.Controls.Add(timePeriodContainer);

			// The time period options are rendered as items of one ul, and each option becomes its
			// own li through BuildList.
			HtmlGenericControl dateBox = new HtmlGenericControl("ul");
			dateBox.Attributes.Add("class", "fireQueryTimeList");
			timePeriodContainer.Controls.Add(dateBox);
			// All date radio buttons share GroupName "DateSearch", so only one date mode can be
			// selected at a time. "No date search" is checked initially.
			RadioButton noDatesRadioButton = new RadioButton
			{
				ID = "NoDatesRadioButton",
				Checked = true,
				GroupName = "DateSearch",
				Text = GetTextFromResources(m_noDatesLabel, "FireQuery_Dialog_NoDatesLabel_Text", "No date search.")
			};
			BuildList(dateBox, new Control[] { noDatesRadioButton }, "noDatesRadioButton");
			RadioButton betweenDatesRadioButton = new RadioButton
			{
				ID = "BetweenDatesRadioButton",
				GroupName = "DateSearch",
				Text = GetTextFromResources(m_betweenTwoDatesLabel, "FireQuery_Dialog_BetweenDatesLabel_Text", "Between two dates")
			};
			Label fromDateLabel = new Label
			{
				Text = GetTextFromResources(m_fromLabel,"FireQuery_Dialog_DateLabelFrom_Text", "From")
			};
			// The date and time fields are plain input elements rather than TextBox controls.
			// Their ID strings are what the labels reference through AssociatedControlID.
			HtmlGenericControl fromDateTextBox = new HtmlGenericControl("input")
			{
				ID = "FromDateTextBox"
			};
			fromDateTextBox.Attributes.Add("class", "fireQueryDateTimeInput");
			fromDateTextBox.Attributes.Add("placeholder", GetTextFromResources(m_datePlaceHolder,"FireQuery_Dialog_DatePlaceHolder_Text","  /  /  "));
			// AssociatedControlID must match the ID of a control in the same naming container. If
			// it does not, ASP.NET throws when the label renders, so the string must change
			// together with the input's ID.
			fromDateLabel.AssociatedControlID = "FromDateTextBox";
		
			Label toDateLabel = new Label
			{
			Text = GetTextFromResources(m_toLabel, "FireQuery_Dialog_DateLabelTo_Text", "...to")
			};
			HtmlGenericControl toDateTextBox = new HtmlGenericControl("input")
			{
				ID = "ToDateTextBox"
			};
			toDateTextBox.Attributes.Add("class", "fireQueryDateTimeInput");
			toDateTextBox.Attributes.Add("placeholder", GetTextFromResources(m_datePlaceHolder,"FireQuery_Dialog_DatePlaceHolder_Text","  /  /  "));
			toDateLabel.AssociatedControlID = "ToDateTextBox";
			// The br puts the From/To fields on the line under the radio button's text.
			BuildList(dateBox, new Control[] { betweenDatesRadioButton, new HtmlGenericControl("br"), fromDateLabel, fromDateTextBox, toDateLabel, toDateTextBox }, "betweenDatesDatesRadioButton");

			RadioButton betweenDatesTimeRadioButton = new RadioButton
			{
				ID = "BetweenDatesTimeRadioButton",
				GroupName = "DateSearch",
				Text = GetTextFromResources(m_betweenTwoDatesWithTimeLabel, "FireQuery_Dialog_BetweenDatesWithTimeLabel_Text", "Between two dates (including time)")
			};
			Label fromTimeDateLabel = new Label
			{
				Text = GetTextFromResources(m_fromLabel, "FireQuery_Dialog_DateLabelFrom_Text", "From")
			};
			HtmlGenericControl fromTimeTextBox = new HtmlGenericControl("input")
			{
				ID = "FromTimeTextBox"
			};
			fromTimeTextBox.Attributes.Add("class", "fireQueryDateTimeInput");
			fromTimeTextBox.Attributes.Add("placeholder",  GetTextFromResources(m_timePlaceHolder, "FireQuery_Dialog_TimePlaceHolder_Text", "Time"));
			HtmlGenericControl fromTimeDateTextBox = new HtmlGenericControl("input")
			{
				ID = "FromTimeDateTextBox"
			};
			fromTimeDateTextBox.Attributes.Add("class", "fireQueryDateTimeInput");
			fromTimeDateTextBox.Attributes.Add("placeholder", GetTextFromResources(m_datePlaceHolder, "FireQuery_Dialog_DatePlaceHolder_Text", "  /  /  "));

			Label toTimeDateLabel = new Label
			{
				Text = GetTextFromResources(m_toLabel, "FireQuery_Dialog_DateLabelTo_Text", "...to")
			};
			HtmlGenericControl ToTimeTextBox = new HtmlGenericControl("input")
			{
				ID = "ToTimeTextBox"
			};
			ToTimeTextBox.Attributes.Add("class", "fireQueryDateTimeInput");
			ToTimeTextBox.Attributes.Add("placeholder",  GetTextFromResources(m_timePlaceHolder, "FireQuery_Dialog_TimePlaceHolder_Text", "Time"));
			HtmlGenericControl toTimeDateTextBox = new HtmlGenericControl("input")
			{
				ID = "ToTimeDateTextBox"
			};
			toTimeDateTextBox.Attributes.Add("class", "fireQueryDateTimeInput");
			toTimeDateTextBox.Attributes.Add("placeholder", GetTextFromResources(m_datePlaceHolder, "FireQuery_Dialog_DatePlaceHolder_Text", "  /  /  "));

			// In the date-with-time option each side has a time input followed by a date input,
			// and each label is tied to the time input of its side.
			fromTimeDateLabel.AssociatedControlID = "FromTimeTextBox";
			toTimeDateLabel.AssociatedControlID = "ToTimeTextBox";
			BuildList(dateBox, new Control[] { betweenDatesTimeRadioButton, new HtmlGenericControl("br"), fromTimeDateLabel, fromTimeTextBox, fromTimeDateTextBox, toTimeDateLabel, ToTimeTextBox, toTimeDateTextBox }, "betweenDatesWithTimesRadioButton");
			RadioButton definedDateRadioButton = new RadioButton
			{
				ID = "DefinedDateRadioButton",
				GroupName = "DateSearch",
				Text = GetTextFromResources(m_definedDateLabel, "FireQuery_Dialog_DefinedDateLabel_Text", "On a defined date")
			};
			HtmlGenericControl definedDateTextBox = new HtmlGenericControl("input")
			{
				ID = "DefinedDateTextBox"
			};
			definedDateTextBox.Attributes.Add("class", "fireQueryDateTimeInput");
			definedDateTextBox.Attributes.Add("placeholder",  GetTextFromResources(m_datePlaceHolder, "FireQuery_Dialog_DatePlaceHolder_Text", "  /  /  "));
			BuildList(dateBox, new Control[] { definedDateRadioButton, new HtmlGenericControl("br"), definedDateTextBox }, "defineDateRadioButton");
			// The defined-day and between-times options are checkboxes outside the DateSearch
			// group, so they can be ticked together with any date radio button.
			CheckBox definedDayCheckBox = new CheckBox
			{
				ID = "DefinedDayCheckBox",
				Text = GetTextFromResources(m_definedDayLabel, "FireQuery_Dialog_DefinedDayLabel_Text", "On a defined day")
			};
			DropDownList definedDayDropDownList = new DropDownList
			{
				ID = "DefinedDayDropDownList"
			};
			// The first item, with value "-1", is the "Day" prompt, which stands apart from the
			// real weekday values 0 to 6.
			definedDayDropDownList.Items.Add(new ListItem
				{
					Text = GetTextFromResources(m_dayLabel, "FireQuery_Dialog_Day_Text", "Day"),
					Value = "-1"
				});
			// The weekday names come from the current request culture, so their text is localized
			// while the values stay culture-independent.
			CultureInfo c = CultureInfo.CurrentCulture;
			DateTimeFormatInfo info = c.DateTimeFormat;
			int dayCounter = 1;
			// DateTimeFormatInfo.DayNames has seven entries starting with Sunday, in DayOfWeek
			// order. So each value equals the DayOfWeek number: in an English culture "Sunday"
			// gets "0", "Monday" "1" and "Saturday" "6".
			foreach(var dayName in info.DayNames)
			{
				definedDayDropDownList.Items.Add(new ListItem
				{
					Text = dayName,
					Value = (dayCounter - 1).ToString()
				});
				dayCounter++;
			}
			BuildList(dateBox, new Control[] { definedDayCheckBox, new HtmlGenericControl("br"), definedDayDropDownList}, "definedDayCheckBox");
			CheckBox betweenTimesCheckBox = new CheckBox
				{
					ID = "BetweenTimesCheckBox",
					Text = GetTextFromResources(m_betweenTimesLabel, "FireQuery_Dialog_BetweenTimesLabel_Text", "Between these times on any day")
				};
				Label fromTimeLabel = new Label
				{
					Text = GetTextFromResources(m_fromLabel, "FireQuery_Dialog_DateLabelFrom_Text", "From")
				};
				HtmlGenericControl fromTimeUntilTextBox = new HtmlGenericControl("input")
				{
					ID = "StartTimeTextBox"
				};
				fromTimeUntilTextBox.Attributes.Add("class", "fireQueryDateTimeInput");
				fromTimeUntilTextBox.Attributes.Add("placeholder",  GetTextFromResources(m_timePlaceHolder, "FireQuery_Dialog_TimePlaceHolder_Text", "Time"));

				Label toTimeLabel = new Label
				{
					Text = GetTextFromResources(m_toLabel, "FireQuery_Dialog_DateLabelTo_Text", "...to")
				};
				HtmlGenericControl toTimeUntilTextBox = new HtmlGenericControl("input")
				{
					ID = "EndTimeTextBox"
				};
				toTimeUntilTextBox.Attributes.Add("class", "fireQueryDateTimeInput");
				toTimeUntilTextBox.Attributes.Add("placeholder",  GetTextFromResources(m_timePlaceHolder, "FireQuery_Dialog_TimePlaceHolder_Text", "Time"));

				fromTimeLabel.AssociatedControlID = "StartTimeTextBox";
				toTimeLabel.AssociatedControlID = "EndTimeTextBox";
				BuildList(dateBox, new Control[] { betweenTimesCheckBox, new HtmlGenericControl("br"), fromTimeLabel, fromTimeUntilTextBox, toTimeLabel, toTimeUntilTextBox }, "betweenTimesRadioButton");
			// A second box with the same queryBox class holds the search area and result display
			// choices. It follows the query box in the Controls collection.
			HtmlGenericControl searchBox = new HtmlGenericControl("div");
			searchBox.Attributes.Add("class", "queryBox");
			Controls.Add(searchBox);

			SubContainer areaSearchContainer = new SubContainer
			{
				ID = "SearchAreaContainer",
				ControlTitle = GetTextFromResources(m_stationGroundsSelectText, "FireQuery_Dialog_SelectSearchArea_Text", "Select Search Area"),
				ContentContainerCssClass = "fireQueryContentContainerShort"
			};
			searchBox.Controls.Add(areaSearchContainer);

			// The search area list is left empty here. The station ground names are sent to the
			// client through GetConfig's stationGrounds array.
			DropDownList searchAreaDropDown = new DropDownList
			{
				ID = "SearchAreaDropDownList"
			};
			areaSearchContainer.Controls.Add(searchAreaDropDown);

			SubContainer displayResultsAsContainer = new SubContainer
			{
				ID = "DisplayResultsAsContainer",
				ControlTitle = GetTextFromResources(m_displayResultsAsText, "FireQuery_Dialog_DisplayResultsAs_Text",  "Display Results as:"),
				ContentContainerCssClass = "fireQueryContentContainerShort"
			};
			searchBox.Controls.Add(displayResultsAsContainer);

			// The icon list is filled from the ConfigurationManager in scope. Each item's text is
			// the icon's ImageName and its value the icon's id.
			DropDownList iconDropDown = new DropDownList
			{
				ID = "ResultsIconDropDownList",
				DataSource = ConfigurationManager.GetIcons(),
				DataTextField = "ImageName",
				DataValueField = "id"
			};
			// DataBind is called at once because the list is created inside CreateChildControls,
			// and nothing else in this class binds it.
			iconDropDown.DataBind();
			displayResultsAsContainer.Controls.Add(iconDropDown);

			
			// The reset and search buttons go into their own div, after both query boxes.
			HtmlGenericControl submitButtonContainer = new HtmlGenericControl("div");
			submitButtonContainer.Attributes.Add("class", "fireQuerySubmitButtonContainer");
			Controls.Add(submitButtonContainer);
			HtmlGenericControl resetFormButton = new HtmlGenericControl("button")
			{
				ID = "ResetFormButton",
				InnerText = GetTextFromResources(m_resetFormButtonText, "FireQuery_Dialog_ResetButton_Text", "Reset Form")
			};
			submitButtonContainer.Controls.Add(resetFormButton);
			HtmlGenericControl submitButton = new HtmlGenericControl("button")
			{
				ID = "SearchButton",
				InnerText = GetTextFromResources(m_searchButtonText, "FireQuery_Dialog_SubmitButton_Text", "Search")
			};
			submitButtonContainer.Controls.Add(submitButton);
        }

        /// <summary>
        /// Returns this control's configuration.
        /// </summary>
        /// <returns>Configuration string.</returns>
        public override string GetConfig()
        {
            // The map is looked up among all page controls by MapId. When it is found, its MapName
            // replaces any value set through the MapName property; when it is not, the current
            // m_mapName is kept.
            Map mapControl = ReallyFindControl(Page.Controls, MapId) as Map;
            if (mapControl != null) m_mapName = mapControl.MapName;			
			// The base dialog's configuration becomes the first part ({0}) of the returned
			// fragment, and this class's keys are appended after it.
			string dialogConfig = base.GetConfig();
			FireQueryDb database = new FireQueryDb();
			// A missing initial setup is replaced by an empty FireQueryConfiguration, so the
			// column properties and the list helpers below are still read from an object.
			FireQueryConfiguration fireQueryConfig = database.GetInitialSetup() ?? new FireQueryConfiguration();

			// Text values go through GetJsonString, while ID and ClientID are placed inside single
			// quotes as they are. ClientID serves as both parentControl and controlPrefix.
			// popupHeight and popupWidth are inserted as bare values: with m_popupHeight 0, null
			// is passed with its key and "150"; with 300, "300" is passed. The three list helpers
			// return comma-joined items placed between brackets, so an empty list yields "[]".
			return string.Format(@"{0},mapName:{1},id:'{2}', parentControl:'{3}', joiningWord: {4}, eastingColumn:{5}, northingColumn: {6}, resultDialogTitle:{7},searchingText:{8}, dialogControllerID:{9}, controlPrefix:{10}, featuresFoundText:{11}, showMoreText:{12}, popupHeight:{13}, popupWidth:{14}, moreInfoTitleText:{15}, downloadLinkText:{16}, zoomToSelectedText:{17}, attributes: [{18}], incidentTypes: [{19}], attributesDefaultText:{20}, incidentsDefaultText:{21}, stationGrounds: [{22}], stationGroundsDefaultText:{23}", 
				dialogConfig, 
				GetJsonString(m_mapName), 
				ID, 
				ClientID, 
				GetJsonString(GetTextFromResources(m_joiningWord, "FireQuery_Dialog_AttributesJoiningWord_Text", "is")),  
				GetJsonString(fireQueryConfig.EastingColumn), 
				GetJsonString(fireQueryConfig.NorthingColumn), 
				GetJsonString(ResultDialogTitle), 
				GetJsonString(m_searchingText), 
				GetJsonString(DialogControllerID), 
				GetJsonString(ClientID), 
				GetJsonString(GetTextFromResources(m_featuresFoundText, "FireQuery_Dialog_FeaturesFound_Text", "Feature(s) found")), 
				GetJsonString(GetTextFromResources(m_showMoreText, "FireQuery_Dialog_ShowMore_Text", "show more")), 
				GetTextFromResources(m_popupHeight > 0 ? m_popupHeight.ToString() : null, "FireQuery_Dialog_PopupHeight_Value", "150"), 
				GetTextFromResources(m_popupWidth > 0 ? m_popupWidth.ToString() : null, "FireQuery_Dialog_PopupWidth_Value", "400"), 
				GetJsonString(GetTextFromResources("More info", "FireQuery_Dialog_MoreInfo_Text", "More info")),
				GetJsonString(GetTextFromResources(m_downloadText, "FireQuery_Dialog_Download_Text", "Download")),
				GetJsonString(GetTextFromResources(m_zoomToSelectedText, "FireQuery_Dialog_ZoomToSelected_Text", "Zoom To Selected")),
				GetAttributes(fireQueryConfig, database),
				GetIncidentTypes(fireQueryConfig, database),
				GetJsonString(GetTextFromResources(m_attributeSelectText, "FireQuery_Dialog_Attributes_DefaultText", "Attributes")),
				GetJsonString(GetTextFromResources(m_incidentSelectText, "FireQuery_Dialog_IncidentTypes_DefaultText", "Incident Types")),
				GetStationGrounds(fireQueryConfig, database),
				GetJsonString(GetTextFromResources(m_stationGroundsSelectText, "FireQuery_Dialog_StationGrounds_DefaultText", "All Station Grounds"))
				);
        }

		/// <summary>
		/// Reads the distinct values of the configured station grounds column through the database
		/// object. Each value goes through GetJsonString, and the results are joined with commas
		/// and no spaces. For two values A and B the result is the two encoded strings separated by
		/// one comma; for no values it is the empty string.
		/// </summary>
		private string GetStationGrounds(FireQueryConfiguration cfg, FireQueryDb db)
		{
			List<string> searchAreas = new List<string>();
			string[] arr = db.GetFireQueryAttributeValues(cfg.StationGroundsColumn, cfg);
			foreach (string column in arr)
			{
				searchAreas.Add(GetJsonString(column));
			}
			return string.Join(",", searchAreas.ToArray());
		}

		/// <summary>
		/// Lists the attribute column names returned by GetAttributeColumns. Each name is encoded
		/// with GetJsonString and the names are joined with commas, giving the items of GetConfig's
		/// attributes array.
		/// </summary>
		private string GetAttributes(FireQueryConfiguration cfg, FireQueryDb db)
		{
			List<string> incidentAttributes = new List<string>();
			string[] arr = db.GetAttributeColumns();
			foreach (string column in arr)
			{
				incidentAttributes.Add(GetJsonString(column));
			}
			return string.Join(",", incidentAttributes.ToArray());
		}

		/// <summary>
		/// Reads the values of the configured incident type column through the database object and
		/// returns them as comma-joined GetJsonString items. These items fill GetConfig's
		/// incidentTypes array.
		/// </summary>
		private string GetIncidentTypes(FireQueryConfiguration cfg, FireQueryDb db)
		{
			List<string> incidentTypes = new List<string>();
			string[] arr = db.GetFireQueryAttributeValues(cfg.IncidentTypeColumn, cfg);
			foreach (string column in arr)
			{
				incidentTypes.Add(GetJsonString(column));
			}
			return string.Join(",", incidentTypes.ToArray());
		}

		/// <summary>
		/// Emit the JavaScript and css for this control.
		/// </summary>
		/// <param name="e">The event args.</param>
		protected override void OnPreRender(EventArgs e)
		{
			// The base class's pre-render runs first. Script output is then skipped entirely when
			// the control is hidden or IsLicenced returns false.
			base.OnPreRender(e);
			if (Visible && IsLicenced())
			{
				// In debug mode each script is emitted from its own embedded resource of this
				// assembly, plus MoreInfoDialog.js, which uses the overload without a type.
				// Otherwise a minified timepicker and one combined script are emitted instead.
				if (HttpContext.Current.IsDebuggingEnabled)
				{
					EmitJavascriptFrom("jquery.timepicker.js", "Talbenor.Web.UI.FireServiceQueryTool.Dialogs.Resources.jquery.timepicker.js", GetType());
					EmitJavascriptFrom("FireQueryDialog.js", "Talbenor.Web.UI.FireServiceQueryTool.Dialogs.Resources.FireQueryDialog.js", GetType());
					EmitJavascriptFrom("FireQueryResultsDialog.js", "Talbenor.Web.UI.FireServiceQueryTool.Dialogs.Resources.FireQueryResultsDialog.js", GetType());
					EmitJavascriptFrom("FireQueryFeatureInfoUI.js", "Talbenor.Web.UI.FireServiceQueryTool.Dialogs.Resources.FireQueryFeatureInfoUI.js", GetType());
					EmitJavascriptFrom("MoreInfoDialog.js", "Talbenor.Web.UI.Controls.Dialog.Resources.MoreInfoDialog.js");
				}
				else
				{
					// The minified timepicker is registered under the same name,
					// jquery.timepicker.js, as in debug mode.
					EmitJavascriptFrom("jquery.timepicker.js", "Talbenor.Web.UI.FireServiceQueryTool.Dialogs.Resources.jquery.timepicker.min.js", GetType());
					EmitJavascriptFrom("TalbenorFireQueryMini.js", "Talbenor.Web.UI.FireServiceQueryTool.Resources.TalbenorFireQueryMini.js", GetType());
				}
			}
		}

		/// <summary>
		/// Licence check used by OnPreRender. It delegates to the base overload with a fixed
		/// feature string and version, so script output depends on that overload's result.
		/// </summary>
		public override bool IsLicenced()
		{
			return IsLicenced("GeognoSIS|Webmap|Lyr|FSQ","8.0");
		}
    }
}
