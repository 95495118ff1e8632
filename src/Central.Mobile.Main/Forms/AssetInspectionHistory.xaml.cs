/*
 * Shows one asset's inspection history as a tappable list. Setup loads survey types and reads the
 * asset's content data. It turns each survey_response_detail row with a nonzero task_token_id into
 * an Inspection, newest first. It then assigns the result to InspectionHistory, whose setter
 * raises the change that refreshes the bound list. Tapping an entry sends it through
 * MessagingCenter under Messages.OpenInspection and clears the selection. The list stays empty
 * until Setup is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Central.Mobile.Main.Ui.Checklists;
using static Central.Mobile.Main.Ui.Checklists.AssetInspection;
using Central.Mobile.Main.Webservices.Data;


namespace Central.Mobile.Main.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssetInspectionHistory : ContentPage
    {
        /// <summary>
        /// Reloaded on every Setup call and passed to each Inspection so it can find its checklist
        /// name and section.
        /// </summary>
        List<SurveyType> _surveyTypes;

        #region Bindable Properties

        public List<Inspection> InspectionHistory
        {
            get => _inspectionHistory;
            set
            {
                _inspectionHistory = value;
                OnPropertyChanged(nameof(InspectionHistory));
            }
        }

        List<Inspection> _inspectionHistory = new List<Inspection>();


        #endregion


        public AssetInspectionHistory()
        {
            InitializeComponent();

            // The page is its own binding context, so the XAML binds directly to
            // InspectionHistory.
            BindingContext = this;
        }

        public void Setup(int assetTokenId)
        {
            _surveyTypes = Ui.Checklists.Checklists.LoadSurveyTypes();

            var inspectionHistory = new List<Inspection>();

            var contentData = Services.WorkflowObjectFactory.GetNewFromTokenId(assetTokenId, "AssetManagement").GetContentData();

            // With no detail rows the method returns early and InspectionHistory keeps its current
            // value, which is empty on a first call.
            if (!contentData.TableHasRows("survey_response_detail"))
            {
                return;
            }

            // Sorting by time_stamp descending puts the most recent inspection at the top of the
            // list.
            var surveyDetails = contentData["survey_response_detail"].Rows.OrderByDescending(r => (DateTime)r["time_stamp"]);

            foreach (var surveyDetailRow in surveyDetails)
            {
                // Rows whose task_token_id is 0 are skipped and never appear in the history.
                if ((int)surveyDetailRow["task_token_id"] == 0)
                {
                    continue;
                }

                inspectionHistory.Add(new Inspection(surveyDetailRow, _surveyTypes));
            }

            // Assigning a new list, rather than filling the existing one, is what fires the change
            // notification.
            InspectionHistory = inspectionHistory;
        }

        private void InspectionHistoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.CurrentSelection.Count > 0)
            {
                var selectedInspection = e.CurrentSelection[0] as Inspection;

                if (selectedInspection != null)
                {
                    MessagingCenter.Send(Messages.Sender, Messages.OpenInspection, selectedInspection);

                    // Clearing the selection lets the same entry be tapped again. The event this
                    // raises has an empty CurrentSelection, which the count check ignores.
                    InspectionHistoryList.SelectedItem = null;
                }
            }
        }


        public class Inspection
        {
            DateTime _inspectionDate;
            PassFailResult _result;

            public string ChecklistName { get; set; }

            /// <summary>
            /// Formats the date as day/month/year, e.g. 5 March 2024 becomes "05/03/2024".
            /// </summary>
            public string InspectionDate => _inspectionDate.ToString("dd/MM/yyyy");

            public SurveySection Section { get; private set; }

            public long DetailId { get; private set; }
            
            /// <summary>
            /// Any value outside the four listed results, including ones cast from unexpected
            /// integers, shows as "To Inspect".
            /// </summary>
            public string InspectionResult
            {
                get
                {
                    switch (_result)
                    {
                        case PassFailResult.Pass:
                            return "Pass";
                        case PassFailResult.Rectified:
                            return "Rectified";
                        case PassFailResult.Fail:
                            return "Fail";
                        case PassFailResult.NA:
                            return "N/A";
                        default:
                            return "To Inspect";
                    }
                }
            }

            public Color InspectionResultColour
            {
                get
                {
                    switch (_result)
                    {
                        case PassFailResult.Pass:
                            // Color takes red, green and blue components from 0 to 1, so this is a
                            // pale green.
                            return new Color(0.5f, 1, 0.5f);
                        case PassFailResult.Rectified:
                            return new Color(1, 0.8f, 0.5f);
                        case PassFailResult.Fail:
                            return new Color(1, 0.5f, 0.5f);
                        case PassFailResult.NA:
                            return new Color(0.5f, 0.7f, 1);
                        default:
                            return Color.LightGray;
                    }
                }
            }

            public Inspection(DataRowMobile detailRow, List<SurveyType> surveyTypes)
            {
                _inspectionDate = (DateTime)detailRow["time_stamp"];

                DetailId = (long)detailRow["id"];

                // The cast accepts any integer, so a value with no matching PassFailResult member
                // falls through to the default text and colour.
                var resultId = (int)detailRow["inspection_result"];
                _result = (PassFailResult)resultId;

                // Looks up the checklist by survey_type_id. If nothing matches, the name becomes
                // "Unknown Checklist" and Section stays null.
                var surveyType = surveyTypes.FirstOrDefault(t => t.Id == (int)detailRow["survey_type_id"]);

                ChecklistName = surveyType != null ? surveyType.Name : "Unknown Checklist";

                // Only the first section of the matched survey type is kept.
                Section = surveyType?.Sections[0];
            }
        }


        public static class Messages
        {
            /// <summary>
            /// A single shared instance, so subscribers can filter on this exact sender object.
            /// </summary>
            public static object Sender { get; } = new object();

            /// <summary>
            /// The message name is the string "OpenInspection".
            /// </summary>
            public const string OpenInspection = nameof(OpenInspection);
        }
    }
}
