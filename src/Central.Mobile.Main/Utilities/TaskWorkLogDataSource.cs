/*
 * Exposes one work-log row of a task as an IDataSource for view binding. The row is found by
 * comparing each row's "id" in the task's "task_work_log" table, as a string, with the stored
 * work-log id. The task is fetched by token id through the workflow object factory, and its cached
 * content data is loaded on first use and reused afterwards. Each read path returns a default
 * (null, default(T) or an empty string) when the table has no rows or no id matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Model;

namespace Central.Mobile.Main
{
    /// <summary>
    /// Only the token id and the work-log id are serialized; the task object and the content data
    /// are null after deserialization and are rebuilt on the next read.
    /// </summary>
    [DataContract(IsReference = true)]
    public class TaskWorkLogDataSource : IDataSource
    {
        private IDataSetMobile _contentData;
        [DataMember]
        private int _taskTokenId;
        private IWorkflowObject _taskWfObject;
        [DataMember]
        private string _workLogId;

        public TaskWorkLogDataSource(int taskTokenId, string workLogId)
        {
            _taskTokenId = taskTokenId;
            _workLogId = workLogId;
        }

        public int TaskTokenId
        {
            get { return _taskTokenId; }
        }

        public string WorkLogId
        {
            get { return _workLogId; }
        }

        /// <summary>
        /// Reports one row for any table name, matching the single work-log row this source stands
        /// for.
        /// </summary>
        public int GetRowCount(string tableName)
        {
            return 1;
        }
        public object GetUntransformedValue(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType)
        {
            return GetValue(descriptor, valueType, false);
        }

        /// <summary>
        /// The list forms hold exactly one element, the value the single-value call would give,
        /// which may be null.
        /// </summary>
        public List<object> GetUntransformedValueList(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType)
        {
            var values = new List<object>();
            values.Add(GetValue(descriptor, valueType, false));
            return values;
        }
        public object GetValue(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType)
        {
            return GetValue(descriptor, valueType, true);
        }

        public List<object> GetValueList(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType)
        {
            var values = new List<object>();
            values.Add(GetValue(descriptor, valueType, true));
            return values;
        }
        /// <summary>
        /// Ignores tableName and row and reads columnName from the matched work-log row. The cell
        /// is cast directly to T, so its stored type must match T exactly; a boxed int cannot be
        /// read as long.
        /// </summary>
        public T Lookup<T>(string tableName, string columnName, int row)
        {
            // Content data is cached for the life of this object, so later changes to the task's
            // data are not seen here.
            if (_contentData == null)
                _contentData = GetTask().GetCachedContentData();

            if (!_contentData.TableHasRows("task_work_log"))
                return default(T);

            // Ids are compared through ToString, so a numeric id 42 matches a work-log id of "42";
            // when ids repeat, the first match wins.
            var matchingRow = _contentData["task_work_log"].Rows.Where(a => a["id"].ToString() == _workLogId);
            if (!matchingRow.Any())
                return default(T);

            return (T) matchingRow.First()[columnName];
        }

        private IWorkflowObject GetTask()
        {
            return _taskWfObject ?? (_taskWfObject = Services.WorkflowObjectFactory.GetNewFromTokenId(_taskTokenId, "Tasks"));
        }

        /// <summary>
        /// Shared by GetValue and GetUntransformedValue: the binding's Element names the column to
        /// read, and transform decides whether the binding's view transform is applied.
        /// </summary>
        private object GetValue(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType, bool transform)
        {
            var binding = descriptor.GetBinding(valueType);
            var columnName = binding.Element;
            Services.Log.Debug("WorkLog", "Work log column: " + columnName);

            if (_contentData == null)
                _contentData = GetTask().GetCachedContentData();

            if (!_contentData.TableHasRows("task_work_log"))
                return null;

            var matchingRow = _contentData["task_work_log"].Rows.Where(a => a["id"].ToString() == _workLogId);
            if (!matchingRow.Any())
                return null;

            var value = matchingRow.First()[columnName];

            // A null value skips the transform and comes back as null; any other value passes
            // through ConvertTo. When the transform enforces a string, its result goes through
            // ToString and Trim, so a converted " 5 " comes back as "5".
            if (transform && value != null)
            {
                var viewTransform = ViewTransformUtil.GetTransform(descriptor.GetBinding(valueType).ViewTransform);
                var obj = viewTransform.ConvertTo(value, null);
                if (viewTransform.EnforceStringReturn())
                {
                    if (obj == null) return null;
                    return obj.ToString().Trim();
                }

                return obj;
            }
            return value;
        }

        /// <summary>
        /// Returns the matched row's signature cell as text, or an empty string when no row
        /// matches.
        /// </summary>
        public string GetSignature()
        {
            if (_contentData == null)
                _contentData = GetTask().GetCachedContentData();

            if (_contentData.TableHasRows("task_work_log"))
            {
                var matchingRow = _contentData["task_work_log"].Rows.Where(a => a["id"].ToString() == _workLogId);
                if (matchingRow.Any())
                    return matchingRow.First()["signature"].ToString();
            }

            return string.Empty;
        }

        public string GetSignatureOf()
        {
            if (_contentData == null)
                _contentData = GetTask().GetCachedContentData();

            if (_contentData.TableHasRows("task_work_log"))
            {
                var matchingRow = _contentData["task_work_log"].Rows.Where(a => a["id"].ToString() == _workLogId);
                if (matchingRow.Any())
                    return matchingRow.First()["signature_of"].ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// The start time cell is cast to DateTime, so it must hold a DateTime; when no row
        /// matches, the result is null.
        /// </summary>
        public DateTime? GetStartTime()
        {
            if (_contentData == null)
                _contentData = GetTask().GetCachedContentData();

            if (_contentData.TableHasRows("task_work_log"))
            {
                var matchingRow = _contentData["task_work_log"].Rows.Where(a => a["id"].ToString() == _workLogId);
                if (matchingRow.Any())
                    return (DateTime)matchingRow.First()["start_time"];
            }

            return null;
        }

        /// <summary>
        /// Wraps the matched row in a new WorkLog on each call, so callers get separate objects;
        /// when no row matches, the result is null.
        /// </summary>
        public WorkLog GetWorkLog()
        {
            if (_contentData == null)
                _contentData = GetTask().GetCachedContentData();

            if (_contentData.TableHasRows("task_work_log"))
            {
                var matchingRow = _contentData["task_work_log"].Rows.Where(a => a["id"].ToString() == _workLogId);
                if (matchingRow.Any())
                    return new WorkLog(matchingRow.First());
            }

            return null;
        }
    }
}
