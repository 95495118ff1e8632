/*
 * Base class for the logic behind a view element. It holds the element's services, context, data
 * source and descriptor, decides whether the element shows, and persists its visibility state.
 * Init must run before ShouldShow, visibility evaluation or LoadChecklistQuestionResponse, because
 * those read Descriptor, DataSource and Context. Visibility is cached in two layers.
 * SurveyQuestionVisible caches the result of EvaluateVisability until Invalidate or
 * InvalidateVisability clears it. The visibility derived from survey conditional groups is
 * computed once and kept until Reset. Subclasses override the virtual hooks for clicks, data
 * output, saving and loading.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Central.Mobile.Main.Database;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Ui.Checklists;
using SurveyQuestion = Central.Mobile.Main.Ui.Checklists.SurveyQuestion;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Ui.ViewElementBehaviours.SurveyQuestions;
using Central.Mobile.Main.Utilities;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Ui
{
    public abstract class ViewElementBehaviour
    {
        protected IViewElementBehaviourServices BehaviourServices { get; set; }
        protected IViewElementContext Context { get; set; }
        protected IDataSource DataSource { get; set; }
        public enum Visibility
        {
            Visible,
            Invisible
        };

        public ViewDescriptor Descriptor { get; protected set; }
        
        /// <summary>
        /// Each read goes through the cache in ForceEvaluateVisible, so the database work in
        /// EvalInitialVisibility is not repeated on every read.
        /// </summary>
        public bool SurveyQuestionVisible => ForceEvaluateVisible();
        /// <summary>
        /// Written by EvaluateVisability, Load and Reset. Its default is Visible because that is
        /// the enum's first member.
        /// </summary>
        public Visibility IsVisible { get; set; }
        public bool IsRequired { get; set; }
        /// <summary>
        /// LoadChecklistQuestionResponse sets this to false for elements tied to an existing survey
        /// response detail.
        /// </summary>
        public bool IsEditable { get; set; } = true;

        public bool FormInitialised { get; set; } = false;

        public ViewDescriptor GetDataDescriptor()
        {
            return Descriptor;
        }

        public IDataSource GetDataSource()
        {
            return DataSource;
        }

        public void Init(IViewElementBehaviourServices behaviourServices,
            IDataSource dataSource,
            ViewDescriptor descriptor, IViewElementContext context)
        {
            BehaviourServices = behaviourServices;
            this.DataSource = dataSource;
            Descriptor = descriptor;
            Context = context;
        }

        public void Update(IDataSource dataSource)
        {
            // Only the data source changes here; no visibility cache is cleared.
            this.DataSource = dataSource;
        }

        private bool _initialised = false;

        /// <summary>
        /// PreInitialise runs at most once per instance until Reset clears _initialised.
        /// </summary>
        public void Initialise()
        {
            if (!_initialised)
            {
                PreInitialise();
                _initialised = true;
            }
        }

        protected virtual void PreInitialise()
        {
        }

        public virtual bool ShouldShow()
        {
            // A HardText binding always shows. Otherwise the Text binding value must be non-null
            // and contain a non-whitespace character, so "  " gives false and " a " gives true.
            if (Descriptor.Bindings.ContainsKey(ViewDescriptor.BindingType.HardText)) return true;

            var val = this.DataSource.GetValue(Descriptor, ViewDescriptor.BindingType.Text);
            string str = val?.ToString();
            if (str == null)
            {
                return false;
            }
            return str != string.Empty && str.Trim() != string.Empty;
        }

        public virtual void PreRefreshViews()
        {
        }

        public virtual bool HasClick()
        {
            return false;
        }

        /// <summary>
        /// Clears only the outer cache. _initialVisabilitySet stays set, so the conditional-group
        /// evaluation is not run again.
        /// </summary>
        public virtual void Invalidate()
        {
            _isVisibleSet = false;
        }
        public virtual Task<bool> ShouldClick()
        {
            return null;
        }
        public virtual Task Click()
        {
            return null;
        }
        public virtual void OnVisible()
        {

        }

        public virtual bool CanGetData()
        {
            return false;
        }

        public virtual KeyValuePair<string, object> GetData()
        {
            return new KeyValuePair<string, object>(null, null);
        }

        public virtual bool DoesExist()
        {
            return true;
        }

        /// <summary>
        /// _initialVisabilitySet guards the one-time conditional evaluation, while _isVisible and
        /// _isVisibleSet cache the result of EvaluateVisability.
        /// </summary>
        private bool _initialVisabilitySet = false;
        private bool _isVisible = false;
        private bool _isVisibleSet = false;

        public void InvalidateVisability()
        {
            _isVisibleSet = false;
        }
        
        protected bool ForceEvaluateVisible()
        {
            if (_isVisibleSet == false)
            {                
                _isVisible = EvaluateVisability();
                _isVisibleSet = true;
            }

            return _isVisible;
        }

        private bool EvalInitialVisibility()
        {
            // Only survey question data sources use conditional groups; any other data source
            // falls through to the stored IsVisible.
            if(this.DataSource is SurveyQuestion)
            {
                var question = this.DataSource as SurveyQuestion;
                var conditionalGroupId = question.ConditionalGroupId;
                // The using declaration disposes the connection at the end of the block. Close is
                // also called before each early return.
                using var conn = Services.Database.GetConnection();

                List<SurveyConditionalQuestionGroup> conditionalGroups = new List<SurveyConditionalQuestionGroup>();

                // All group rows are read and then filtered in memory by the question's
                // conditional group id.
                foreach (var group in conn.Table<SurveyConditionalQuestionGroup>())
                {
                    if (conditionalGroupId == group.Id)
                    {
                        conditionalGroups.Add(group);
                    }
                }

                var conditions = conn.Table<SurveyConditionalQuestionCondition>();
                foreach (var group in conditionalGroups)
                {
                    var count = 0;
                    var validCount = 0;
                    foreach (var condition in conditions)
                    {
                        if (condition.ConditionalGroupId == group.Id)
                        {
                            count++;
                            // Builds a descriptor for the controlling question in the same
                            // section, used only to look up that question's behaviour through
                            // Context.
                            ViewDescriptor descriptor = new ViewDescriptor(condition.QuestionId, "") { SubContext = new ChecklistViewDescriptorSubcontext(question.Section, 0, 0) };
                            var questionBehaviour = Context.GetBehaviour(descriptor) as ListViewElementBehaviour;

                            // A condition whose question has no list behaviour still adds to count
                            // but never to validCount.
                            if (questionBehaviour != null)
                            {
                                var selectedOptions = questionBehaviour.GetSelectedOptions();
                                bool valid = false;
                                foreach (var option in selectedOptions)
                                {
                                    if (condition.OptionId == option.Id)
                                    {
                                        validCount++;
                                        valid = true;
                                        // For "one" groups, any selected option that matches makes
                                        // the element visible at once. For "all" groups, a
                                        // condition with no matching option hides it at once.
                                        if(group.ConditionType == "one")
                                        {
                                            conn.Close();
                                            return true;
                                        }
                                    }
                                }
                                if(!valid && group.ConditionType == "all")
                                {
                                    conn.Close();
                                    return false;
                                }
                            }
                        }
                    }
                    // An "all" group with 3 conditions of which 2 matched gives 2 != 3, so it is
                    // hidden. For any other type, the element is visible if at least one condition
                    // matched.
                    if(validCount != count && group.ConditionType == "all")
                    {
                        conn.Close();
                        return false;
                    }
                    conn.Close();
                    // The method returns after the first group it examines. If no group matches,
                    // the loop is skipped and the stored IsVisible decides.
                    return validCount > 0;
                }

            }
            return IsVisible == Visibility.Visible;
        }

        protected virtual bool EvaluateVisability()
        {
            if (_initialVisabilitySet == false)
            {
                // The result is written to IsVisible so that Save persists it. After a Load, this
                // still runs once, which keeps the loaded value for non-survey data sources but
                // recomputes it for survey questions.
                IsVisible = EvalInitialVisibility() ? Visibility.Visible : Visibility.Invisible;
                _initialVisabilitySet = true;
            }
            return IsVisible == Visibility.Visible;
        }

        public virtual bool StretchElement() {
            return false;
        }

        public void LoadChecklistQuestionResponse()
        {
            // Applies only to survey question handlers whose checklist subcontext has a response
            // detail id greater than 0.
            if (this is ISurveyQuestionHandler)
            {
                if (this.Descriptor.SubContext is ChecklistViewDescriptorSubcontext subcontext)
                {
                    if (subcontext.SurveyResponseDetailId > 0)
                    {
                        IDataSetMobile data = Context.GetWorkflowObject().GetContentData();
                        //Load response data
                        if (data.TableHasRows("survey_response"))
                        {
                            foreach (DataRowMobile row in data["survey_response"].Rows)
                            {
                                // A row must match both the detail id and this question's id. Each
                                // matching row is passed to LoadResponse in row order, and the
                                // casts expect long and int column values.
                                if ((long)row["survey_response_detail_id"] == subcontext.SurveyResponseDetailId)
                                {
                                    if ((int)row["question_id"] == ((ISurveyQuestionHandler)this).Question.Id)
                                    {
                                        SurveyResponse response = new SurveyResponse(row);
                                        ((ISurveyQuestionHandler)this).LoadResponse(response);

                                    }

                                }
                            }
                        }
                        // The element becomes read-only whenever the detail id is positive, even
                        // when no row matched.
                        this.IsEditable = false;
                    }
                }
            }
        }

        public virtual void Save(ISaver saver)
        {
            // The keys are written without a prefix; ViewElement.Save sets the saver's prefix
            // before calling this.
            saver.PutBool("IsVisible", IsVisible==Visibility.Visible);
            saver.PutBool("FormInitialised",FormInitialised);
        }

        public virtual void Load(ILoader loader)
        {
            // The stored bool is turned back into the Visibility enum.
            IsVisible = loader.GetBool("IsVisible")?Visibility.Visible:Visibility.Invisible;
            FormInitialised = loader.GetBool("FormInitialised");
        }

        /// <summary>
        /// Restores the state the element had when constructed, but keeps the values given to Init,
        /// so the next Initialise and visibility reads start over.
        /// </summary>
        public virtual void Reset()
        {
            this._initialised = false;
            this._initialVisabilitySet = false;
            this._isVisible = false;
            this._isVisibleSet = false;
            this.FormInitialised = false;

            this.IsVisible = Visibility.Visible;
            this.IsEditable = true;
            this.IsRequired = false;
        }
    }
}
