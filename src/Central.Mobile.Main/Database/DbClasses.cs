/*
 * Defines the row classes for the app's local SQLite store, one nested class per table, mapped by
 * sqlite-net's Table and Column attributes. A property without a Column attribute keeps its own
 * name as the column name. Preserve keeps each class and its accessors through Xamarin linking,
 * because sqlite-net reaches them only by reflection. Some tables also have a string constant that
 * repeats the Table name for code that names the table as text. Most classes are plain property
 * bags. WorkflowOrderOption adds by-name field access described by FieldDescriptor, and
 * LockingPeriodGroup parses its stored lock date.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms.Internals;
using SQLite;

namespace Central.Mobile.Main.Database
{
    /// <summary>
    /// Holds no state of its own: only constants and nested types, so row types are referred to as
    /// DbClasses.State, DbClasses.SurveyType and so on.
    /// </summary>
    public class DbClasses
    {
        /// <summary>
        /// Must stay equal to the string in the Table attribute below; if one changes without the
        /// other, text built from the constant names a different table than the one sqlite-net
        /// maps.
        /// </summary>
        public const string StateTableName = "state";
        [Preserve]
        [Table("state")]
        public class State
        {
            /// <summary>
            /// There is no AutoIncrement here, so the caller supplies Id, and inserting a second
            /// row with the same id breaks the primary key.
            /// </summary>
            [PrimaryKey, NotNull]
            [Column("id")]
            public int Id { get; set; }

            [Column("name")]
            public string Name { get; set; }

            [Column("country_id")]
            public int CountryId { get; set; }

            [Column("system_time_zone_id")]
            public string SystemTimeZoneId { get; set; }                 
        }

        /// <summary>
        /// Same pairing rule as the other constants: the value matches the Table attribute of
        /// CustomViewRow.
        /// </summary>
        public const string CustomViewRowTableName = "custom_view";
        [Preserve]
        [Table("custom_view")]
        public class CustomViewRow
        {
            /// <summary>
            /// With AutoIncrement, SQLite picks the id, and sqlite-net writes the generated value
            /// back into Id after Insert, so an object inserted with Id 0 holds its real id
            /// afterwards. Unique adds nothing the primary key does not already enforce.
            /// </summary>
            [PrimaryKey, AutoIncrement, NotNull, Unique]
            public int Id { get; set; }

            /// <summary>
            /// There is no Column attribute, so the column is named Context; NotNull makes an
            /// insert with a null Context fail.
            /// </summary>
            [NotNull]
            public string Context { get; set; }

            [Column("element_view_id")]
            public int ElementViewId { get; set; }

            /// <summary>
            /// MaxLength only shapes the declared varchar(50) type when the table is created;
            /// SQLite does not enforce the length, so longer text is stored whole.
            /// </summary>
            [MaxLength(50)]
            public string Workflow { get; set; }

            /// <summary>
            /// The column takes the property name Order, which is an SQL keyword, so hand-written
            /// SQL must quote it.
            /// </summary>
            public int Order { get; set; }

            [MaxLength(50)]
            public string Name { get; set; }
            
            [Column("form_id"), MaxLength(50)]
            public string FormId { get; set; }
        }

        public const string CustomViewBindingTableName = "custom_view_binding";
        [Preserve]
        [Table("custom_view_binding")]
        public class CustomViewBinding
        {
            /// <summary>
            /// Id maps to custom_view_id and is not a key, so any number of bindings can share one
            /// custom view id; NotNull only rules out a null in that column.
            /// </summary>
            [Column("custom_view_id"), NotNull]
            public int Id { get; set; }

            public string Type { get; set; }

            /// <summary>
            /// SQLite matches column names case-insensitively, so SQL may refer to this column as
            /// binding_element as well.
            /// </summary>
            [Column("Binding_element")]
            public string BindingElement { get; set; }

            [Column("view_transform")]
            public string ViewTransform { get; set; }
        }

        public const string WorkflowPrefixTableName = "workflow_prefix";
        [Preserve]
        [Table("workflow_prefix")]
        public class WorkflowPrefix
        {
            /// <summary>
            /// The workflow id is the key, so each workflow has at most one prefix row; a second
            /// insert for the same id fails unless it replaces the first.
            /// </summary>
            [PrimaryKey, NotNull, Unique]
            public string WorkflowId { get; set; }
            public string Prefix { get; set; }
        }

        /// <summary>
        /// The constant's name is plural, but its value is the same table name as the Table
        /// attribute on WorkflowOrderOption.
        /// </summary>
        public const string WorkflowOrderOptionsTableName = "workflow_order_option";
        /// <summary>
        /// No key is declared, so rows are told apart only by their values. Besides the plain
        /// properties, the class exposes its fields by property name: GetFields lists each name
        /// with its type, and the Get/Set pairs read or write the field with that name.
        /// </summary>
        [Preserve]
        [Table("workflow_order_option")]
        public class WorkflowOrderOption
        {
            public string WorkflowId { get; set; }
            public string Name { get; set; }
            public string Column { get; set; }
            /// <summary>
            /// Desc and IsDefault are ints rather than bools, so the by-name accessors reach them
            /// through GetInt and SetInt.
            /// </summary>
            public int Desc { get; set; }
            [Column("is_default")]
            public int IsDefault { get; set; }
            [Column("view_transform_sort")]
            public string ViewTransformSort { get; set; }
            [Column("view_transform_major")]
            public string ViewTransformMajor { get; set; }
            [Column("view_transform_minor")]
            public string ViewTransformMinor { get; set; }

            /// <summary>
            /// The column is View_Column, but the by-name accessors below use the property name
            /// ViewColumn, never the column name.
            /// </summary>
            [Column("View_Column")]
            public string ViewColumn { get; set; }

            /// <summary>
            /// Builds a new list on every call, with nine entries in declaration order. Each
            /// entry's Type says which accessor pair handles it: typeof(int) means GetInt/SetInt
            /// and typeof(string) means GetString/SetString. A field added to the class needs an
            /// entry here and a case in the matching switch; otherwise callers either never see it
            /// or get the exception.
            /// </summary>
            public List<FieldDescriptor> GetFields()
            {
                return new List<FieldDescriptor>
                {
                    new FieldDescriptor(nameof(WorkflowId), typeof(string)),
                    new FieldDescriptor(nameof(Name), typeof(string)),
                    new FieldDescriptor(nameof(Column), typeof(string)),
                    new FieldDescriptor(nameof(Desc), typeof(int)),
                    new FieldDescriptor(nameof(IsDefault), typeof(int)),
                    new FieldDescriptor(nameof(ViewTransformSort), typeof(string)),
                    new FieldDescriptor(nameof(ViewTransformMajor), typeof(string)),
                    new FieldDescriptor(nameof(ViewTransformMinor), typeof(string)),
                    new FieldDescriptor(nameof(ViewColumn), typeof(string)),
                };
            }

            /// <summary>
            /// Shared body of GetInt and SetInt. When assign is true it stores value first; in both
            /// cases it then returns the field, so a write also yields the new value. Matching is
            /// exact and case-sensitive on the property name: InteractInt(false, "Desc", 0) returns
            /// Desc, while "desc" or the string field "Name" falls through to the exception.
            /// </summary>
            private int InteractInt(bool assign, string name, int value)
            {
                switch (name)
                {
                    case nameof(Desc):
                        if (assign) Desc = value;
                        return Desc;
                    case nameof(IsDefault):
                        if (assign) IsDefault = value;
                        return IsDefault;
                }
                // Any name missing from the switch throws a plain Exception that carries the name,
                // for reads and writes alike.
                throw new Exception("Can't find field:" + name);
            }

            /// <summary>
            /// Same pattern as InteractInt, for the seven string fields; value is ignored when
            /// assign is false, and assigning null stores null.
            /// </summary>
            private string InteractString(bool assign, string name, string value)
            {
                switch (name)
                {
                    case nameof(WorkflowId):
                        if (assign) WorkflowId = value;
                        return WorkflowId;
                    case nameof(Name):
                        if (assign) Name = value;
                        return Name;
                    case nameof(Column):
                        if (assign) Column = value;
                        return Column;
                    case nameof(ViewTransformSort):
                        if (assign) ViewTransformSort = value;
                        return ViewTransformSort;
                    case nameof(ViewTransformMajor):
                        if (assign) ViewTransformMajor = value;
                        return ViewTransformMajor;
                    case nameof(ViewTransformMinor):
                        if (assign) ViewTransformMinor = value;
                        return ViewTransformMinor;
                    case nameof(ViewColumn):
                        if (assign) ViewColumn = value;
                        return ViewColumn;
                }
                throw new Exception("Can't find field:" + name);
            }
            /// <summary>
            /// The 0 passed in is never stored, because assign is false.
            /// </summary>
            public int GetInt(string name) => InteractInt(false, name, 0);
            /// <summary>
            /// The returned value is discarded. An unknown name throws before any assignment, so
            /// the object is left unchanged.
            /// </summary>
            public void SetInt(string name, int value) => InteractInt(true, name, value);
            /// <summary>
            /// The null passed in is never stored, because assign is false.
            /// </summary>
            public string GetString(string name) => InteractString(false, name, null);
            public void SetString(string name, string value) => InteractString(true, name, value);
        }

        /// <summary>
        /// Immutable pair of a property name and a CLR type, set once in the constructor. A
        /// default(FieldDescriptor) has both values null, so only descriptors built through the
        /// constructor, as GetFields does, carry data.
        /// </summary>
        public struct FieldDescriptor
        {
            public FieldDescriptor(string name, Type type)
            {
                Name = name;
                Type = type;
            }

            public string Name { get; }
            public Type Type { get; }
        }

        /// <summary>
        /// Same pairing rule: the value matches the Table attribute of TableModifiedStatus.
        /// </summary>
        public const string TableModifiedTableName = "table_modified_status";
        [Preserve]
        [Table("table_modified_status")]
        public class TableModifiedStatus
        {
            /// <summary>
            /// The table name is the key, so there is one status row per table, and a second insert
            /// for the same name fails unless it replaces the first.
            /// </summary>
            [Column("table_name")]
            [PrimaryKey]
            public string TableName { get; set; }

            [Column("last_modified")]
            public long LastModified { get; set; }
        }

        /// <summary>
        /// Same pairing rule: the value matches the Table attribute of GlobalConfig.
        /// </summary>
        public const string GlobalConfigTableName = "global_config";
        [Preserve]
        [Table("global_config")]
        public class GlobalConfig
        {
            /// <summary>
            /// The setting name is the key, so each name has exactly one row. Value is free text
            /// that callers convert to whatever type they need.
            /// </summary>
            [Column("name"), PrimaryKey]
            public string Name { get; set; }

            [Column("value")]
            public string Value { get; set; }
        }

        /// <summary>
        /// This is only a name constant; no class in this container carries Table("servers").
        /// </summary>
        public const string ServersTableName = "servers";

        /// <summary>
        /// Has no name constant and no key, so duplicate rows are not refused, and sqlite-net's
        /// Update and Delete of a single object, which match on the primary key, cannot be used for
        /// it.
        /// </summary>
        [Preserve]
        [Table("workflow_place_sort_order")]
        public class WorkflowPlaceSortOrder
        {
            [Column("sort_workflow"), MaxLength(50)]
            public string SortWorkflow { get; set; }

            [Column("sort_place_id"), MaxLength(100)]
            public string SortPlaceId { get; set; }

            [Column("sort_place_display_name")]
            public string SortPlaceDisplayName { get; set; }

            [Column("sort_order")]
            public int SortOrder { get; set; }

            [Column("sort_workflow_display_name")]
            public string SortWorkflowDisplayName { get; set; }

            /// <summary>
            /// sqlite-net stores bool columns as integers 0 or 1. InitialPlace below is a plain
            /// int, so it can hold values other than 0 and 1.
            /// </summary>
            [Column("hidden")]
            public bool Hidden { get; set; }
            
            [Column("owner")]
            public string Owner { get; set; }

            [Column("colour")]
            public int Colour { get; set; }

            [Column("is_initial_place")]
            public int InitialPlace { get; set; }
        }

        [Preserve]
        [Table("TempFile")]
        public class TempFile
        {
            /// <summary>
            /// The caller supplies this text key; Filename cannot be null.
            /// </summary>
            [Column("id"), NotNull, PrimaryKey]
            public string Id { get; set; }

            [Column("filename"), NotNull]
            public string Filename { get; set; }

            [Column("time_added")]
            public long TimeAdded { get; set; }
        }

        [Preserve]
        [Table("survey_link")]
        public class SurveyLink
        {
            /// <summary>
            /// The caller supplies this text key. The int id fields default to 0 on a new object,
            /// so an id left unset is written as 0, not NULL.
            /// </summary>
            [Column("id"), PrimaryKey]
            public string Id { get; set; }

            [Column("workflow_id")]
            public string WorkflowId { get; set; }

            [Column("nature_id")]
            public int NatureId { get; set; }

            [Column("survey_type_id")]
            public int SurveyTypeId { get; set; }

            [Column("required")]
            public bool Required { get; set; }

            [Column("display_form")]
            public string DisplayForm { get; set; }

            [Column("display_tab")]
            public string DisplayTab { get; set; }

            [Column("display_tab_status")]
            public string DisplayTabStatus { get; set; }

            [Column("display_order")]
            public int DisplayOrder { get; set; }

            [Column("display_occurance")]
            public string DisplayOccurance { get; set; }

            [Column("display_mobile")]
            public bool DisplayMobile { get; set; }

            [Column("display_desktop")]
            public bool DisplayDesktop { get; set; }

            [Column("read_only")]
            public bool ReadOnly { get; set; }

            [Column("task_nature_id")]
            public int TaskNatureId { get; set; }

            [Column("apply_subcategories")]
            public bool ApplySubcategories { get; set; }

            [Column("task_nature_apply_subcategories")]
            public bool TaskNatureApplySubcategories { get; set; }
        }

        [Preserve]
        [Table("survey_type")]
        public class SurveyType
        {
            /// <summary>
            /// The caller supplies this key. Other survey tables point back to it through their
            /// survey_type_id columns, and no declared constraint enforces that link.
            /// </summary>
            [Column("id"), NotNull, PrimaryKey]
            public int Id { get; set; }

            /// <summary>
            /// NotNull makes an insert with a null workflow fail.
            /// </summary>
            [Column("workflow"), NotNull]
            public string Workflow { get; set; }

            [Column("description")]
            public string Description { get; set; }

            [Column("name")]
            public string Name { get; set; }

            [Column("index_type")]
            public string IndexType { get; set; }

            [Column("help_file")]
            public string HelpFile { get; set; }

            [Column("is_sub_survey")]
            public bool IsSubSurvey { get; set; }

            [Column("show_fa_link")]
            public bool ShowFaLink { get; set; }

            [Column("editable")]
            public bool Editable { get; set; }
        }

        [Preserve]
        [Table("survey_section")]
        public class SurveySection
        {
            /// <summary>
            /// NotNull but not a key, so duplicate section ids can be stored, and sqlite-net's
            /// Update and Delete of a single object have no primary key to match on. Queries and
            /// whole-table deletes still work.
            /// </summary>
            [Column("id"), NotNull]
            public int Id { get; set; }

            [Column("survey_type_id"), NotNull]
            public int SurveyTypeId { get; set; }

            [Column("name")]
            public string Name { get; set; }

            [Column("description")]
            public string Description { get; set; }

            [Column("number")]
            public int Number { get; set; }

            [Column("image_id")]
            public int ImageId { get; set; }

            [Column("clone_id")]
            public int CloneId { get; set; }

        }

        [Preserve]
        [Table("survey_question")]
        public class SurveyQuestion
        {
            [Column("survey_type_id"), NotNull]
            public int SurveyTypeId { get; set; }

            /// <summary>
            /// Not a key; the question is linked to its section only by the value of SectionId, and
            /// to its options through SurveyOption.QuestionId.
            /// </summary>
            [Column("id"), NotNull]
            public int Id { get; set; }

            [Column("question")]
            public string Question { get; set; }

            [Column("response_type")]
            public string ResponseType { get; set; }

            [Column("section_id")]
            public int SectionId { get; set; }

            [Column("is_required")]
            public bool IsRequired { get; set; }

            [Column("number")]
            public int Number { get; set; }

            [Column("categorisation_type_id")]
            public int CategorisationTypeId { get; set; }

            /// <summary>
            /// The index_* columns hold table, field and type names as text; nothing in this class
            /// checks them against any schema.
            /// </summary>
            [Column("index_table_name")]
            public string IndexTableName { get; set; }

            [Column("index_field_name")]
            public string IndexFieldName { get; set; }

            [Column("index_field_type")]
            public string IndexFieldType { get; set; }

            [Column("index_ref_field")]
            public string IndexRefField { get; set; }
            
            [Column("index_use_workflow_also_as_key")]
            public bool IndexUseWorkflowAlsoAsKey { get; set; }

            [Column("index_workflow_field")]
            public string IndexWorkflowField { get; set; }

            [Column("index_audited_field_name_id")]
            public int IndexAuditedFieldNameId { get; set; }

            [Column("tip")]
            public string Tip { get; set; }

            [Column("attachment_type_id")]
            public int AttachmentTypeId { get; set; }

            [Column("group_name")]
            public string GroupName { get; set; }

            [Column("group_highlight")]
            public bool GroupHighlight { get; set; }

            [Column("group_valid_option_id")]
            public int GroupValidOptionId { get; set; }

            [Column("word_mapping_text")]
            public string WordMappingText { get; set; }

            [Column("use_token_display_name")]
            public bool UseTokenDisplayName { get; set; }

            /// <summary>
            /// Held as text, while SurveyConditionalQuestionGroup.Id is a long, so matching the two
            /// needs a conversion.
            /// </summary>
            [Column("conditional_group_id")]
            public string ConditionalGroupId { get; set; }

            [Column("derived_response_expression")]
            public string DerivedResponseExpression { get; set; }

            [Column("prefix_section_name")]
            public bool PrefixSectionName { get; set; }
        }

        /// <summary>
        /// No key is declared, so the survey type, question and option ids are the only way to
        /// single out an option, and duplicate rows are not refused.
        /// </summary>
        [Preserve]
        [Table("survey_option")]
        public class SurveyOption
        {
            [Column("survey_type_id"), NotNull]
            public int SurveyTypeId { get; set; }

            [Column("survey_question_id"), NotNull]
            public int QuestionId { get; set; }

            [Column("id"), NotNull]
            public int Id { get; set; }

            [Column("text")]
            public string Text { get; set; }

            [Column("is_default")]
            public bool IsDefault { get; set; }

            [Column("text_value")]
            public string TextValue { get; set; }

            [Column("highlight_colour")]
            public string HighlightColour { get; set; }

            [Column("recommendation1")]
            public string Recommendation1 { get; set; }

            /// <summary>
            /// Amounts are double and stored as REAL, so arithmetic on them carries binary
            /// rounding: 0.1 + 0.2 gives 0.30000000000000004.
            /// </summary>
            [Column("cost1")]
            public double Cost1 { get; set; }

            [Column("price1")]
            public double Price1 { get; set; }

            [Column("recommendation2")]
            public string Recommendation2 { get; set; }

            [Column("cost2")]
            public double Cost2 { get; set; }

            [Column("price2")]
            public double Price2 { get; set; }

            [Column("display_order")]
            public int DisplayOrder { get; set; }
        }

        /// <summary>
        /// Links a conditional group to a question and option pair. All four columns are NotNull
        /// and none is a key, so the same condition can be stored twice.
        /// </summary>
        [Preserve]
        [Table("survey_conditional_question_condition")]
        public class SurveyConditionalQuestionCondition
        {
            [Column("survey_type_id"), NotNull]
            public int SurveyTypeId { get; set; }

            /// <summary>
            /// A long, matching the type of SurveyConditionalQuestionGroup.Id.
            /// </summary>
            [Column("conditional_group_id"), NotNull]
            public long ConditionalGroupId { get; set; }

            [Column("question_id"), NotNull]
            public int QuestionId { get; set; }

            [Column("option_id"), NotNull]
            public int OptionId { get; set; }
        }

        [Preserve]
        [Table("survey_conditional_question_group")]
        public class SurveyConditionalQuestionGroup
        {
            [Column("survey_type_id"), NotNull]
            public int SurveyTypeId { get; set; }

            /// <summary>
            /// The caller supplies this 64-bit key; ConditionType and Name below must not be null.
            /// </summary>
            [Column("id"), NotNull, PrimaryKey]
            public long Id { get; set; }

            [Column("condition_type"), NotNull]
            public string ConditionType { get; set; }

            [Column("name"), NotNull]
            public string Name { get; set; }
        }

        [Preserve]
        [Table("categorisation_type")]
        public class CategorisationType
        {
            /// <summary>
            /// The caller supplies this key, since there is no AutoIncrement.
            /// </summary>
            [Column("id"), PrimaryKey]
            public int Id { get; set; }

            [Column("name")]
            public string Name { get; set; }

            [Column("allow_delete")]
            public bool AllowDelete { get; set; }
        }

        [Preserve]
        [Table("categorisation_item")]
        public class CategorisationItem
        {
            [Column("categorisation_type_id")]
            public int CategorisationTypeId { get; set; }

            [Column("id")]
            public int Id { get; set; }

            /// <summary>
            /// Items form a tree through ParentId, but no key or constraint ties a parent id to an
            /// existing item.
            /// </summary>
            [Column("parent_id")]
            public int ParentId { get; set; }

            [Column("name"), MaxLength(300)]
            public string Name { get; set; }

            /// <summary>
            /// A stored string that this class does not derive from ParentId, so it changes only
            /// when it is written.
            /// </summary>
            [Column("full_path"), MaxLength(1020)]
            public string FullPath { get; set; }

            [Column("description"), MaxLength(1020)]
            public string Description { get; set; }

            [Column("selectable")]
            public int Selectable { get; set; }

            /// <summary>
            /// A flag, so an item marked deleted still exists as a row.
            /// </summary>
            [Column("deleted")]
            public bool Deleted { get; set; }
        }

        [Preserve]
        [Table("workflow")]
        public class Workflow
        {
            /// <summary>
            /// The workflow id is the key. Most other tables refer to workflows by a string
            /// workflow_id column, without a declared constraint.
            /// </summary>
            [Column("workflow_id"), PrimaryKey]
            public string WorkflowId { get; set; }
            [Column("display_name")]
            public string DisplayName { get; set; }
            /// <summary>
            /// Version is text, so ordering it in SQL compares characters: "10" sorts before "9".
            /// </summary>
            [Column("version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// Same pairing rule: the value matches the Table attribute of RequiredFields.
        /// </summary>
        public const string RequiredFieldTableName = "central_required_fields";
        [Preserve]
        [Table("central_required_fields")]
        public class RequiredFields
        {
            /// <summary>
            /// No key is declared, so nothing stops two rows for the same workflow, table and field
            /// with different Required values.
            /// </summary>
            [Column("workflow_id")]
            public string WorkflowId { get; set; }

            [Column("table_name")]
            public string TableName { get; set; }

            [Column("field_name")]
            public string FieldName { get; set; }

            [Column("required")]
            public bool Required { get; set; }

            [Column("workflow_display_name")]
            public string WorkflowDisplayName { get; set; }

            [Column("field_display_name")]
            public string FieldDisplayName { get; set; }
        }

        [Preserve]
        [Table("billing_category")]
        public class BillingCategories
        {
            [Column("id")]
            public int Id { get; set; }

            /// <summary>
            /// The property is Name, but the column is category_name.
            /// </summary>
            [Column("category_name")]
            public string Name { get; set; }

            [Column("charge_rate")]
            public double ChargeRate { get; set; }

            /// <summary>
            /// Categories form a tree through ParentId, with Path stored next to it as text rather
            /// than computed here.
            /// </summary>
            [Column("parent_id")]
            public int ParentId { get; set; }

            [Column("path")]
            public string Path { get; set; }

            [Column("cost_rate")]
            public double CostRate { get; set; }

            /// <summary>
            /// The column spells "center" while the property spells "Centre"; the value points at
            /// CostCentreCode.Id only by value.
            /// </summary>
            [Column("cost_center_code_id")]
            public int CostCentreCodeId { get; set; }

            [Column("link_type")]
            public string LinkType { get; set; }
            
            [Column("link_id")]
            public int LinkId { get; set; }

            [Column("is_quantity")]
            public bool IsQuantity { get; set; }

            [Column("unit")]
            public string Unit { get; set; }

            [Column("hidden")]
            public bool Hidden { get; set; }

            [Column("is_labour")]
            public bool IsLabour { get; set; }
        }

        [Preserve]
        [Table("cost_center_code")]
        public class CostCentreCode
        {
            [Column("id")]
            public int Id { get; set; }

            [Column("name"), MaxLength(100)]
            public string Name { get; set; }

            [Column("external_ref"), MaxLength(100)]
            public string ExternalRef { get; set; }

            [Column("invoice_line_text")]
            public string InvoiceLineText { get; set; }

            /// <summary>
            /// Any display that formats these objects as text shows Name, and an object with a null
            /// Name gives null.
            /// </summary>
            public override string ToString() => Name;
        }

        [Preserve]
        [Table("work_log_time_track_settings")]
        public class WorkLogTimeTrackSettings
        {
            [Column("workflow_id"), MaxLength(100)]
            public string WorkflowId { get; set; }

            [Column("state"), MaxLength(100)]
            public string State { get; set; }

            /// <summary>
            /// An int, not a bool, so it is not limited to 0 and 1.
            /// </summary>
            [Column("include_in_total")]
            public int IncludeInTotal { get; set; }

            [Column("id")]
            public int Id { get; set; }
        }

        [Preserve]
        [Table("billing_time_track_settings")]
        public class BillingTimeTrackSettings
        {
            [Column("id")]
            public int Id { get; set; }

            /// <summary>
            /// Refers to BillingCategories.Id by value; no constraint is declared.
            /// </summary>
            [Column("billing_category_id")]
            public int BillingCategoryId { get; set; }

            [Column("charge_client")]
            public bool ChargeClient { get; set; }
        }

        [Preserve]
        [Table("billing_time_track_states")]
        public class BillingTimeTrackStates
        {
            [Column("id")]
            public int Id { get; set; }

            [Column("state"), MaxLength(100)]
            public string State { get; set; }

            [Column("workflow_id"), MaxLength(100)]
            public string WorkflowId { get; set; }
        }

        [Preserve]
        [Table("desktop_link")]
        public class DesktopLink
        {
            [Column("id")]
            public int Id { get; set; }

            [Column("name"), MaxLength(100)]
            public string Name { get; set; }

            /// <summary>
            /// The declared lengths only shape the column type; SQLite stores longer text
            /// unchanged.
            /// </summary>
            [Column("url"), MaxLength(200)]
            public string Url { get; set; }

            [Column("type"), MaxLength(10)]
            public string Type { get; set; }

            [Column("is_help")]
            public bool IsHelp { get; set; }
        }
        
        [Preserve]
        [Table("locking_period_groups")]
        public class LockingPeriodGroup
        {
            /// <summary>
            /// The property is CodeName, but the column is group_name.
            /// </summary>
            [Column("group_name"), MaxLength(40)]
            public string CodeName { get; set; }

            [Column("display_name"), MaxLength(50)]
            public string DisplayName { get; set; }

            [Column("active")]
            public bool Active { get; set; }

            [Column("date_field"), MaxLength(50)]
            public string DateField { get; set; }

            /// <summary>
            /// The lock date is kept as raw text and converted only by LockDate().
            /// </summary>
            [Column("lock_date")]
            public string LockDateString { get; set; }

            /// <summary>
            /// Parses LockDateString with DateTime.TryParse under the current culture on every
            /// call. Null, empty or unparsable text returns DateTime.MinValue instead of throwing,
            /// so MinValue means there is no usable date. Text with an ambiguous day and month
            /// order can parse differently, or fail, under another culture. sqlite-net maps
            /// properties only, so this method adds no column.
            /// </summary>
            public DateTime LockDate()
            {
                if (!DateTime.TryParse(this.LockDateString, out var result))
                    return DateTime.MinValue;
                return result;
            }
        }

        [Preserve]
        [Table("saved_state")]
        public class SavedState
        {
            /// <summary>
            /// Key of up to 200 declared characters, giving one row per id; Value is free text.
            /// </summary>
            [Column("id"), NotNull, MaxLength(200), PrimaryKey]
            public string Id { get; set; }
            [Column("value")]
            public string Value { get; set; }
        }

        [Preserve]
        [Table("central_images")]
        public class CentralImages
        {
            /// <summary>
            /// Every column is NotNull, so inserting an image with any field left null fails.
            /// </summary>
            [Column("id"), NotNull, PrimaryKey]
            public int Id { get; set; }
            [Column("imagedata"), NotNull]
            public string ImageData { get; set; }
            [Column("filename"), NotNull]
            public string Filename { get; set; }
            [Column("name"), NotNull]
            public string Name { get; set; }
        }

        [Preserve]
        [Table("related_search_queries")]
        public class RelatedQuery
        {
            [Column("id"), NotNull, PrimaryKey]
            public int Id { get; set; }
            /// <summary>
            /// This table names its workflow column "workflow" rather than workflow_id.
            /// </summary>
            [Column("workflow"), MaxLength(35)]
            public string WorkflowId { get; set; }
            [Column("name")]
            public string Name { get; set; }
            [Column("related_workflow"), MaxLength(100)]
            public string RelatedWorkflow { get; set; }
            [Column("query")]
            public string Query { get; set; }
            [Column("icon")]
            public int Icon { get; set; }
            [Column("code_name"), MaxLength(50)]
            public string CodeName { get; set; }
        }

        [Preserve]
        [Table("form_report")]
        public class FormReport
        {
            /// <summary>
            /// The caller supplies this key; the report's parameters refer to it through
            /// FormReportParameter.FormReportId.
            /// </summary>
            [Column("id"), NotNull, PrimaryKey]
            public int Id { get; set; }
            [Column("workflow_id"), MaxLength(35)]
            public string WorkflowId { get; set; }
            [Column("report_file_name"), MaxLength(100)]
            public string FileName { get; set; }
            [Column("report_display_name"), MaxLength(100)]
            public string DisplayName { get; set; }
            [Column("format"), MaxLength(50)]
            public string Format { get; set; }
            [Column("group_by"), MaxLength(100)]
            public string GroupBy { get; set; }
            [Column("show_portal")]
            public bool ShowPortal { get; set; }
            [Column("description")]
            public string Description { get; set; }
        }

        [Preserve]
        [Table("form_report_parameter")]
        public class FormReportParameter
        {
            /// <summary>
            /// Parameters link to their report only by this value. No key is declared, so a report
            /// can hold repeated parameter rows.
            /// </summary>
            [Column("form_report_id")]
            public int FormReportId { get; set; }
            [Column("id")]
            public int Id { get; set; }
            [Column("parameter_name"), MaxLength(100)]
            public string Name { get; set; }
            [Column("parameter_value"), MaxLength(50)]
            public string Value { get; set; }
        }
        
        [Preserve]
        [Table("time_log_type")]
        public class TimeLogType
        {
            /// <summary>
            /// The caller supplies this key. The bool flags below are stored by sqlite-net as
            /// integers 0 or 1.
            /// </summary>
            [Column("id"), PrimaryKey]
            public int Id { get; set; }

            [Column("name"), MaxLength(50)]
            public string Name { get; set; }

            [Column("allow_timesheet")]
            public bool AllowTimesheet { get; set; }

            [Column("allow_time_log")]
            public bool AllowTimeLog { get; set; }

            [Column("accounting_payroll_category"), MaxLength(50)]
            public string AccountingPayrollCategory { get; set; }

            [Column("is_work_log")]
            public bool IsWorkLog { get; set; }

            [Column("allocate_resource")]
            public bool AllocateResource { get; set; }

            [Column("is_time_point")]
            public bool IsTimePoint { get; set; }

            [Column("is_break")]
            public bool IsBreak { get; set; }
        }

        [Preserve]
        [Table("offline_clock_event")]
        public class OfflineClockEvent
        {
            [Column("type")]
            public int Type { get; set; }
            
            /// <summary>
            /// Time is the key, so two events with the same DateTime value clash, and the second
            /// insert fails unless it replaces the first. How finely times are told apart depends
            /// on whether the connection stores DateTime as ticks or as text.
            /// </summary>
            [Column("time"), PrimaryKey]
            public DateTime Time { get; set; }

            [Column("token_id")]
            public int TokenId { get; set; }

            [Column("break_type_id")]
            public int BreakTypeId { get; set; }
        }

        [Preserve]
        [Table("saved_password")]
        public class SavedPassword
        {
            /// <summary>
            /// Explicit 64-bit key with one row per ID. Expiry is a DateTime, stored by the same
            /// connection setting as other DateTime columns.
            /// </summary>
            [Column("id"), PrimaryKey]
            public long ID { get; set; }
            [Column("server")]
            public string Server { get; set; }
            [Column("username")]
            public string Username { get; set; }
            [Column("password")]
            public string Password { get; set; }
            [Column("expiry")]
            public DateTime Expiry { get; set; }
        }
    }
}
