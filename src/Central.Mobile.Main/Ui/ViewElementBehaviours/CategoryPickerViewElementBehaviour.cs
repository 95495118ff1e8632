/*
 * A category picker that works either as a plain view element or as a checklist survey question.
 * When its DataSource is a SurveyQuestion, it takes the category type and required flag from the
 * question and loads that question's responses. Otherwise it reads the category type and the
 * single or multiple mode from the view descriptor bindings. Selections are built from the cached
 * categorisation items. As a survey question, the first selected id becomes the response value,
 * and the first loaded value serves as the baseline for IsAnswerChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Ui.Checklists;
using SurveyQuestion = Central.Mobile.Main.Ui.Checklists.SurveyQuestion;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Utilities;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class CategoryPickerViewElementBehaviour : ViewElementBehaviour, ISurveyQuestionHandler
    {
        /// <summary>
        /// Created lazily by the accessors and by SelectCategory, so other methods check it for
        /// null themselves.
        /// </summary>
        private List<Category> _selectedCategories;
        /// <summary>
        /// Category id from the first loaded response, or 0 when there was none. It is the baseline
        /// for IsAnswerChanged.
        /// </summary>
        private int _initialValue;
        private List<SurveyResponse> _loadedResponses;

        public List<Category> SelectedCategories
        {
            get { return _selectedCategories ?? (_selectedCategories = new List<Category>()); }
            set { _selectedCategories = value; }
        }

        public int CategoryType { get; private set;}

        public Categorisation.Mode CategoryMode { get; private set; }

        public List<SurveyResponse> LoadedResponses { get { return _loadedResponses ?? (_loadedResponses = new List<SurveyResponse>()); } }

        public long ResponseDetailId { get; private set; }

        public SurveyQuestion Question { get; private set; }

        public bool IsResponded { get { return HasSelectedCategory(); } }

        public void FinishedLoading(bool hadResponses)
        {
        }

        /// <summary>
        /// Returns exactly one response either way. With category 42 selected, Int is 42 and Text
        /// is "42"; with nothing selected, Int is 0 and Text is empty.
        /// </summary>
        public List<SurveyResponse> GetResponses(int itemRef, string workflowId, long responseDetailId)
        {
            List<SurveyResponse> responses = new List<SurveyResponse>();

            if (HasSelectedCategory())
            {
                SurveyResponse response = new SurveyResponse(responseDetailId, itemRef, workflowId, Question);
                response.Int = 0;
                if (_selectedCategories != null && _selectedCategories.Count > 0)
                {
                    response.Int = _selectedCategories[0].Id;
                }
                response.Text = response.Int == 0 ? string.Empty : response.Int.ToString();
                responses.Add(response);
            }
            else
            {
                SurveyResponse response = new SurveyResponse(responseDetailId, itemRef, workflowId, Question);
                response.Int = 0;
                response.Text = "";
                responses.Add(response);
            }

            return responses;
        }

        public void LoadResponse(SurveyResponse response)
        {
            // Only responses for this question id and this section's survey type are applied.
            // Others are ignored.
            if (response.QuestionId == Question.Id && response.SurveyTypeId == Question.Section.Type.Id)
            {
                int val = response.Int;
                SelectCategory(val);

                // Only the first loaded response sets the baseline. Later loads change the
                // selection but not _initialValue.
                if (!Question.ResponseLoaded)
                {
                    _initialValue = val;
                }

                Question.ResponseLoaded = true;

                // Keeps the previous detail id when the incoming response has none.
                if (response.SurveyResponseDetailId > 0)
                {
                    ResponseDetailId = response.SurveyResponseDetailId;
                }
            }
        }

        /// <summary>
        /// Example: with a baseline of 5, selecting 5 gives false and selecting 7 gives true. With
        /// nothing selected, the result is true only if the baseline was non-zero.
        /// </summary>
        public bool IsAnswerChanged()
        {
            if (HasSelectedCategory())
            {
                return !(_selectedCategories[0].Id == _initialValue);
            }
            else
            {
                return _initialValue != 0;
            }
        }

        protected override void PreInitialise()
        {
            // An exact type match, so subclasses of SurveyQuestion take the descriptor path
            // instead.
            if (DataSource.GetType() == typeof(SurveyQuestion))
            {
                SurveyQuestion q = ((SurveyQuestion)DataSource);
                Question = q;
                CategoryType = q.CategorisationTypeId;
                IsRequired = Question.IsRequired;
                LoadChecklistQuestionResponse();
                return;
            }

            // Single is the default when the mode binding is absent or fails to parse.
            CategoryMode = Categorisation.Mode.Single;
            try
            {
                int categoryType;
                // A failed parse leaves categoryType at 0.
                int.TryParse(Descriptor.GetBinding(ViewDescriptor.BindingType.CategoryTypeId).Element, out categoryType);
                CategoryType = categoryType;
                ViewDescriptor.Binding categoryMode = Descriptor.GetBinding(ViewDescriptor.BindingType.CategoryMode);
                if (categoryMode != null && categoryMode.Element != null && categoryMode.ViewTransform != null)
                {
                    string modeString = categoryMode.Element;
                    // Parsing ignores case. An unknown name throws before the assignment, which is
                    // logged below and leaves the mode as Single.
                    CategoryMode = (Categorisation.Mode) System.Enum.Parse(typeof(Categorisation.Mode), modeString, true);
                }

            }
            catch (Exception e)
            {
                Services.Log.Error("CategoryPickerViewElementBehaviour", "Error in PreInitialise: " + e);
            }

        }

        public override bool ShouldShow()
        {
            return true;
        }

        /// <summary>
        /// Single mode clears the current selection first, so 0 means "clear". In multiple mode, 0
        /// is a no-op. An id not found in the cache adds nothing.
        /// </summary>
        public void SelectCategory(int categoryId)
        {
            if (_selectedCategories == null)
            {
                _selectedCategories = new List<Category>();
            }

            if (CategoryMode == Categorisation.Mode.Single)
            {
                _selectedCategories.Clear();
            }

            if (categoryId == 0)
            {
                return;
            }

            CategorisationItem item = Services.CategorisationItems.FirstOrDefault(r => r.Id == categoryId);
            if (item != null)
            {
                Category category = Category.CreateCategory(item, Services.CategorisationItems);
                _selectedCategories.Add(category);
           }
        }

        public void ClearCategories()
        {
            if (_selectedCategories == null)
            {
                _selectedCategories = new List<Category>();
            }

            _selectedCategories.Clear();
        }

        public bool HasSelectedCategory()
        {
            return _selectedCategories != null && _selectedCategories.Count > 0;
        }

        public string GetCategoryText()
        {
            if (_selectedCategories != null && _selectedCategories.Count > 0)
            {
                // Joins the categories' string forms with commas.
                return String.Join(", ", _selectedCategories);
            }
            return "[Select A Category]";
        }

        public override void Save(ISaver saver)
        {
            base.Save(saver);
            saver.PutInt("InitialValue", _initialValue);
            saver.PutSerializable("SelectedCategories", SelectedCategories);
            saver.PutInt("CategoryType", CategoryType);
            saver.PutInt("CategoryMode", (int)CategoryMode);
            saver.PutSerializable("LoadedResponses", LoadedResponses);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            _initialValue = loader.GetInt("InitialValue");
            SelectedCategories = loader.GetSerializable<List<Category>>("SelectedCategories");
            CategoryType = loader.GetInt("CategoryType");
            CategoryMode = (Categorisation.Mode) loader.GetInt("CategoryMode");
            _loadedResponses = loader.GetSerializable<List<SurveyResponse>>("LoadedResponses");
        }

        /// <summary>
        /// CategoryType and CategoryMode are kept, because they come from the descriptor or
        /// question rather than from user input.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            _initialValue = 0;
            SelectedCategories = new List<Category>();
            _loadedResponses = new List<SurveyResponse>();
        }
    }
}
