/*
 * Holds one work log record and serves it to view bindings through IDataSource. The row
 * constructor copies every column into properties and also keeps the row itself. The binding
 * methods, GetSignature, GetSignatureOf and Lookup all read that kept row, not the properties, so
 * a property edit shows up there only after Save writes it into that same row. The parameterless
 * constructor keeps no row: GetSignature and GetSignatureOf then return empty strings, while the
 * binding methods and Lookup need a row.
 */
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Webservices.Data;
using System;
using System.Collections.Generic;

namespace Central.Mobile.Main.Model
{
    public class WorkLog : IDataSource
    {
        private DataRowMobile _workLogRow;

        /// <summary>
        /// All three times are stamped with the current UTC time, and strings and numbers start
        /// empty or 0. WorkerRef is not set and stays 0, and no row is kept.
        /// </summary>
        public WorkLog()
        {
            Id = 0;
            Ref = 0;
            WorkflowId = string.Empty;
            StartTime = DateTime.UtcNow;
            Duration = 0;
            LogHtml = string.Empty;
            LogPlain = string.Empty;
            PercentageCompleted = 0;
            OutcomeId = 0;
            Signature = string.Empty;
            SignatureOf = string.Empty;
            PaymentMethodId = 0;
            CustomCategoryId = 0;
            Timestamp = DateTime.UtcNow;
            PaymentAmount = 0;
            IsPrivate = false;
            MintPaymentRef = string.Empty;
            TravelToTime = 0;
            OnSiteTime = 0;
            TravelFromTime = 0;
            AssetTokenId = 0;
            WorkerGroupRef = 0;
            PaymentExported = false;
            ModifiedDate = DateTime.UtcNow;
            ActionRequiredComment = string.Empty;
            ActionRequiredId = 0;
            RootCauseId = 0;
        }

        /// <summary>
        /// Each non-string cast throws on a null or mismatched value: id must be a long and the
        /// other numbers ints. The action required and root cause fields are not read from the row.
        /// </summary>
        public WorkLog(DataRowMobile row)
        {
            Id = (long)row["id"];
            Ref = (int)row["ref"];
            WorkflowId = (string)row["workflow_id"];
            WorkerRef = (int)row["worker_ref"];
            StartTime = (DateTime)row["start_time"];
            Duration = (int)row["duration"];
            LogHtml = (string)row["log_html"];
            LogPlain = (string)row["log_plain"];
            PercentageCompleted = (int)row["percentage_completed"];
            OutcomeId = (int)row["outcome_id"];
            Signature = (string)row["signature"];
            SignatureOf = (string)row["signature_of"];
            PaymentMethodId = (int)row["payment_method_id"];
            CustomCategoryId = (int)row["custom_category_id"];
            Timestamp = (DateTime)row["timestamp"];
            PaymentAmount = (double)row["payment_amount"];
            IsPrivate = (bool)row["is_private"];
            MintPaymentRef = (string)row["mint_payment_ref"];
            TravelToTime = (int)row["travel_to_time"];
            OnSiteTime = (int)row["on_site_time"];
            TravelFromTime = (int)row["travel_from_time"];
            AssetTokenId = (int)row["asset_token_id"];
            WorkerGroupRef = (int)row["worker_group_ref"];
            PaymentExported = (bool)row["payment_exported"];
            ModifiedDate = (DateTime)row["modified_date"];
            ActionRequiredComment = string.Empty;
            ActionRequiredId = 0;
            RootCauseId = 0;

            // The binding methods read this row directly, so later changes to it are visible to
            // them.
            _workLogRow = row;
        }

        public long Id { get; set; }

        public int Ref { get; set; }

        public string WorkflowId { get; set; }

        public int WorkerRef { get; set; }

        public string ActionRequiredComment { get; set; }

        public int ActionRequiredId { get; set; }

        public int RootCauseId { get; set; }

        public DateTime StartTime { get; set; }

        public int Duration { get; set; }

        public string LogHtml { get; set; }

        public string LogPlain { get; set; }

        public int PercentageCompleted { get; set; }

        public int OutcomeId { get; set; }

        public string Signature { get; set; }

        public string SignatureOf { get; set; }

        public int PaymentMethodId { get; set; }

        public int CustomCategoryId { get; set; }

        public DateTime Timestamp { get; set; }

        public double PaymentAmount { get; set; }

        public bool IsPrivate { get; set; }

        public string MintPaymentRef { get; set; }

        public int TravelToTime { get; set; }

        public int TravelFromTime { get; set; }

        public int OnSiteTime { get; set; }

        public int AssetTokenId { get; set; }

        public int WorkerGroupRef { get; set; }

        public bool PaymentExported { get; set; }

        public DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Writes back every column the row constructor reads, but not the action required or root
        /// cause fields. Passing the kept row updates what the binding methods return.
        /// </summary>
        public void Save(DataRowMobile row)
        {
            row["id"] = Id;
            row["ref"] = Ref;
            row["workflow_id"] = WorkflowId;
            row["worker_ref"] = WorkerRef;
            row["start_time"] = StartTime;
            row["duration"] = Duration;
            row["log_html"] = LogHtml;
            row["log_plain"] = LogPlain;
            row["percentage_completed"] = PercentageCompleted;
            row["outcome_id"] = OutcomeId;
            row["signature"] = Signature;
            row["signature_of"] = SignatureOf;
            row["payment_method_id"] = PaymentMethodId;
            row["custom_category_id"] = CustomCategoryId;
            row["timestamp"] = Timestamp;
            row["payment_amount"] = PaymentAmount;
            row["is_private"] = IsPrivate;
            row["mint_payment_ref"] = MintPaymentRef;
            row["travel_to_time"] = TravelToTime;
            row["on_site_time"] = OnSiteTime;
            row["travel_from_time"] = TravelFromTime;
            row["asset_token_id"] = AssetTokenId;
            row["worker_group_ref"] = WorkerGroupRef;
            row["payment_exported"] = PaymentExported;
            row["modified_date"] = ModifiedDate;
        }

        /// <summary>
        /// Reads the column named by the binding's Element from the kept row. When transform is set
        /// and the value is not null, the binding's ViewTransform picks a converter. A converter
        /// that enforces strings returns a trimmed string or null, so " 12 " comes back as "12";
        /// any other converter's result is returned as it is.
        /// </summary>
        private object GetValue(ViewDescriptor descriptor,
            ViewDescriptor.BindingType valueType,
            bool transform)
        {
            var fieldName = descriptor.GetBinding(valueType).Element;
            var value = _workLogRow[fieldName];
            if (transform && value != null)
            {
                var transformer = ViewTransformUtil.GetTransform(descriptor.GetBinding(valueType).ViewTransform);
                var transValue = transformer.ConvertTo(value, null);
                if (transformer.EnforceStringReturn())
                {
                    if (transValue == null)
                    {
                        return null;
                    }
                    return transValue.ToString().Trim();
                }
                return transValue;
            }
            return value;
        }

        public string GetSignature()
        {
            if (_workLogRow != null)
            {
                // Uses the stored value's ToString, so a null in the column throws here.
                return _workLogRow["signature"].ToString();
            }
            return string.Empty;
        }

        public string GetSignatureOf()
        {
            if (_workLogRow != null)
            {
                return _workLogRow["signature_of"].ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Reports one row whatever table is asked for.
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
        /// Wraps the single value in a one-element list, matching the row count of 1.
        /// </summary>
        public List<object> GetUntransformedValueList(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType)
        {
            return new List<object> { GetValue(descriptor, valueType, false) };
        }

        public object GetValue(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType)
        {
            return GetValue(descriptor, valueType, true);
        }

        /// <summary>
        /// A null value gives a list holding one null, not an empty list.
        /// </summary>
        public List<object> GetValueList(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType)
        {
            return new List<object> { GetValue(descriptor, valueType, true) };
        }

        /// <summary>
        /// Ignores tableName and row and casts the named column of the kept row straight to T, so
        /// for value types T must match the stored type exactly.
        /// </summary>
        public T Lookup<T>(string tableName, string columnName, int row)
        {
            return (T)_workLogRow[columnName];
        }
    }
}
