/*
 * Models a survey definition as an object graph in which a SurveyType owns SurveySections, each
 * section owns SurveyQuestions and each question owns SurveyOptions, while SurveyLink records how
 * a type is attached to a workflow and nature and how it is displayed. Each class has two
 * builders: FromDbRow reads a DataRowMobile and receives its already-built children, then points
 * them back at the new parent; FromLocalDbRow maps a local database class and leaves the children
 * empty. For local data, LoadSections, LoadQuestions and LoadOptions then fill the graph from the
 * top down, and each parent reference must be set before its children load. IsReference on the
 * data contracts makes the serializer keep shared references, so the parent and child cycles can
 * be serialized. SurveyQuestion acts as an IDataSource, serving view bindings from its own row,
 * its options' rows and its type's row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Central.Mobile.Main.Database;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Ui.Checklists
{
    /// <summary>
    /// Ties a survey type to a workflow and nature and holds its display settings. Type is a public
    /// field rather than a property, and it is still serialized because it carries DataMember.
    /// </summary>
    [DataContract(IsReference = true)]
    public class SurveyLink
    {
        /// <summary>
        /// Stored as text in DisplayOccuranceStr through the Response property: NewEachTime is
        /// "always" and Retain is "once".
        /// </summary>
        public enum ResponseType
        {
            NewEachTime = 0,
            Retain = 1,
        }

        [DataMember] public string Id { get; set; }

        [DataMember] public string WorkflowId { get; set; }

        [DataMember] public int NatureId { get; set; }

        [DataMember] public bool Required { get; set; }

        [DataMember] public string DisplayForm { get; set; }

        [DataMember] public string DisplayTab { get; set; }

        [DataMember] public string DisplayTabStatus { get; set; }

        [DataMember] public int DisplayOrder { get; set; }

        [DataMember] public string DisplayOccuranceStr { get; set; }

        [DataMember] public bool DisplayMobile { get; set; }

        [DataMember] public bool DisplayDesktop { get; set; }

        [DataMember] public bool ReadOnly { get; set; }

        [DataMember] public int TaskNatureId { get; set; }

        [DataMember] public bool ApplySubcategories { get; set; }

        [DataMember] public bool TaskNatureApplySubcategories { get; set; }

        [DataMember] public int SurveyTypeId { get; set; }

        [DataMember] public SurveyType Type;

        /// <summary>
        /// Maps the stored string to the enum and back. When getting, any other string, including
        /// null, logs an error and is treated as NewEachTime. When setting an undefined enum value,
        /// such as (ResponseType)5, an error is logged and DisplayOccuranceStr keeps its old text.
        /// </summary>
        public ResponseType Response
        {
            get
            {
                if (DisplayOccuranceStr == "always")
                {
                    return ResponseType.NewEachTime;
                }
                else if (DisplayOccuranceStr == "once")
                {
                    return ResponseType.Retain;
                }
                else
                {
                    Services.Log.Error("SurveyType", "Unrecognised display occurance.");
                    return ResponseType.NewEachTime;
                }
            }
            set
            {
                if (value == ResponseType.NewEachTime)
                {
                    DisplayOccuranceStr = "always";
                }
                else if (value == ResponseType.Retain)
                {
                    DisplayOccuranceStr = "once";
                }
                else
                {
                    Services.Log.Error("SurveyType", "Unrecognised display occurance.");
                }
            }
        }

        /// <summary>
        /// Copies a local link row. SurveyTypeId comes from the given type when there is one and
        /// from the row otherwise. For example, a type with Id 7 and a row with SurveyTypeId 3 give
        /// 7, and a null type gives 3.
        /// </summary>
        public static SurveyLink FromDbClass(Database.DbClasses.SurveyLink from, SurveyType type)
        {
            return new SurveyLink
            {
                Id = from.Id,
                WorkflowId = from.WorkflowId,
                NatureId = from.NatureId,
                Required = from.Required,
                DisplayForm = from.DisplayForm,
                DisplayTab = from.DisplayTab,
                DisplayTabStatus = from.DisplayTabStatus,
                DisplayOrder = from.DisplayOrder,
                DisplayOccuranceStr = from.DisplayOccurance,
                DisplayMobile = from.DisplayMobile,
                DisplayDesktop = from.DisplayDesktop,
                ReadOnly = from.ReadOnly,
                TaskNatureId = from.TaskNatureId,
                ApplySubcategories = from.ApplySubcategories,
                TaskNatureApplySubcategories = from.TaskNatureApplySubcategories,
                Type = type,
                SurveyTypeId = type?.Id ?? from.SurveyTypeId,
            };
        }

        /// <summary>
        /// The integer id column is turned into the string Id. Every column is read with a direct
        /// cast, so a null or differently typed value throws. Type stays null here and only
        /// SurveyTypeId links the survey.
        /// </summary>
        public static SurveyLink FromDbRow(DataRowMobile fromRow)
        {
            return new SurveyLink
            {
                Id = ((int) fromRow["id"]).ToString(),
                WorkflowId = (string) fromRow["workflow_id"],
                NatureId = (int) fromRow["nature_id"],
                Required = (bool) fromRow["required"],
                DisplayForm = (string) fromRow["display_form"],
                DisplayTab = (string) fromRow["display_tab"],
                DisplayTabStatus = (string) fromRow["display_tab_status"],
                DisplayOrder = (int) fromRow["display_order"],
                DisplayOccuranceStr = (string) fromRow["display_occurance"],
                DisplayMobile = (bool) fromRow["display_mobile"],
                DisplayDesktop = (bool) fromRow["display_desktop"],
                ReadOnly = (bool) fromRow["read_only"],
                TaskNatureId = (int) fromRow["task_nature_id"],
                ApplySubcategories = (bool) fromRow["apply_subcategories"],
                TaskNatureApplySubcategories = (bool) fromRow["task_nature_apply_subcategories"],
                SurveyTypeId = (int) fromRow["survey_type_id"],
            };
        }
    }

    /// <summary>
    /// Root of the survey definition. Links starts empty in both builders and is filled elsewhere,
    /// if at all.
    /// </summary>
    [DataContract(IsReference = true)]
    public class SurveyType
    {
        [DataMember] public int Id { get; set; }

        [DataMember] public string Workflow { get; set; }

        [DataMember] public string Description { get; set; }

        [DataMember] public string Name { get; set; }

        [DataMember] public string IndexType { get; set; }

        [DataMember] public string HelpFile { get; set; }

        [DataMember] public bool IsSubSurvey { get; set; }

        [DataMember] public bool ShowFaLink { get; set; }

        [DataMember] public bool Editable { get; set; }

        [DataMember] public List<SurveySection> Sections { get; set; }

        [DataMember] public List<SurveyLink> Links { get; set; }

        /// <summary>
        /// Raw row kept so that SurveyQuestion.Lookup with table "type" can read its columns. It is
        /// set only by FromDbRow and is null for types built from the local database.
        /// </summary>
        public DataRowMobile Row;

        /// <summary>
        /// Replaces Sections with every local section row for this type, in the order the query
        /// returns them. Each section gets its Type before LoadQuestions runs, because
        /// LoadQuestions filters on Type.Id and would fail on a null Type.
        /// </summary>
        public void LoadSections(IDbConnection connection)
        {
            Sections = new List<SurveySection>();

            foreach (var sectionRow in connection.Table<Central.Mobile.Main.Database.DbClasses.SurveySection>()
                .Where(r => r.SurveyTypeId == Id))
            {
                var section = SurveySection.FromLocalDbRow(sectionRow);

                section.Type = this;

                section.LoadQuestions(connection);

                Sections.Add(section);
            }
        }

        /// <summary>
        /// The caller builds the sections first. This method then sets each section's Type to the
        /// new survey, so the sections list must not be null. Row keeps the source row for type
        /// lookups.
        /// </summary>
        public static SurveyType FromDbRow(DataRowMobile fromRow, List<SurveySection> sections)
        {
            var newSurvey = new SurveyType
            {
                Id = (int) fromRow["id"],
                Workflow = (string) fromRow["workflow"],
                Description = (string) fromRow["description"],
                Name = (string) fromRow["name"],
                IndexType = (string) fromRow["index_type"],
                HelpFile = (string) fromRow["help_file"],
                IsSubSurvey = (bool) fromRow["is_sub_survey"],
                ShowFaLink = (bool) fromRow["show_fa_link"],
                Editable = (bool) fromRow["editable"],
                Row = fromRow,
                Sections = sections,
                Links = new List<SurveyLink>()
            };

            foreach (var section in sections)
            {
                section.Type = newSurvey;
            }

            return newSurvey;
        }

        /// <summary>
        /// Returns a type with empty Sections and Links and a null Row. LoadSections must be called
        /// to fill the sections.
        /// </summary>
        public static SurveyType FromLocalDbRow(Database.DbClasses.SurveyType fromRow)
        {
            return new SurveyType
            {
                Id = fromRow.Id,
                Workflow = fromRow.Workflow,
                Description = fromRow.Description,
                Name = fromRow.Name,
                IndexType = fromRow.IndexType,
                HelpFile = fromRow.HelpFile,
                IsSubSurvey = fromRow.IsSubSurvey,
                ShowFaLink = fromRow.ShowFaLink,
                Editable = fromRow.Editable,
                Row = null,
                Sections = new List<SurveySection>(),
                Links = new List<SurveyLink>()
            };
        }
    }

    /// <summary>
    /// Holds one section of a survey. GetDataSource lets each of its questions act as the data
    /// source for a row.
    /// </summary>
    [DataContract(IsReference = true)]
    public class SurveySection : DataSourceSource
    {
        [DataMember] public int Id { get; set; }

        [DataMember] public string Name { get; set; }

        [DataMember] public string Description { get; set; }

        [DataMember] public int Number { get; set; }

        [DataMember] public SurveyType Type { get; set; }

        [DataMember] public List<SurveyQuestion> Questions { get; set; }

        [DataMember] public int ImageId { get; set; }

        /// <summary>
        /// A value above zero names another section, and this section shows that section's
        /// questions. Zero means the section uses its own Id.
        /// </summary>
        [DataMember] public int CloneId { get; set; }

        /// <summary>
        /// Rebuilds Questions from the local table, ordered by Number. For example, with CloneId 12
        /// and Id 5, the questions of section 12 in the same survey type are loaded, but each one's
        /// Section is set to this section. Type must be set first. Each question loads its options
        /// before it is added.
        /// </summary>
        public void LoadQuestions(IDbConnection connection)
        {
            Questions = new List<SurveyQuestion>();

            var sectionId = CloneId > 0 ? CloneId : Id;

            foreach (var questionRow in connection.Table<Central.Mobile.Main.Database.DbClasses.SurveyQuestion>().Where(
                    r => r.SurveyTypeId == Type.Id && r.SectionId == sectionId)
                .OrderBy(q => q.Number))
            {
                var question = SurveyQuestion.FromLocalDbRow(questionRow);

                question.LoadOptions(Type.Id, connection);

                question.Section = this;

                Questions.Add(question);
            }
        }

        /// <summary>
        /// image_id and clone_id are read as nullable ints, so a null column becomes 0. The other
        /// columns must hold values of the cast type. The passed questions are pointed back at the
        /// new section, but Type is left for SurveyType.FromDbRow to set.
        /// </summary>
        public static SurveySection FromDbRow(DataRowMobile fromRow, List<SurveyQuestion> questions)
        {
            var newSection = new SurveySection
            {
                Id = (int) fromRow["id"],
                Number = (int) fromRow["number"],
                Description = (string) fromRow["description"],
                Name = (string) fromRow["name"],
                ImageId = (int?) fromRow["image_id"] ?? 0,
                CloneId = (int?) fromRow["clone_id"] ?? 0,
                Questions = questions
            };

            foreach (var question in questions)
            {
                question.Section = newSection;
            }

            return newSection;
        }

        /// <summary>
        /// Questions and Type stay null here. SurveyType.LoadSections sets Type and then calls
        /// LoadQuestions.
        /// </summary>
        public static SurveySection FromLocalDbRow(Database.DbClasses.SurveySection fromRow)
        {
            return new SurveySection
            {
                Id = fromRow.Id,
                Number = fromRow.Number,
                Description = fromRow.Description,
                Name = fromRow.Name,
                ImageId = fromRow.ImageId,
                CloneId = fromRow.CloneId
            };
        }

        /// <summary>
        /// The row argument is matched against question Ids, not list positions. It returns null
        /// when no question has that Id.
        /// </summary>
        public override IDataSource GetDataSource(int row)
        {
            return Questions.FirstOrDefault(r => r.Id == row);
        }
    }

    /// <summary>
    /// One selectable answer to a question, with two sets of recommendation, cost and price values.
    /// </summary>
    [DataContract(IsReference = true)]
    public class SurveyOption
    {
        [DataMember] public int SurveyTypeId { get; set; }

        [DataMember] public int SurveyQuestionId { get; set; }

        [DataMember] public int Id { get; set; }

        [DataMember] public string Text { get; set; }

        [DataMember] public bool IsDefault { get; set; }

        [DataMember] public string TextValue { get; set; }

        [DataMember] public string HighlightColour { get; set; }

        [DataMember] public string Recommendation1 { get; set; }

        [DataMember] public double Cost1 { get; set; }

        [DataMember] public double Price1 { get; set; }

        [DataMember] public string Recommendation2 { get; set; }

        [DataMember] public double Cost2 { get; set; }

        [DataMember] public double Price2 { get; set; }

        [DataMember] public int DisplayOrder { get; set; }

        /// <summary>
        /// Source row read by SurveyQuestion.GetValueList and by Lookup for table "option". Only
        /// FromDbRow sets it, so options from the local database have a null Row.
        /// </summary>
        public DataRowMobile Row { get; set; }

        public static SurveyOption FromDbRow(DataRowMobile fromRow)
        {
            var newOption = new SurveyOption
            {
                SurveyTypeId = (int) fromRow["survey_type_id"],
                SurveyQuestionId = (int) fromRow["survey_question_id"],
                Id = (int) fromRow["id"],
                Text = (string) fromRow["text"],
                IsDefault = (bool) fromRow["is_default"],
                TextValue = (string) fromRow["text_value"],
                HighlightColour = (string) fromRow["highlight_colour"],
                Recommendation1 = (string) fromRow["recommendation1"],
                Cost1 = (double) fromRow["cost1"],
                Price1 = (double) fromRow["price1"],
                Recommendation2 = (string) fromRow["recommendation2"],
                Cost2 = (double) fromRow["cost2"],
                Price2 = (double) fromRow["price2"],
            };

            // A null display_order falls back to the option's Id, so unordered options sort by Id.
            newOption.DisplayOrder = (int) (fromRow["display_order"] ?? newOption.Id);

            newOption.Row = fromRow;

            return newOption;
        }

        /// <summary>
        /// Maps a local option row. QuestionId becomes SurveyQuestionId. A DisplayOrder of 0 is
        /// treated as unset and replaced by the Id, so Id 42 with DisplayOrder 0 gives 42.
        /// </summary>
        public static SurveyOption FromLocalDbRow(Database.DbClasses.SurveyOption fromRow)
        {
            return new SurveyOption
            {
                SurveyTypeId = fromRow.SurveyTypeId,
                SurveyQuestionId = fromRow.QuestionId,
                Id = fromRow.Id,
                Text = fromRow.Text,
                IsDefault = fromRow.IsDefault,
                TextValue = fromRow.TextValue,
                HighlightColour = fromRow.HighlightColour,
                Recommendation1 = fromRow.Recommendation1,
                Cost1 = fromRow.Cost1,
                Price1 = fromRow.Price1,
                Recommendation2 = fromRow.Recommendation2,
                Cost2 = fromRow.Cost2,
                Price2 = fromRow.Price2,
                DisplayOrder = fromRow.DisplayOrder == 0 ? fromRow.Id : fromRow.DisplayOrder,
            };
        }
    }

    /// <summary>
    /// One question in a section. It serves view bindings from DataRow, from its options' rows and
    /// from its section's type row.
    /// </summary>
    [DataContract(IsReference = true)]
    public class SurveyQuestion : IDataSource
    {
        [DataMember] public int Id { get; set; }

        [DataMember] public string Question { get; set; }

        [DataMember] public string ResponseType { get; set; }

        [DataMember] public bool IsRequired { get; set; }

        [DataMember] public int Number { get; set; }

        [DataMember] public int CategorisationTypeId { get; set; }

        [DataMember] public string IndexTableName { get; set; }

        [DataMember] public string IndexFieldName { get; set; }

        [DataMember] public string IndexFieldType { get; set; }

        [DataMember] public string IndexRefField { get; set; }

        [DataMember] public bool IndexUseWorkflowAlsoAsKey { get; set; }

        [DataMember] public string IndexWorkflowField { get; set; }

        [DataMember] public int IndexAuditedFieldNameId { get; set; }

        [DataMember] public string Tip { get; set; }

        [DataMember] public int AttachmentTypeId { get; set; }

        [DataMember] public string GroupName { get; set; }

        [DataMember] public bool GroupHighlight { get; set; }

        [DataMember] public int GroupValidOptionId { get; set; }

        [DataMember] public string WordMappingText { get; set; }

        [DataMember] public bool UseTokenDisplayName { get; set; }

        [DataMember] public long ConditionalGroupId { get; set; }

        [DataMember] public SurveySection Section { get; set; }

        [DataMember] public List<SurveyOption> Options { get; set; }

        /// <summary>
        /// Has no DataMember, so it is not part of the serialized contract.
        /// </summary>
        public bool ResponseLoaded { get; set; }

        /// <summary>
        /// Compared in Equals, so the same question with different values here counts as different.
        /// </summary>
        [DataMember] public int AssetInspectionRef { get; set; }

        /// <summary>
        /// Source row for bindings and for lookups with a null table name. Only FromDbRow sets it.
        /// </summary>
        private DataRowMobile DataRow { get; set; }

        /// <summary>
        /// The four public accessors differ only in whether the binding's view transform is
        /// applied. The lists give one value per option.
        /// </summary>
        public object GetValue(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType)
        {
            return GetValue(descriptor, valueType, true);
        }

        public object GetUntransformedValue(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType)
        {
            return GetValue(descriptor, valueType, false);
        }

        public List<object> GetValueList(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType)
        {
            return GetValueList(descriptor, valueType, true);
        }

        public List<object> GetUntransformedValueList(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType)
        {
            return GetValueList(descriptor, valueType, false);
        }

        /// <summary>
        /// Table names are matched without regard to case. A null name means the question itself
        /// and "type" means its survey type, and each counts as one row. "option" counts the
        /// options. Any other name throws.
        /// </summary>
        public int GetRowCount(string tableName)
        {
            if (tableName == null)
            {
                return 1;
            }
            else if (tableName.ToLower() == "option")
            {
                return Options.Count;
            }
            else if (tableName.ToLower() == "type")
            {
                return 1;
            }
            else
            {
                throw new Exception("Invalid Table Name");
            }
        }

        /// <summary>
        /// row is used only for "option", where it is a position in Options. The stored value is
        /// cast straight to T, so a value of a different type throws.
        /// </summary>
        public T Lookup<T>(string tableName, string columnName, int row)
        {
            if (tableName == null)
            {
                return (T) DataRow[columnName];
            }
            else if (tableName.ToLower() == "option")
            {
                return (T) Options[row].Row[columnName];
            }
            else if (tableName.ToLower() == "type")
            {
                return (T) Section.Type.Row[columnName];
            }
            else
            {
                throw new Exception("Invalid Table Name");
            }
        }

        /// <summary>
        /// LoadQuestions passes its Type.Id as surveyTypeId. Options keep the order the query
        /// returns them in, and no DisplayOrder sort is applied here.
        /// </summary>
        public void LoadOptions(int surveyTypeId, IDbConnection connection)
        {
            Options = new List<SurveyOption>();

            foreach (var optionRow in connection.Table<Central.Mobile.Main.Database.DbClasses.SurveyOption>()
                .Where(r => r.SurveyTypeId == surveyTypeId && r.QuestionId == Id))
            {
                Options.Add(SurveyOption.FromLocalDbRow(optionRow));
            }
        }

        /// <summary>
        /// The numeric and flag columns fall back to 0 or false when null, while the strings stay
        /// null. The caller can pass every option of the survey, because only options whose
        /// SurveyQuestionId matches this Id are kept. For example, options for questions 3 and 4
        /// leave question 3 with its own options only. conditional_group_id goes through
        /// Convert.ToInt64, so an int or long column both work.
        /// </summary>
        public static SurveyQuestion FromDbRow(DataRowMobile fromRow, List<SurveyOption> options)
        {
            var newQuestion = new SurveyQuestion
            {
                Id = (int) (fromRow["id"] ?? 0),
                Question = (string) fromRow["question"],
                ResponseType = (string) fromRow["response_type"],
                IsRequired = (bool) (fromRow["is_required"] ?? false),
                Number = (int) (fromRow["number"] ?? 0),
                CategorisationTypeId = (int) (fromRow["categorisation_type_id"] ?? 0),
                IndexTableName = (string) fromRow["index_table_name"],
                IndexFieldName = (string) fromRow["index_field_name"],
                IndexFieldType = (string) fromRow["index_field_type"],
                IndexRefField = (string) fromRow["index_ref_field"],
                IndexUseWorkflowAlsoAsKey = (bool) (fromRow["index_use_workflow_also_as_key"] ?? false),
                IndexWorkflowField = (string) fromRow["index_workflow_field"],
                IndexAuditedFieldNameId = (int) (fromRow["index_audited_field_name_id"] ?? 0),
                Tip = (string) fromRow["tip"],
                AttachmentTypeId = (int) (fromRow["attachment_type_id"] ?? 0),
                GroupName = (string) fromRow["group_name"],
                GroupHighlight = (bool) (fromRow["group_highlight"] ?? false),
                GroupValidOptionId = (int) (fromRow["group_valid_option_id"] ?? 0),
                WordMappingText = (string) fromRow["word_mapping_text"],
                UseTokenDisplayName = (bool) (fromRow["use_token_display_name"] ?? false),
                ConditionalGroupId = Convert.ToInt64(fromRow["conditional_group_id"] ?? 0),
                Options = new List<SurveyOption>()
            };

            foreach (var option in options)
            {
                if (option.SurveyQuestionId == newQuestion.Id)
                {
                    newQuestion.Options.Add(option);
                }
            }

            newQuestion.DataRow = fromRow;

            return newQuestion;
        }

        /// <summary>
        /// ConditionalGroupId is text in the local row. Null becomes 0 and non-numeric text makes
        /// long.Parse throw. Options stays empty until LoadOptions is called.
        /// </summary>
        public static SurveyQuestion FromLocalDbRow(Database.DbClasses.SurveyQuestion fromRow)
        {
            return new SurveyQuestion
            {
                Id = fromRow.Id,
                Question = fromRow.Question,
                ResponseType = fromRow.ResponseType,
                IsRequired = fromRow.IsRequired,
                Number = fromRow.Number,
                CategorisationTypeId = fromRow.CategorisationTypeId,
                IndexTableName = fromRow.IndexTableName,
                IndexFieldName = fromRow.IndexFieldName,
                IndexFieldType = fromRow.IndexFieldType,
                IndexRefField = fromRow.IndexRefField,
                IndexUseWorkflowAlsoAsKey = fromRow.IndexUseWorkflowAlsoAsKey,
                IndexWorkflowField = fromRow.IndexWorkflowField,
                IndexAuditedFieldNameId = fromRow.IndexAuditedFieldNameId,
                Tip = fromRow.Tip,
                AttachmentTypeId = fromRow.AttachmentTypeId,
                GroupName = fromRow.GroupName,
                GroupHighlight = fromRow.GroupHighlight,
                GroupValidOptionId = fromRow.GroupValidOptionId,
                WordMappingText = fromRow.WordMappingText,
                UseTokenDisplayName = fromRow.UseTokenDisplayName,
                ConditionalGroupId = long.Parse(fromRow.ConditionalGroupId ?? "0"),
                Options = new List<SurveyOption>()
            };
        }

        /// <summary>
        /// Two questions are equal when their Id, section Id, survey type Id and AssetInspectionRef
        /// all match.
        /// </summary>
        public override bool Equals(object obj)
        {
            // The other question must have a section with a type. Without one the result is false
            // even when an object is compared with itself.
            if (!(obj is SurveyQuestion other) || other.Section?.Type == null)
            {
                return false;
            }

            if (Id == other.Id
                && Section?.Id == other.Section?.Id
                && Section?.Type?.Id == other.Section?.Type?.Id
                && AssetInspectionRef == other.AssetInspectionRef)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reads DataRow at the element named by the binding for valueType. It then optionally
        /// passes the value through that binding's view transform.
        /// </summary>
        public object GetValue(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType, bool transform)
        {
            var rawVal = DataRow[descriptor.Bindings[valueType].Element];
            return TransformData(rawVal, descriptor.Bindings[valueType].ViewTransform, transform);
        }

        /// <summary>
        /// Builds one entry per option, in Options order, by reading each option's Row with the
        /// same binding element and transform.
        /// </summary>
        List<object> GetValueList(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType, bool transform)
        {
            var list = new List<object>();
            foreach (var option in this.Options)
            {
                var rawVal = option.Row[descriptor.Bindings[valueType].Element];
                list.Add(TransformData(rawVal, descriptor.Bindings[valueType].ViewTransform, transform));
            }

            return list;
        }

        /// <summary>
        /// When transform is false, the raw value is returned untouched. A null input stays null
        /// without looking up a transform.
        /// </summary>
        object TransformData(object input, string viewTransform, bool transform)
        {
            if (!transform)
            {
                return input;
            }

            if (input == null)
            {
                return null;
            }

            // The transform is found by the name stored in the binding. ConvertTo is called with
            // null as its second argument.
            var viewTransf = ViewTransformUtil.GetTransform(viewTransform);

            var output = viewTransf.ConvertTo(input, null);

            // Transforms that must return strings give trimmed text. For example, an output of "
            // 12 " becomes "12", and a null output stays null instead of throwing.
            if (viewTransf.EnforceStringReturn())
            {
                if (output == null)
                {
                    return null;
                }

                return output.ToString().Trim();
            }

            return output;
        }
    }
}
