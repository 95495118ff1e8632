/*
 * Holds one asset's inspection state for a checklist screen. Setup reads the asset row and any
 * saved survey response for a task from a content data set, or starts a blank response if none is
 * saved. SaveTransition later writes that response into a separately fetched per-asset data set
 * and packs it as XML into a workflow transition. InspectionResult and InspectionResultColour
 * derive display text and colour from the stored result code. Update raises change notifications
 * for both so bound views refresh. Setup must run before SaveTransition, since Setup fetches the
 * data set that SaveTransition writes into.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using ResponseSet = Central.Mobile.Main.Ui.Checklists.Checklists.ResponseSet;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.Checklists
{
    public class AssetInspection : INotifyPropertyChanged
    {
        /// <summary>
        /// Stored as an int in ResponseSet.Detail.InspectionResult with default enum numbering:
        /// None 0, Pass 1, Fail 2, NA 3, Rectified 4.
        /// </summary>
        public enum PassFailResult
        {
            None,
            Pass,
            Fail,
            NA,
            Rectified
        }

        /// <summary>
        /// Per-asset content fetched in Setup by AssetTokenId, not the data set passed to Setup;
        /// SaveTransition writes the responses into it and serialises it.
        /// </summary>
        private IDataSetMobile _contentDS;

        public int AssetRef { get; private set; }

        public int AssetTokenId { get; private set; }

        public string AssetName { get; private set; } = "";

        public string AssetSerialNo { get; private set; }

        public string AssetCode { get; private set; }

        public string AssetModel { get; private set; }

        public bool AssetHasModel { get { return !string.IsNullOrWhiteSpace(AssetModel); } }

        public DateTime AssetPurchaseDate { get; private set; }

        public string AssetPurchaseDateString { get { return AssetPurchaseDate.ToString("dd/MM/yyyy"); } }

        public bool AssetHasPurchaseDate
        {
            get
            {
                // Only years after 1753 count as a real date, so an unset DateTime (year 1) gives
                // false.
                return AssetPurchaseDate.Year > 1753;
            }
        }

        public SurveySection Section { get; private set; }

        public ResponseSet ResponseSet { get; private set; }

        public string InspectionResult
        {
            get
            {
                // Any code outside the four known results, including None (0), falls to "To
                // Inspect".
                switch ((PassFailResult)ResponseSet.Detail.InspectionResult)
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
                // Colours are RGB components from 0 to 1; None and unknown codes get light grey,
                // matching the "To Inspect" text.
                switch ((PassFailResult)ResponseSet.Detail.InspectionResult)
                {
                    case PassFailResult.Pass:

                        return new Color(0.5,1,0.5);

                    case PassFailResult.Rectified:

                        return new Color(1, 0.8, 0.5);

                    case PassFailResult.Fail:

                        return new Color(1, 0.5, 0.5);

                    case PassFailResult.NA:

                        return new Color(0.5, 0.7, 1);

                    default:

                        return Color.LightGray;
                }
            }
        }

        /// <summary>
        /// Builds an instance without Setup, so only AssetName and a minimal response with the
        /// given result are filled, and AssetRef, Section and the content data set keep their
        /// defaults. It reads the logged-in user's Ref, so a user must be logged in.
        /// </summary>
        public static AssetInspection CreateDummy(string name, PassFailResult result)
        {
            return new AssetInspection()
            {
                AssetName = name,
                ResponseSet = new ResponseSet()
                {
                    Detail = new SurveyResponseDetail()
                    {
                        Id = 0,
                        SurveyTypeId = 0,
                        ItemRef = 0,
                        Workflow = "AssetManagement",
                        UserRef = Services.CentralInstance.LoggedInUser.Ref,
                        DisplayForm = "worklog",
                        TaskTokenId = 0,
                        InspectionResult = (int)result,
                        WorklogId = 0,
                    },
                    Responses = new List<SurveyResponse>()
                }
            };
        }

        /// <summary>
        /// Expects contentDS to hold an asset row whose token_id equals assetTokenId, because the
        /// field reads below index that row directly.
        /// </summary>
        public void Setup(IDataSetMobile contentDS, int assetTokenId, SurveyLink link, int taskTokenId, SurveyType survey)
        {
            //  Load asset data.
            var assetRow = (from r in contentDS["asset"].Rows
                            where (int)r["token_id"] == assetTokenId
                            select r).FirstOrDefault();

            AssetRef = (int)assetRow["ref"];
            AssetTokenId = (int)assetRow["token_id"];
            AssetName = assetRow["name"].ToString();
            AssetSerialNo = assetRow["serial_no"].ToString();
            AssetModel = assetRow["model"].ToString();
            AssetCode = assetRow["code"].ToString();
            AssetPurchaseDate = (DateTime)assetRow["purchase_date"];

            // The asset's workflow id is a match key for an existing response and becomes the
            // Workflow of a new one.
            string workflow = (string)assetRow["workflow_id"];

            //  Get response data, if any.
            var detailRow = (from r in contentDS["survey_response_detail"].Rows
                             where (int)r["task_token_id"] == taskTokenId && (int)r["item_ref"] == AssetRef && (string)r["workflow"] == workflow
                             select r).FirstOrDefault();

            // A detail row matching task, asset ref and workflow means a response was saved
            // before, so it is reloaded by its id. Otherwise a fresh response starts with Id 0 and
            // result None.
            if (detailRow != null)
            {
                ResponseSet = new ResponseSet();
                ResponseSet.LoadFromDataSet(contentDS, (long)detailRow["id"]);
            }
            else
            {
                ResponseSet = new ResponseSet
                {
                    Detail = new SurveyResponseDetail()
                    {
                        Id = 0,
                        SurveyTypeId = link.SurveyTypeId,
                        ItemRef = AssetRef,
                        Workflow = workflow,
                        UserRef = Services.CentralInstance.LoggedInUser.Ref,
                        DisplayForm = "worklog",
                        TaskTokenId = taskTokenId,
                        InspectionResult = (int)PassFailResult.None,
                        WorklogId = 0,
                    },
                    Responses = new List<SurveyResponse>(),
                    LinkDisplayOccurrence = link.Response
                };
            }
            
            //  Get survey data.

            _contentDS = Services.ContentEngine.GetDatabaseContentByTokenId(AssetTokenId).GetValue();
            
            // Only the first survey section is used; with a null or empty survey, Section keeps
            // its previous value, null on a fresh instance.
            if (survey != null)
                if (survey.Sections.Count > 0)
                    Section = survey.Sections[0];
        }

        /// <summary>
        /// Call after changing ResponseSet.Detail.InspectionResult, since the two display
        /// properties are computed and raise no notification on their own.
        /// </summary>
        public void Update()
        {
            OnPropertyChanged("InspectionResult");
            OnPropertyChanged("InspectionResultColour");
        }

        public TransitionMobile SaveTransition(long workLogId)
        {
            //  Save the response set.

            List<IWorkflowProperty> props = new List<IWorkflowProperty>();

            IWorkflowProperty contentDataProp = Services.WorkflowEngine.GetNewWorkflowProperty(null, null);

            // Responses must be written into _contentDS before GetXml below, or the serialised
            // content would lack them.
            ResponseSet.WriteToDataSet(_contentDS, workLogId);

            contentDataProp.Name = "contentData";
            contentDataProp.Value = _contentDS.GetXml();
            props.Add(contentDataProp);

            // The transition targets the asset's token and carries the whole content data set as
            // its single contentData property.
            return new TransitionMobile()
            {
                TransitionId = "SaveInspectionMobile",
                TokenId = AssetTokenId,
                TransitionProps = props.ToArray()
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the caller's name when it is omitted; Update
        /// passes names explicitly because it is not the property itself.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
