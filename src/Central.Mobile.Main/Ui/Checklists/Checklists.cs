/*
 * Loads, holds and saves checklist answers for one task and for inspections of the assets related
 * to that task. LoadFromTask reads the task's content data set and builds an AssetInspection for
 * each related asset and matching inspection link. It then loads the survey links for the task's
 * workflow and nature, collects their required questions, and builds one ResponseSet per worklog
 * survey type. UI handlers read answers through SetupQuestionHandler and write them back through
 * UpdateResponses, after which SaveToTask and AssetInspectionSaveTransitions persist them.
 * Completion checks walk the required question keys and skip questions that conditional groups
 * hide. Save and Restore carry the state through a saver and loader, and Restore rebuilds links
 * and inspections from the stored link arguments.
 */
using System;
using System.Linq;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using Central.Mobile.Main.Webservices.Data;
using System.Collections.Generic;

namespace Central.Mobile.Main.Ui.Checklists
{
    /// <summary>
    /// Lookup and update methods iterate _responses and _inspections directly, so LoadFromTask or
    /// Restore must run first; until then both fields are null.
    /// </summary>
    public class Checklists
    {
        private const string TAG = "Checklists";

        /// <summary>
        /// Each task set is identified by item ref, workflow and survey type, and lookups take the
        /// first match. LoadTaskResponseSets skips a second link for the same type, so loading
        /// never adds two sets with the same identity.
        /// </summary>
        private List<ResponseSet> _responses;
        /// <summary>
        /// Built from related assets and looked up by AssetRef; an asset matched by two inspection
        /// links gets two entries, and lookups return the first.
        /// </summary>
        private List<AssetInspection> _inspections;
        /// <summary>
        /// Filled only by LoadLinks, which appends to it, so LoadFromTask and Restore create a
        /// fresh list before calling LoadLinks.
        /// </summary>
        private List<QuestionKey> _requiredQuestions;
        private Dictionary<int, SurveyType> _surveyTypes;
        private List<SurveyLink> _links;
        /// <summary>
        /// The last arguments passed to LoadLinks, kept so Save and Restore can rebuild _links and
        /// _requiredQuestions without storing them; Restore treats an empty workflow as meaning no
        /// links were loaded.
        /// </summary>
        private string _linkWorkflow = "";
        private int _linkTypeId;
        private string _linkDisplayForm = "";

        public Dictionary<int, SurveyType> SurveyTypes
        {
            get
            {
                // Built once per instance on first access from the local database and never
                // refreshed; Dictionary.Add throws if two stored survey types share an Id.
                if (_surveyTypes == null)
                {
                    _surveyTypes = new Dictionary<int, SurveyType>();
                    foreach (SurveyType st in LoadSurveyTypes())
                    {
                        _surveyTypes.Add(st.Id, st);
                    }
                }
                return _surveyTypes;
            }
        }

        public List<AssetInspection> Inspections => _inspections;

        // Sets up the _links collection and the _requiredQuestions collection (which is used to determine whether we can complete the task)
        private void LoadLinks(string workflow, int typeOrNatureId, string displayForm = "")
        {
            // Replaces _links on every call but only appends to _requiredQuestions, which is why
            // both callers reset that list first.
            _links = new List<SurveyLink>();
            _linkWorkflow = workflow;
            _linkTypeId = typeOrNatureId;
            _linkDisplayForm = displayForm;

            IDataSetMobile ds = Services.DataAccess.GetSurveyLink(workflow, typeOrNatureId, displayForm);
            // With no rows _links stays empty, and LoadFromTask then stops before building task
            // response sets.
            if (ds == null || !ds.TableHasRows(0))
            {
                return;
            }

            foreach (DataRowMobile row in ds.Tables[0].Rows)
            {
                SurveyLink link = SurveyLink.FromDbRow(row);
                // A link whose survey type is not in the cache keeps a null Type; it adds no
                // required questions and is skipped by LoadTaskResponseSets and RequiredTypeIds.
                if (SurveyTypes.ContainsKey(link.SurveyTypeId))
                {
                    link.Type = SurveyTypes[link.SurveyTypeId];
                }

                // Only questions of links flagged Required are recorded, keyed by type, question
                // and section so the same question id in two sections stays distinct.
                if (link.Required && link.Type != null)
                {
                    // Add all required questions to the list
                    foreach (SurveySection section in link.Type.Sections)
                    {
                        foreach (SurveyQuestion question in section.Questions)
                        {
                            if (question.IsRequired)
                            {
                                _requiredQuestions.Add(new QuestionKey(link.Type.Id, question.Id, section.Id));
                            }
                        }
                    }
                }
                _links.Add(link);
            }
        }

        private long GetResponseDetailId(DataTableMobile responseDetailTable, SurveyLink link, long workLogId)
        {
            // Retain answers are written with worklog id 0 (see WriteToDataSet), so a Retain link
            // searches for rows with work_log_id 0 whatever worklog the caller passes.
            if (link.Response == SurveyLink.ResponseType.Retain)
            {
                workLogId = 0;
            }
            // Takes the newest matching row. For example, two rows for worklog 5 and this type
            // stamped t1 and a later t2 give the id of the t2 row. The casts need the columns
            // typed DateTime, long and int.
            DataRowMobile result = responseDetailTable.Rows
                .OrderByDescending(r => (DateTime)r["time_stamp"])
                .FirstOrDefault(r => (long)r["work_log_id"] == workLogId && (int)r["survey_type_id"] == link.Type.Id);
            if (result != null)
            {
                Services.Log.Debug(TAG, $"Found survey_response_detail id for survey {link.Type.Id} with work_log_id {workLogId}: {(long?)result["id"] ?? 0}");
            }
            // Returns 0 when nothing matches, which LoadTaskResponseSets treats as a signal to
            // create an empty set.
            return (long?)result?["id"] ?? 0;
        }

        private ResponseSet CreateEmptyResponseSet(SurveyLink link, int itemRef, string workflow, long workLogId = 0)
        {
            // Id 0 marks the set as new, so WriteToDataSet assigns a unique id, timestamps and the
            // worklog id when it first writes it. DisplayForm is fixed to worklog, matching the
            // filter in LoadTaskResponseSets.
            return new ResponseSet
            {
                Detail = new SurveyResponseDetail
                {
                    Id = 0,
                    SurveyTypeId = link.Type.Id,
                    ItemRef = itemRef,
                    Workflow = workflow,
                    UserRef = Services.CentralInstance.LoggedInUser.Ref,
                    DisplayForm = "worklog",
                    TaskTokenId = 0,
                    InspectionResult = 0,
                    WorklogId = workLogId
                },
                Responses = new List<SurveyResponse>(),
                LinkDisplayOccurrence = link.Response
            };
        }

        private void LoadTaskResponseSets(int taskRef, string workflow, IDataSetMobile contentDS, long existingWorkLogId)
        {
            // Only links with a resolved survey type and a DisplayForm of worklog, compared
            // case-insensitively, produce task response sets.
            foreach (SurveyLink link in _links.Where(l => l.Type != null && l.DisplayForm.ToLower() == "worklog"))
            {
                // The first link for a survey type wins, so each task, workflow and type gets at
                // most one set.
                if (_responses.Exists(r => r.ItemRef == taskRef && r.ItemWorkflow == workflow && r.SurveyTypeId == link.Type.Id))
                {
                    Services.Log.Debug(TAG, $"Second link found for survey type {link.Type.Id}, skipping");
                    continue;
                }

                // A NewEachTime link starts blank when no existing worklog is given. When one is
                // given, for example 42, it falls through and loads the newest detail row for
                // worklog 42 and this type.
                if (link.Response == SurveyLink.ResponseType.NewEachTime && existingWorkLogId == 0)
                {
                    Services.Log.Debug(TAG, $"Creating empty response set for survey {link.Type.Id}, link is new each time");
                    _responses.Add(CreateEmptyResponseSet(link, taskRef, workflow, 0));
                    continue;
                }

                // Needs a survey_response_detail table in contentDS; a lookup result of 0 means no
                // saved answers for this link.
                long responseDetailId = GetResponseDetailId(contentDS["survey_response_detail"], link, existingWorkLogId);
                if (responseDetailId == 0)
                {
                    Services.Log.Debug(TAG, $"Creating empty response set for survey {link.Type.Id}, link is retain but no existing responses found");
                    _responses.Add(CreateEmptyResponseSet(link, taskRef, workflow, 0));
                }
                else
                {
                    // The occurrence is set before loading so a later WriteToDataSet knows which
                    // worklog id to stamp if the detail is new.
                    ResponseSet set = new ResponseSet
                    {
                        LinkDisplayOccurrence = link.Response
                    };
                    set.LoadFromDataSet(contentDS, responseDetailId);
                    _responses.Add(set);
                }
            }
        }

        private void LoadInspectionResponseSets(IEnumerable<int> relatedAssetTokenIds, int taskTokenId, int taskNatureId, long existingWorkLogId)
        {
            // Checks the local survey link configuration first, so asset contents are only fetched
            // when some link names this nature or an ancestor of it.
            if (!TaskNatureHasInspections(taskNatureId))
            {
                // Dont setup any inspections, if the task nature has not been configured with any.
                return;
            }

            // Fetches content for all related assets in one call, and the loop below reads each
            // asset's type from that single data set.
            IDataSetMobile assetsDs = Services.ContentEngine.GetManyDatabaseContentsByTokenIds(relatedAssetTokenIds.ToArray()).GetValue();
            foreach (int assetTokenId in relatedAssetTokenIds)
            {
                // Determine what inspections are configured for this asset type and task nature.
                int assetTypeId = (int)(assetsDs["asset"].Rows.FirstOrDefault(r => (int)r["token_id"] == assetTokenId))["type_id"];
                List<SurveyLink> links = InspectionLinks(assetTypeId, taskNatureId);
                // Links whose survey type is not cached are skipped; every remaining link yields
                // its own AssetInspection set up with the cached survey type.
                foreach (SurveyLink link in links.Where(l => SurveyTypes.ContainsKey(l.SurveyTypeId)))
                {
                    AssetInspection inspection = new AssetInspection();
                    inspection.Setup(assetsDs, assetTokenId, link, taskTokenId, SurveyTypes[link.SurveyTypeId]);
                    _inspections.Add(inspection);
                }
            }
        }

        /// <summary>
        /// Searches every section of the type and returns the first question with the id, without
        /// regard to section; GetUnansweredRequiredQuestion uses it only to read the response type.
        /// </summary>
        private SurveyQuestion GetQuestion(int typeId, int questionId)
        {
            SurveyType st = SurveyTypes[typeId];
            if (st == null)
            {
                return null;
            }
            foreach (SurveySection ss in st.Sections)
            {
                foreach (SurveyQuestion sq in ss.Questions)
                {
                    if (sq.Id == questionId)
                    {
                        return sq;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Scans the whole table through the caller's connection, which the caller opens and
        /// disposes; returns null when no group has the id.
        /// </summary>
        private SurveyConditionalQuestionGroup GetConditionalQuestionGroup(Database.IDbConnection connection, long groupId)
        {
            foreach (SurveyConditionalQuestionGroup group in connection.Table<SurveyConditionalQuestionGroup>())
            {
                if (group.Id == groupId)
                {
                    return group;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an empty list rather than null when the group has no conditions, and
        /// QuestionIsVisible then treats the question as visible.
        /// </summary>
        private List<SurveyConditionalQuestionCondition> GetConditionsForGroup(Database.IDbConnection connection, long groupId)
        {
            List<SurveyConditionalQuestionCondition> conditions = new List<SurveyConditionalQuestionCondition>();
            foreach (SurveyConditionalQuestionCondition condition in connection.Table<SurveyConditionalQuestionCondition>())
            {
                if (condition.ConditionalGroupId == groupId)
                {
                    conditions.Add(condition);
                }
            }
            return conditions;
        }

        /// <summary>
        /// Answers come from the first set matching item, workflow and type, filtered by section
        /// and question; an empty list is returned when no set matches, so callers can iterate
        /// without null checks.
        /// </summary>
        public List<SurveyResponse> GetResponses(int itemRef, string workflow, int surveyTypeId, int sectionId, int questionId)
        {
            foreach (ResponseSet set in _responses)
            {
                if (set.ItemRef == itemRef && set.ItemWorkflow == workflow && set.SurveyTypeId == surveyTypeId)
                {
                    return set.GetResponses(sectionId, questionId);
                }
            }
            return new List<SurveyResponse>();
        }

        public List<SurveyResponse> GetInspectionResponses(int assetRef, int sectionId, int questionId)
        {
            // Keyed by asset ref alone, so with several inspections for one asset the first one's
            // answers are returned.
            AssetInspection inspection = _inspections.FirstOrDefault(i => i.AssetRef == assetRef);
            if (inspection == null)
            {
                return new List<SurveyResponse>();
            }
            return inspection.ResponseSet.GetResponses(sectionId, questionId);
        }

        /// <summary>
        /// Convenience overload that unpacks a QuestionKey into type, section and question ids.
        /// </summary>
        public List<SurveyResponse> GetResponses(int itemRef, string workflow, QuestionKey qKey)
        {
            return GetResponses(itemRef, workflow, qKey.TypeId, qKey.SectionId, qKey.QuestionId);
        }

        public void LoadFromTask(IDataSetMobile contentDS, string displayForm = "", long existingWorkLogId = 0)
        {
            // All three lists are reset before any early return, so a task without data ends with
            // empty lists instead of the previous task's answers and inspections.
            _responses = new List<ResponseSet>();
            _requiredQuestions = new List<QuestionKey>();
            _inspections = new List<AssetInspection>();

            if (!contentDS.TableHasRows("task") || !contentDS.TableHasRows("task_app_field"))
            {
                return;
            }
            // Without a nature no survey links can match, so neither inspections nor checklists
            // are loaded.
            int taskNatureId = (int)(contentDS["task_app_field"].Rows[0]["nature_id"] ?? 0);
            if (taskNatureId == 0)
            {
                return;
            }

            // Determine what related assets are attached to this task. We are trying to join the task to any inspections related to these assets.
            if (contentDS.TableHasRows("task_related_asset"))
            {
                int taskTokenId = (int)(contentDS["task"].Rows[0]["token_id"]);
                // Inspections are built before the links because they depend only on asset type
                // and task nature, not on _links.
                LoadInspectionResponseSets(contentDS["task_related_asset"].Rows.Select(r => (int)r["asset_token_id"]), taskTokenId, taskNatureId, existingWorkLogId);
            }

            // A null workflow_id becomes an empty string before it is passed to LoadLinks and
            // stored for Restore.
            string workflow = contentDS["task"].Rows[0]["workflow_id"]?.ToString() ?? string.Empty;
            LoadLinks(workflow, taskNatureId, displayForm);
            // Inspections already built stay in place even when the task has no links of its own.
            if (_links.Count == 0)
            {
                return;
            }

            LoadTaskResponseSets((int)contentDS["task"].Rows[0]["ref"], workflow, contentDS, existingWorkLogId);
        }

        public void SaveToTask(IDataSetMobile contentDS, long workLogId)
        {
            // Only sets belonging to this task's ref and workflow are written; each write replaces
            // that set's earlier rows in contentDS.
            int taskRef = (int)contentDS["task"].Rows[0]["ref"];
            string workflow = (string)contentDS["task"].Rows[0]["workflow_id"];

            // Save task's checklists bound to the provided workLogId
            foreach (ResponseSet set in _responses.Where(s => s.ItemRef == taskRef && s.ItemWorkflow == workflow))
            {
                set.WriteToDataSet(contentDS, workLogId);
            }
        }

        public List<TransitionMobile> AssetInspectionSaveTransitions(long workLogId)
        {
            // Produces one transition per inspection, in the same order as _inspections, each tied
            // to the given worklog id.
            return _inspections.Select((AssetInspection inspection) => inspection.SaveTransition(workLogId)).ToList();
        }

        public QuestionKey GetUnansweredRequiredQuestion(int itemRef, string workflow)
        {
            // Null means nothing has been loaded yet, so there is nothing to report as unanswered.
            if (_requiredQuestions == null)
            {
                return null;
            }

            foreach (QuestionKey qKey in _requiredQuestions)
            {
                // Questions hidden by their conditional group are never reported as missing.
                if (!QuestionIsVisible(itemRef, workflow, qKey))
                {
                    continue;
                }
                List<SurveyResponse> responses = GetResponses(itemRef, workflow, qKey);
                bool hasValue = false;
                foreach (SurveyResponse response in responses)
                {
                    // A response counts as answered when it has non-empty text, a non-zero Int or
                    // a positive OptionId. For example, a response with empty text, Int 0 and
                    // OptionId 0 leaves the question unanswered.
                    if (!string.IsNullOrEmpty(response.Text) || response.Int != 0 || response.OptionId > 0)
                    {
                        hasValue = true;
                        break;
                    }
                }

                if (hasValue)
                    continue;
                // Unlike RequiredChecklistsCompleted, this check covers all required questions,
                // not only those of RequiredTypeIds.
                SurveyQuestion question = GetQuestion(qKey.TypeId, qKey.QuestionId);

                // Only questions whose response type maps to a view element id of 0 or more are
                // returned; an unknown question is passed as an empty response type.
                if (ViewDescriptorChecklistQuestionSource.GetElementViewIdFromResponseType(question?.ResponseType ?? string.Empty) >= 0)
                {
                    return qKey;
                }
            }
            return null;
        }

        public string QuestionDescription(QuestionKey qKey)
        {
            if (!SurveyTypes.ContainsKey(qKey.TypeId))
            {
                return "Unknown Question";
            }
            SurveyType st = SurveyTypes[qKey.TypeId];
            SurveySection section = st.Sections.FirstOrDefault(s => s.Id == qKey.SectionId);
            if (section == null)
            {
                return "Unknown Question";
            }
            // The section name comes from the requested section, but when that section has a
            // positive CloneId the question is looked up in the section it names. For example,
            // section 7 with CloneId 3 takes its question text from section 3.
            SurveySection cloneSection = section;
            if (section.CloneId > 0)
            {
                cloneSection = st.Sections.FirstOrDefault(s => s.Id == section.CloneId);
            }

            SurveyQuestion question = cloneSection?.Questions.FirstOrDefault(q => q.Id == qKey.QuestionId);
            if (question == null)
            {
                return "Unknown Question";
            }

            return $"Checklist: {st.Name}\nSection: {section.Name}\nQuestion: {question.Question}";
        }

        public void SetupQuestionHandler(int itemRef, string workflow, ISurveyQuestionHandler handler)
        {
            List<SurveyResponse> responses;
            // Handlers shown inside an asset inspection read that asset's answers; all others read
            // the task's set for the question's survey type.
            if (handler.Descriptor.SubContext is ChecklistViewDescriptorSubcontext csc && csc.AssetInspectionRef > 0)
            {
                responses = GetInspectionResponses(csc.AssetInspectionRef, handler.Question.Section.Id, handler.Question.Id);
            }
            else
            {
                responses = GetResponses(itemRef, workflow, handler.Question.Section.Type.Id, handler.Question.Section.Id, handler.Question.Id);
            }
            bool responded = false;
            foreach (SurveyResponse response in responses)
            {
                // Every stored answer is passed to the handler and recorded in LoadedResponses,
                // and FinishedLoading learns whether there was at least one.
                handler.LoadResponse(response);
                handler.LoadedResponses.Add(response);
                responded = true;
            }

            handler.FinishedLoading(responded);
        }

        public void UpdateResponses(int itemRef, string workflow, List<ISurveyQuestionHandler> handlers, bool updateModified = false)
        {
            // For each handler the question's stored answers are replaced with the handler's
            // current ones; handlers without a question are ignored.
            foreach (ISurveyQuestionHandler handler in handlers.Where(h => h.Question != null))
            {
                if (handler is ViewElementBehaviour behaviour && !behaviour.FormInitialised)
                {
                    // Dont update responses for behaviours that havent initialised their forms, otherwise they may write blank responses
                    continue;
                }

                QuestionKey qKey = new QuestionKey(handler.Question);
                ResponseSet set;
                AssetInspection inspection = null;
                // An inspection handler with no matching inspection, or a task question with no
                // set of its type, gives a null set and is skipped.
                if (handler.Descriptor.SubContext is ChecklistViewDescriptorSubcontext csc && csc.AssetInspectionRef > 0)
                {
                    // Inspection
                    inspection = _inspections.FirstOrDefault(i => i.AssetRef == csc.AssetInspectionRef);
                    set = inspection?.ResponseSet;
                }
                else
                {
                    // Regular checklist
                    set = _responses.FirstOrDefault(r => r.ItemRef == itemRef && r.ItemWorkflow == workflow && r.SurveyTypeId == qKey.TypeId);
                }
                
                if (set == null)
                {
                    continue;
                }

                // Removal matches type, section and question, so answers to the same question id
                // in other sections survive.
                set.Responses.RemoveAll(r => r.SurveyTypeId == qKey.TypeId && r.SectionId == qKey.SectionId && r.QuestionId == qKey.QuestionId);

                // We've populated the conditional questions with null responses on initiation so we know to log conditional decisions
                if (handler.Question.ConditionalGroupId > 0)
                {
                    if (handler.IsResponded)
                    {
                        foreach (SurveyResponse response in handler.GetResponses(itemRef, workflow, handler.ResponseDetailId))
                        {
                            set.Responses.Add(response);
                        }
                    }
                    else
                    {
                        set.Responses.Add(new SurveyResponse(handler.ResponseDetailId, itemRef, workflow, handler.Question));
                    }
                }
                else
                {
                    // An unanswered ordinary question ends with no responses at all, because its
                    // old answers were removed above and nothing replaces them.
                    if (handler.IsResponded)
                    {
                        foreach (SurveyResponse response in handler.GetResponses(itemRef, workflow, handler.ResponseDetailId))
                        {
                            set.Responses.Add(response);
                        }
                    }
                }

                // ModifiedDate moves only when the caller asks for it and the handler reports a
                // changed answer.
                if (updateModified && handler.IsAnswerChanged())
                {
                    set.Detail.ModifiedDate = DateTime.UtcNow;
                }

                if (inspection != null)
                {
                    // Every response in the inspection set, not just the ones added here, is
                    // pointed at the asset ref and the AssetManagement workflow.
                    foreach (SurveyResponse response in set.Responses)
                    {
                        response.ItemRef = inspection.AssetRef;
                        response.Workflow = "AssetManagement";
                    }

                    // The pass or fail result is recomputed from the set's current responses after
                    // each handler's update; the indexer requires the survey type to be cached.
                    SurveyType surveyType = SurveyTypes[set.Detail.SurveyTypeId];
                    set.UpdateInspectionResult(surveyType);

                    // Update the in-memory asset inspection result
                    if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
                    {
                        inspection.Update();
                    }
                }
            }
        }

        // the types of checklists that are configured to require completion
        public List<int> RequiredTypeIds()
        {
            // Before any links are loaded, no checklist types are required.
            if (_links == null)
            {
                return new List<int>();
            }

            List<int> typeIds = new List<int>();
            foreach (SurveyLink link in _links)
            {
                // Requirement here comes from a DisplayTab ending in _required, compared
                // case-insensitively, not from the Required flag used by LoadLinks. For example, a
                // DisplayTab of Safety_Required counts, and each type id is added once.
                if (link.Type != null && link.DisplayTab.ToLower().EndsWith("_required"))
                {
                    if (!typeIds.Contains(link.Type.Id))
                    {
                        typeIds.Add(link.Type.Id);
                    }
                }
            }

            return typeIds;
        }

        // Most outward function for determining whether checklists are complete for the given item.
        // This function is used to block the user from marking the task as complete.
        // If it returns false, this means there is at least one required checklist that needs filling out before he can continue.
        public bool RequiredChecklistsCompleted(int itemRef, string workflow, out string checklistName)
        {
            // Nothing loaded means nothing blocks completion, so it reports success with an empty
            // name.
            if (_requiredQuestions == null)
            {
                checklistName = string.Empty;
                return true;
            }

            List<int> reqTypes = RequiredTypeIds();
            // A question blocks completion only if it came from a link flagged Required and its
            // type also has a link whose DisplayTab ends in _required.
            foreach (QuestionKey qKey in _requiredQuestions.Where(q => reqTypes.Contains(q.TypeId)))
            {
                if (!QuestionIsVisible(itemRef, workflow, qKey))
                {
                    continue;
                }
                List<SurveyResponse> responses = GetResponses(itemRef, workflow, qKey);
                bool hasValue = false;
                foreach (SurveyResponse response in responses)
                {
                    if (!string.IsNullOrEmpty(response.Text) || response.Int != 0 || response.OptionId > 0)
                    {
                        hasValue = true;
                        break;
                    }
                }

                if (!hasValue)
                {
                    // Reports the name of the first type with a visible, unanswered required
                    // question; the order follows _requiredQuestions.
                    checklistName = SurveyTypes[qKey.TypeId].Name;
                    return false;
                }
            }
            checklistName = string.Empty;
            return true;
        }

        public bool QuestionIsVisible(int itemRef, string workflow, int surveyTypeId, int sectionId, int questionId)
        {
            // An unknown type or question counts as hidden, so RequiredChecklistsCompleted and
            // GetUnansweredRequiredQuestion skip it.
            if (!SurveyTypes.ContainsKey(surveyTypeId))
            {
                return false;
            }
            SurveySection section = SurveyTypes[surveyTypeId].Sections.FirstOrDefault(s => s.Id == sectionId);
            SurveyQuestion question = section?.Questions.FirstOrDefault(q => q.Id == questionId);

            if (question == null)
            {
                return false;
            }

            // Questions outside any conditional group are always visible.
            if (question.ConditionalGroupId == 0)
            {
                return true;
            }

            // Opens a new database connection on each call, so a completion check opens one per
            // conditional required question.
            using (Database.IDbConnection conn = Services.Database.GetConnection())
            {
                SurveyConditionalQuestionGroup group = GetConditionalQuestionGroup(conn, question.ConditionalGroupId);
                // A missing group or an empty condition list leaves the question visible.
                if (group == null)
                {
                    return true;
                }

                List<SurveyConditionalQuestionCondition> conditions = GetConditionsForGroup(conn, question.ConditionalGroupId);
                if (conditions == null || conditions.Count == 0)
                {
                    return true;
                }

                bool[] conditionMet = new bool[conditions.Count];
                for (int i = 0; i < conditions.Count; ++i)
                {
                    conditionMet[i] = false;
                    SurveyConditionalQuestionCondition condition = conditions[i];
                    // Each condition is tested against the answers to its question in the same
                    // type and section as the conditional question, and is met when any answer has
                    // the condition's option id.
                    List<SurveyResponse> responses = GetResponses(itemRef, workflow, surveyTypeId, sectionId, condition.QuestionId);
                    if (responses.Count > 0)
                    {
                        foreach (SurveyResponse response in responses)
                        {
                            if (response.OptionId == condition.OptionId)
                            {
                                conditionMet[i] = true;
                            }
                        }

                        // For a one group the first met condition makes the question visible. For
                        // example, with conditions Q5 option 2 and Q6 option 9, answering Q5 with
                        // option 2 shows it at once.
                        if (group.ConditionType == "one" && conditionMet[i])
                        {
                            return true;
                        }
                    }


                    // For an all group the first unmet condition hides the question, and a
                    // condition whose question has no answers counts as unmet.
                    if (group.ConditionType == "all" && !conditionMet[i])
                    {
                        return false;
                    }
                }

                // Reached when a one group met nothing, giving false, or an all group met every
                // condition, giving true; any other ConditionType value also gives false.
                return group.ConditionType == "all";
            }
        }

        public bool QuestionIsVisible(int itemRef, string workflow, QuestionKey qKey)
        {
            return QuestionIsVisible(itemRef, workflow, qKey.TypeId, qKey.SectionId, qKey.QuestionId);
        }

        public void Save(ISaver saver, string keyName = "Checklists")
        {
            // Every key is prefixed with keyName. _links and _requiredQuestions are not stored;
            // Restore rebuilds them from the three link arguments.
            saver.PutSerializable(keyName + ".Responses", _responses);
            saver.PutString(keyName + ".LinkWorkflow", _linkWorkflow);
            saver.PutInt(keyName + ".LinkTypeId", _linkTypeId);
            saver.PutString(keyName + ".LinkDisplayForm", _linkDisplayForm);
            // Inspections are stored only as their ResponseSets, and a null inspection list is
            // stored as null.
            saver.PutSerializable(keyName + ".Inspections", _inspections?.Select(i => i.ResponseSet).ToList());
        }

        // contentDS: the task's, to set up its inspections again with their saved answers
        public void Restore(ILoader loader, string keyName = "Checklists", IDataSetMobile contentDS = null)
        {
            _responses = loader.GetSerializable<List<ResponseSet>>(keyName + ".Responses");
            _linkWorkflow = loader.GetString(keyName + ".LinkWorkflow");
            _linkTypeId = loader.GetInt(keyName + ".LinkTypeId");
            _linkDisplayForm = loader.GetString(keyName + ".LinkDisplayForm");

            // Links are rebuilt only when this instance has none yet and a workflow was saved; if
            // _links already exists, the current required question list is kept.
            if (_links == null && _linkWorkflow != "")
            {
                _requiredQuestions = new List<QuestionKey>();
                LoadLinks(_linkWorkflow, _linkTypeId, _linkDisplayForm);
            }

            // Inspections are always rebuilt; without contentDS, or without related assets or the
            // app field table, the list stays empty.
            _inspections = new List<AssetInspection>();
            if (contentDS != null && contentDS.TableHasRows("task_related_asset") && contentDS.TableHasRows("task_app_field"))
            {
                // The inspections are rebuilt from current configuration with worklog id 0, and
                // the saved answers are copied onto them below.
                LoadInspectionResponseSets(contentDS["task_related_asset"].Rows.Select(r => (int)r["asset_token_id"]), (int)contentDS["task"].Rows[0]["token_id"], (int)(contentDS["task_app_field"].Rows[0]["nature_id"] ?? 0), 0);
                foreach (ResponseSet saved in loader.GetSerializable<List<ResponseSet>>(keyName + ".Inspections") ?? new List<ResponseSet>())
                {
                    // Saved sets are matched to rebuilt inspections by asset ref and survey type.
                    // A rebuilt inspection with no saved match keeps what Setup gave it, and saved
                    // sets with no rebuilt match are dropped.
                    ResponseSet set = _inspections.FirstOrDefault(i => i.AssetRef == saved.ItemRef && i.ResponseSet.SurveyTypeId == saved.SurveyTypeId)?.ResponseSet;
                    if (set != null)
                    {
                        set.Detail = saved.Detail;
                        set.Responses = saved.Responses;
                    }
                }
            }
        }

        public static List<SurveyType> LoadSurveyTypes()
        {
            List<SurveyType> output = new List<SurveyType>();
            // Sections are loaded through the same connection before it is disposed. The method
            // builds a fresh list on every call, and the SurveyTypes property caches one result
            // per instance.
            using (Database.IDbConnection conn = Services.Database.GetConnection())
            {
                foreach (Database.DbClasses.SurveyType record in conn.Table<Database.DbClasses.SurveyType>())
                {
                    SurveyType st = SurveyType.FromLocalDbRow(record);
                    st.LoadSections(conn);
                    output.Add(st);
                }
            }
            return output;
        }

        private static bool IsSubcategory(int catId, int topCatId, Database.ITableQuery<CategorisationItem> categories)
        {
            // Walks up the ParentId chain from catId and returns true when an ancestor equals
            // topCatId; a missing item or ParentId 0 ends the walk with false. For example, with
            // 12 having parent 8 and 8 having parent 3, IsSubcategory(12, 3, …) is true on the
            // second step, while IsSubcategory(3, 3, …) is false.
            CategorisationItem category = categories.Where((CategorisationItem c) => c.Id == catId).FirstOrDefault();
            if (category == null || category.ParentId == 0)
            {
                return false;
            }
            if (category.ParentId == topCatId)
            {
                return true;
            }
            return IsSubcategory(category.ParentId, topCatId, categories);
        }

        //Returns if any survey links have been configured with a task nature that matches the param
        public static bool TaskNatureHasInspections(int taskNatureId)
        {
            using (Database.IDbConnection conn = Services.Database.GetConnection())
            {
                // Natures are read as categorisation items with type id 9, and only links with a
                // positive TaskNatureId are examined; a link matches the nature itself or, when it
                // applies to subcategories, any descendant.
                Database.ITableQuery<CategorisationItem> natures = conn.Table<CategorisationItem>().Where((CategorisationItem c) => c.CategorisationTypeId == 9);
                foreach (Database.DbClasses.SurveyLink link in conn.Table<Database.DbClasses.SurveyLink>().Where((Database.DbClasses.SurveyLink l) => l.TaskNatureId > 0))
                {
                    if (link.TaskNatureId == taskNatureId || (link.TaskNatureApplySubcategories && IsSubcategory(taskNatureId, link.TaskNatureId, natures)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static List<SurveyLink> InspectionLinks(int typeId, int natureId, List<SurveyType> surveyTypes = null)
        {
            List<SurveyLink> output = new List<SurveyLink>();
            using (Database.IDbConnection conn = Services.Database.GetConnection())
            {
                // Asset types and task natures are separate categorisation types, 24 and 9, and
                // each has its own parent chain for subcategory matching.
                Database.ITableQuery<CategorisationItem> types = conn.Table<CategorisationItem>().Where((CategorisationItem c) => c.CategorisationTypeId == 24);
                Database.ITableQuery<CategorisationItem> natures = conn.Table<CategorisationItem>().Where((CategorisationItem c) => c.CategorisationTypeId == 9);
                foreach (Database.DbClasses.SurveyLink link in conn.Table<Database.DbClasses.SurveyLink>())
                {
                    // A link matches only when both its NatureId fits the asset type and its
                    // TaskNatureId fits the task nature, either directly or through subcategories
                    // where the link allows it.
                    bool typeMatches = link.NatureId == typeId;
                    bool natureMatches = link.TaskNatureId == natureId;

                    if (!typeMatches && link.ApplySubcategories)
                    {
                        typeMatches = IsSubcategory(typeId, link.NatureId, types);
                    }

                    if (!natureMatches && link.TaskNatureApplySubcategories)
                    {
                        natureMatches = IsSubcategory(natureId, link.TaskNatureId, natures);
                    }

                    if (typeMatches && natureMatches)
                    {
                        // When surveyTypes is null the link is built with a null type;
                        // LoadInspectionResponseSets instead passes the cached type to Setup.
                        output.Add(SurveyLink.FromDbClass(link, surveyTypes?.FirstOrDefault(t => t.Id == link.SurveyTypeId)));
                    }
                }
            }
            return output;
        }

        // Used to identify unique questions across checklists
        public class QuestionKey
        {
            public int TypeId { get; set; }
            public int QuestionId { get; set; }
            public int SectionId { get; set; }

            public QuestionKey() { }

            public QuestionKey(int typeId, int questionId, int sectionId)
            {
                TypeId = typeId;
                QuestionId = questionId;
                SectionId = sectionId;
            }

            /// <summary>
            /// Needs question.Section and Section.Type to be set, since the type and section ids
            /// are read through them.
            /// </summary>
            public QuestionKey(SurveyQuestion question)
            {
                TypeId = question.Section.Type.Id;
                QuestionId = question.Id;
                SectionId = question.Section.Id;
            }

            public override string ToString()
            {
                return $"{TypeId}/{SectionId}/{QuestionId}";
            }

            /// <summary>
            /// Value equality over all three ids lets separately built keys for the same question
            /// compare equal.
            /// </summary>
            public override bool Equals(object obj)
            {
                QuestionKey other = obj as QuestionKey;
                return other != null && (TypeId == other.TypeId && QuestionId == other.QuestionId && SectionId == other.SectionId);
            }

            public override int GetHashCode()
            {
                // Combines the same three fields that Equals compares, so equal keys always have
                // equal hash codes.
                return ((unchecked(1098581241 * -1521134295) + TypeId.GetHashCode()) * -1521134295 + QuestionId.GetHashCode()) * -1521134295 + SectionId.GetHashCode();
            }
        }

        public class ResponseSet
        {
            /// <summary>
            /// The identity properties below read from Detail and fall back to 0 or an empty string
            /// when Detail is null.
            /// </summary>
            public SurveyResponseDetail Detail { get; set; }
            public List<SurveyResponse> Responses { get; set; }
            /// <summary>
            /// Decides the worklog id stamped onto a new Detail in WriteToDataSet: 0 for Retain,
            /// otherwise the caller's worklog.
            /// </summary>
            public SurveyLink.ResponseType LinkDisplayOccurrence { get; set; }

            public int ItemRef => Detail?.ItemRef ?? 0;
            public string ItemWorkflow => Detail?.Workflow ?? string.Empty;
            public int SurveyTypeId => Detail?.SurveyTypeId ?? 0;

            public List<SurveyResponse> GetResponses(int sectionId, int questionId)
            {
                // Returns a new list, so callers can change it without touching Responses.
                if (Responses == null || Responses.Count == 0)
                {
                    return new List<SurveyResponse>();
                }

                return Responses.Where(r => r.SectionId == sectionId && r.QuestionId == questionId).ToList();
            }

            public void LoadFromDataSet(IDataSetMobile contentDS, long detailId)
            {
                // If the detail table is empty or has no row with the id, the set is left as it
                // was.
                if (!contentDS.TableHasRows("survey_response_detail"))
                {
                    return;
                }

                DataRowMobile row = contentDS["survey_response_detail"].Rows.FirstOrDefault(r => (long)r["id"] == detailId);
                if (row == null)
                {
                    return;
                }
                Detail = SurveyResponseDetail.FromDbRow(row, null);

                // Responses becomes a fresh list before the response table is checked, so a detail
                // row with no response rows loads as an empty answer list.
                Responses = new List<SurveyResponse>();
                if (!contentDS.TableHasRows("survey_response"))
                {
                    return;
                }

                foreach (DataRowMobile responseRow in contentDS["survey_response"].Rows.Where(r => (long)r["survey_response_detail_id"] == detailId))
                {
                    Responses.Add(new SurveyResponse(responseRow));
                }
            }

            public void WriteToDataSet(IDataSetMobile contentDS, long workLogId)
            {
                // Old rows for this detail id are removed first, so a repeated write replaces the
                // set's rows instead of duplicating them.
                contentDS["survey_response_detail"].RemoveRows(r => (long)r["id"] == Detail.Id);
                contentDS["survey_response"].RemoveRows(r => (long)r["survey_response_detail_id"] == Detail.Id);
                
                // Only a new set gets an id, timestamps and a worklog id. For example, a Retain
                // set written with worklog 42 is stored under worklog 0, so GetResponseDetailId
                // finds it again from any worklog.
                if (Detail.Id == 0)
                {
                    Detail.Id = Services.Util.GetUniqueId();
                    Detail.TimeStamp = DateTime.UtcNow;
                    Detail.ModifiedDate = DateTime.UtcNow;
                    Detail.WorklogId = (LinkDisplayOccurrence == SurveyLink.ResponseType.Retain) ? 0 : workLogId;
                }
                Detail.AddToTable(contentDS["survey_response_detail"]);

                foreach (SurveyResponse sr in Responses)
                {
                    // Each response is tied to the detail's id, which for a new set is the id just
                    // assigned.
                    sr.SurveyResponseDetailId = Detail.Id;
                    sr.AddToTable(contentDS["survey_response"]);
                }
            }

            // Utility to set a pass/fail result for assets inspections
            public void UpdateInspectionResult(SurveyType surveyType)
            {
                // Reset value
                Detail.InspectionResult = 0;

                // With no survey type, sections or responses the result stays at 0.
                if (surveyType == null || surveyType.Sections.Count == 0 || Responses.Count == 0)
                {
                    return;
                }

                // Determine if this survey type has a pass/fail question within its first section
                SurveyQuestion passFailQuestion = surveyType.Sections.OrderBy(s => s.Number).ElementAt(0)
                    .Questions.OrderBy(q => q.Number).FirstOrDefault(q => q.ResponseType.ToLower() == "passorfail");
                if (passFailQuestion == null)
                {
                    return;
                }
                
                foreach (SurveyResponse response in Responses)
                {
                    // The result is the option id of the first response to that question. For
                    // example, a response with OptionId 17 sets InspectionResult to 17; with no
                    // such response it stays 0.
                    if (response.QuestionId == passFailQuestion.Id)
                    {
                        Detail.InspectionResult = response.OptionId;
                        break;
                    }
                }
            }
        }
    }
}
