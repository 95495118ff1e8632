/*
 * Loads the checklist definitions linked to a workflow object and hands them to the checklist
 * custom view. Initialise runs once per instance. It fills the shared _surveys list on the calling
 * thread with links found through the task's nature, then starts a background task that loads each
 * linked survey type with its options, sections and questions, and links types and SurveyLinks to
 * each other. ShouldShow and GetDetailText read only the link list. GetCustomView passes the list
 * and the possibly unfinished task to the view, so each link's Type is set only once that task has
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Forms;

namespace Central.Mobile.Main.Ui.CustomViewInitialisers
{
    public class ChecklistsCustomViewInitialiser : CustomViewInitialiser
    {
        /// <summary>
        /// Background load started by Initialise; it is still null if GetCustomView is called
        /// before Initialise.
        /// </summary>
        private Task<List<SurveyType>> _getSurveyDataTask;
        /// <summary>
        /// Null means Initialise has not run yet, and it also guards against running it twice. The
        /// same list object is filled by GetChecklists, read by the background task and passed to
        /// the view.
        /// </summary>
        private volatile List<SurveyLink> _surveys;

        public override string GetTitleText()
        {
            return "Checklists";
        }

        /// <summary>
        /// Adds the mobile-visible links to surveys in place before returning, and returns a task
        /// that resolves their survey types. It returns a task yielding an empty list when there
        /// are no task_app_field rows, no matching links, or link loading fails with anything other
        /// than a WebException. A WebException is logged by the outer catch and rethrown to the
        /// caller.
        /// </summary>
        public static Task<List<SurveyType>> GetChecklists(List<SurveyLink> surveys, IWorkflowObject wfObject)
        {
            Task<List<SurveyType>> getSurveyDataTask = null;

            try
            {
                var workflow = wfObject.GetWorkflow();
                var contentData = wfObject.GetContentData();

                if (!contentData.TableHasRows("task_app_field"))
                {
                    return Task.Run(() => new List<SurveyType>());
                }

                try
                {
                    // Only the nature_id of the first task_app_field row is used to look up links.
                    var natureId = (int)contentData["task_app_field"].Rows[0]["nature_id"];
                    var surveyDataset = Services.DataAccess.GetSurveyLink(workflow, natureId, "worklog");

                    if (surveyDataset != null && surveyDataset.HasTable("survey_link"))
                    {
                        foreach (var item in surveyDataset["survey_link"].Rows)
                        {
                            // Links not flagged display_mobile are skipped.
                            if ((bool)item["display_mobile"])
                            {
                                var link = SurveyLink.FromDbRow(item);
                                surveys.Add(link);
                            }
                        }
                    }
                }
                catch (WebException)
                {
                    // Network failures propagate, and the outer catch logs them, instead of being
                    // swallowed like other errors.
                    throw;
                }
                catch (Exception exc)
                {
                    // Any other failure is reported to analytics and yields no checklists, but
                    // links added before the failure remain in surveys and so still count in
                    // ShouldShow and GetDetailText.
                    Services.Analytics.PostError(exc, nameof(ChecklistsCustomViewInitialiser), null);
                    return Task.Run(() => new List<SurveyType>());
                }

                if (surveys.Count == 0)
                {
                    return Task.Run(() => new List<SurveyType>());
                }

                // From here the same surveys list is read on a thread-pool thread while the caller
                // also holds it.
                getSurveyDataTask = Task.Run(() =>
                {
                    try
                    {
                        // Ids follow link order; two links to one type give a duplicate id in the
                        // request.
                        var ids = new int[surveys.Count];

                        var i = 0;

                        foreach (var survey in surveys)
                        {
                            ids[i] = survey.SurveyTypeId;
                            i++;
                        }

                        var typesDataset = Services.DataAccess.GetSurveyType(ids);
                        var types = new List<SurveyType>();

                        foreach (var typeRow in typesDataset["survey_type"].Rows)
                        {
                            var typeId = (int)typeRow["id"];

                            // Load options.
                            var optionsDataset = Services.DataAccess.GetSurveyOptions(typeId);
                            var options = new List<SurveyOption>();

                            foreach (var optionRow in optionsDataset["survey_option"].Rows)
                            {
                                options.Add(SurveyOption.FromDbRow(optionRow));
                            }

                            // Load sections.
                            var sectionsDataset = Services.DataAccess.GetSurveySections(typeId);
                            var sections = new List<SurveySection>();

                            foreach (var sectionRow in sectionsDataset["survey_section"].Rows)
                            {
                                var sectionId = (int)sectionRow["id"];
                                // A null clone_id counts as 0. A positive clone id loads the
                                // questions of the cloned section, while the SurveySection itself
                                // is still built from this row.
                                var cloneId = (int)(sectionRow["clone_id"] ?? 0);

                                if (cloneId > 0)
                                {
                                    sectionId = cloneId;
                                }

                                // Load Questions.
                                var questionsDataset = Services.DataAccess.GetSurveySectionQuestions(typeId, sectionId);
                                var questions = new List<SurveyQuestion>();

                                foreach (var questionRow in questionsDataset["survey_question"].Rows)
                                {
                                    // Questions are resolved against the options of this survey
                                    // type only.
                                    questions.Add(SurveyQuestion.FromDbRow(questionRow, options));
                                }

                                sections.Add(SurveySection.FromDbRow(sectionRow, questions));
                            }

                            var type = SurveyType.FromDbRow(typeRow, sections);

                            // Create links from type <--> surveys.
                            var links = surveys.Where(l => l.SurveyTypeId == type.Id);
                            type.Links.AddRange(links);

                            foreach (var link in links)
                            {
                                link.Type = type;
                            }

                            types.Add(type);
                        }

                        return types;
                    }
                    catch (Exception ex)
                    {
                        // Any failure here is logged and gives an empty list, so the task does not
                        // fault; types built before the failure are dropped, though their links
                        // keep the Type already assigned.
                        Services.Log.Error("ChecklistsCustomViewInitializer", "ERROR: " + ex);
                        return new List<SurveyType>();
                    }
                });
            }
            catch (Exception e)
            {
                // Logs exceptions from the workflow or content-data calls and rethrown
                // WebExceptions, then rethrows them.
                Services.Log.Error(nameof(ChecklistsCustomViewInitialiser), "Error: " + e);
                throw;
            }

            return getSurveyDataTask;
        }

        public override void Initialise(IWorkflowObject wfObject, IViewElementContext context)
        {
            // A second call keeps the first list and task.
            if (_surveys != null)
            {
                return;
            }

            _surveys = new List<SurveyLink>();
            _getSurveyDataTask = GetChecklists(_surveys, wfObject);
        }

        public override bool ShouldShow(IViewElementContext context)
        {
            // If we have the Worklog form, show the checklist customview
            // when inspections have been recorded.
            if (context.HasForm())
            {
                // A form of another type falls through to the link check below.
                var form = context.GetForm() as Worklog;

                if (form != null && form.Checklists.Inspections.Count > 0)
                {
                    return true;
                }
            }

            // Before Initialise, or with no mobile links, the view is hidden unless a Worklog form
            // has inspections.
            return _surveys != null && _surveys.Count > 0;
        }

        public override string GetDetailText(IWorkflowObject wfObject, IViewElementContext context)
        {
            if (_surveys != null && _surveys.Count > 0)
            {
                // Shows the number of links, not of loaded types; e.g. three links to one type
                // show "3".
                return _surveys.Count.ToString();
            }

            return "No checklists.";
        }

        public override ICustomView GetCustomView()
        {
            var customView = Services.CustomViewFactory.GetChecklistView();
            customView.SetSurveyDataTask(_getSurveyDataTask);
            customView.SetSurveyLinks(_surveys);
            return customView;
        }
    }
}
