/*
 * Holds one workflow token and derives its id, ref and workflow name from each other, the search
 * row or the token. The token, search row, content data and attachments are fetched only when
 * first asked for. The token, search row and attachments load under _lock with a second check, so
 * concurrent callers fetch them once. Content data also goes into a static cache keyed by server
 * URL, user and token id or ref, so separate objects for one token share a load, and Invalidate
 * drops both copies. As IDataSource it resolves view bindings to values and runs them through each
 * binding's view transform.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Central.Mobile.Main.Database;
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.Data;
using static Central.Mobile.Main.Database.DbClasses;

namespace Central.Mobile.Main
{
    // A token of a workflow over the web services: its TokenMobile, its search row, its content data (own load, or the
    // shared cache of the content loaded for the token), its attachments and its transition history.
    // Bindings (ViewDescriptor.Binding.Element):
    //   "table.column"  a content table's column; GetValue takes the row that Primary (a flag column) marks, else the first,
    //                   of the rows whose ComparisonColumn equals ComparisonValue; GetValueList takes all those rows.
    //                   "token.x" / "tokens.x" is the token's field x.
    //   "column"        the search row's column where the object has one, else the token's field (currentPlace, displayName,
    //                   token_current_place, token_display_name, token_ref, ...), else the first content table with that column.
    //   HardText / HardRef are literals, and stand in for a missing Text / Ref binding.
    [DataContract(IsReference = true)]
    public class WorkflowObject : IWorkflowObject
    {
        private const string TAG = "WorkflowObject";
        /// <summary>
        /// Guards ContentCache and _cacheOwner. CacheKeys may clear the cache, so it is enumerated
        /// only inside this lock.
        /// </summary>
        private static readonly object CacheGate = new object();
        /// <summary>
        /// Shared by all instances; one data set is stored under the id key and the ref key alike,
        /// so an object that knows only one of them still finds it.
        /// </summary>
        private static readonly Dictionary<string, IDataSetMobile> ContentCache = new Dictionary<string, IDataSetMobile>();
        /// <summary>
        /// The ContentEngine the cached sets came from; when Services.ContentEngine becomes another
        /// instance, CacheKeys empties the cache.
        /// </summary>
        private static object _cacheOwner;

        [DataMember] private int _tokenId;
        [DataMember] private int _ref;
        [DataMember] private string _workflow;
        [DataMember] private TokenMobile _token;
        [DataMember] private bool _shouldRefreshInListView;
        /// <summary>
        /// These three hold XML only while serializing: OnSerializing fills them, and OnSerialized
        /// and OnDeserialized clear them again.
        /// </summary>
        [DataMember] private string _searchXml;
        [DataMember] private string _contentXml;
        [DataMember] private string _attachmentsXml;

        private object _lock = new object();
        private DataRowMobile _searchData;
        private IDataSetMobile _contentData;
        /// <summary>
        /// True only for data this object fetched or restored, not for data taken from the cache;
        /// GetContentData uses it to fetch once even when cached data is present.
        /// </summary>
        private bool _contentLoaded;
        private IDataSetMobile _attachments;
        /// <summary>
        /// GetToken waits on this before fetching, and fetches on its own only if the token is
        /// still missing afterwards.
        /// </summary>
        private Task _tokenLoadingTask;
        /// <summary>
        /// Null means not yet known. An empty prefix is kept as null too, so it is looked up again
        /// on every call.
        /// </summary>
        private string _prefix;

        /// <summary>
        /// A tokenId or tokenRef of 0 means unknown; GetTokenId, GetRef and GetWorkflow fill the
        /// gaps later.
        /// </summary>
        public WorkflowObject(int tokenId, string workflow, int tokenRef = 0, DataRowMobile searchData = null)
        {
            _tokenId = tokenId;
            _workflow = workflow;
            _ref = tokenRef;
            _searchData = searchData;
        }

        public string GetWorkflow()
        {
            return _workflow ?? (_workflow = GetToken()?.Workflow);
        }

        public int GetTokenId()
        {
            if (_tokenId <= 0)
            {
                // The search row comes first, then the token, which is asked for only when a ref
                // is known, since without an id GetToken looks it up by ref. For example, a search
                // cell of "42" becomes 42. A result of 0 is not final, and the next call tries
                // again.
                _tokenId = ToInt(_searchData?["token_id"]) ?? (_ref > 0 ? GetToken()?.TokenId : null) ?? 0;
            }
            return _tokenId;
        }

        public int GetRef()
        {
            if (_ref <= 0)
            {
                // ToInt takes the ref as a number or as text; as in GetTokenId, a 0 is retried on
                // the next call.
                _ref = ToInt(_searchData?["token_ref"]) ?? ToInt(GetToken()?.Ref) ?? 0;
            }
            return _ref;
        }

        // From the synced workflow_prefix table ("" when it has none for the workflow).
        public string GetPrefix()
        {
            // GetWorkflow may fetch the token; with no workflow there is nothing to look up.
            if (_prefix != null || GetWorkflow() == null)
            {
                return _prefix ?? "";
            }
            try
            {
                using (var connection = Services.Database.GetConnection())
                {
                    var prefix = DbUtils.GetWorkflowPrefix(connection, _workflow);
                    // The fresh value is returned, but "" is stored as null, so the database is
                    // asked again next time.
                    _prefix = prefix == "" ? null : prefix;
                    return prefix;
                }
            }
            catch (Exception e)
            {
                // On a database error _prefix stays null and the next call retries.
                Services.Log.Error(TAG, $"No prefix for {_workflow}: {e.Message}");
                return "";
            }
        }

        // Token

        public void SetTokenLoadingTask(Task loadingTask)
        {
            _tokenLoadingTask = loadingTask;
        }

        public Task GetTokenLoadingTask()
        {
            return _tokenLoadingTask;
        }

        public void SetToken(TokenMobile token)
        {
            if (token == null)
            {
                return;
            }
            _token = token;
            // Only missing identity is taken from the token; an id, ref or workflow already set
            // wins over the token's.
            if (_tokenId <= 0)
            {
                _tokenId = token.TokenId;
            }
            if (_ref <= 0)
            {
                _ref = ToInt(token.Ref) ?? 0;
            }
            if (_workflow == null)
            {
                _workflow = token.Workflow;
            }
        }

        // The token the group's loading task brings, else the server's (by id, else by ref); null when it can't be had.
        public TokenMobile GetToken()
        {
            // The wait runs outside _lock. A faulted task is logged, and the code then falls back
            // to its own fetch below.
            if (_token == null && _tokenLoadingTask != null)
            {
                try
                {
                    _tokenLoadingTask.Wait();
                }
                catch (Exception e)
                {
                    Services.Log.Error(TAG, "Token loading task failed: " + e.Message);
                }
            }
            if (_token != null)
            {
                return _token;
            }
            // Checked again inside the lock so concurrent callers make one server call.
            lock (_lock)
            {
                if (_token == null)
                {
                    if (_tokenId > 0)
                    {
                        var result = Services.WorkflowEngine.GetManyTokensByIds(_tokenId);
                        // Only the entry with the asked-for id is taken. If none matches, SetToken
                        // ignores the null and the next GetToken asks the server again.
                        SetToken(Ok(result, $"token {_tokenId}")?.FirstOrDefault(t => t.TokenId == _tokenId));
                    }
                    else if (_ref > 0 && _workflow != null)
                    {
                        // Without an id, both ref and workflow are needed; lacking either, null
                        // comes back without a server call.
                        SetToken(Ok(Services.WorkflowEngine.GetTokenByRefWorkflow(_ref, _workflow), $"{_workflow} token ref {_ref}"));
                    }
                }
                return _token;
            }
        }

        // Search row

        public void LoadSearchRow()
        {
            var workflow = GetWorkflow();
            // The id is used when it is known or when there is no ref to use; for example, id 0
            // and ref 17 give "tokens.ref = 17". Single quotes in the workflow name are doubled
            // for the SQL text.
            var where = _tokenId > 0 || _ref <= 0 ? $"tokens.tokenId = {GetTokenId()}" : $"tokens.ref = {_ref}";
            var sql = $"SELECT tokens.tokenId FROM tokens WHERE tokens.workflow = '{workflow?.Replace("'", "''")}' AND {where}";
            // Rows 0 to 1 ask for the first row only; the two false values are checkIsOwner and
            // returnTokenIdsOnly.
            var result = Ok(Services.WorkflowEngine.SearchTokens(workflow, sql, false, false, 0, 1), $"search row of {Describe()}");
            // A failed or empty search leaves _searchData null, so GetSearchData searches again on
            // its next call.
            if (result != null && result.TableHasRows(0))
            {
                _searchData = result.Tables[0].Rows[0];
            }
        }

        public DataRowMobile GetSearchData()
        {
            if (_searchData == null)
            {
                lock (_lock)
                {
                    if (_searchData == null)
                    {
                        LoadSearchRow();
                    }
                }
            }
            return _searchData;
        }

        public bool HasSearchData()
        {
            return _searchData != null;
        }

        public void InvalidateSearchData()
        {
            _searchData = null;
        }

        // Content data

        // Fetches the token's content data from the ContentEngine (by id, else by ref); keeps the data it had when that fails.
        public void LoadContentData()
        {
            lock (_lock)
            {
                // Same choice as LoadSearchRow: by id when it is known or no ref exists, else by
                // ref and workflow. The server call runs while _lock is held.
                var result = _tokenId > 0 || _ref <= 0
                    ? Services.ContentEngine.GetDatabaseContentByTokenId(GetTokenId())
                    : Services.ContentEngine.GetDatabaseContent(_ref, GetWorkflow());
                var data = Ok(result, $"content of {Describe()}");
                if (data == null)
                {
                    // _contentLoaded stays false as well, so GetContentData retries next time.
                    return;
                }
                _contentData = data;
                _contentLoaded = true;
                lock (CacheGate)
                {
                    foreach (var key in CacheKeys())
                    {
                        ContentCache[key] = data;
                    }
                }
            }
        }

        // This object's content data, fetched once (until Invalidate) from the server.
        public IDataSetMobile GetContentData()
        {
            // Tests _contentLoaded rather than null, so data taken from the cache is replaced by
            // one fetch of this object's own.
            if (!_contentLoaded)
            {
                LoadContentData();
            }
            return _contentData;
        }

        // This object's content data, else what was last loaded for the token by any object, else fetched.
        public IDataSetMobile GetCachedContentData()
        {
            if (_contentData == null)
            {
                lock (CacheGate)
                {
                    foreach (var key in CacheKeys())
                    {
                        if (ContentCache.TryGetValue(key, out var data))
                        {
                            _contentData = data;
                            break;
                        }
                    }
                }
                if (_contentData == null)
                {
                    LoadContentData();
                }
            }
            return _contentData;
        }

        public bool HasContentData()
        {
            return _contentData != null;
        }

        // Drops what was read from the server (token, search row, content data here and in the shared cache, attachments).
        public void Invalidate()
        {
            lock (_lock)
            {
                // Takes the locks in the same order as LoadContentData, _lock then CacheGate. Id,
                // ref, workflow, prefix and the list-view flag survive, so the object can load
                // everything again.
                lock (CacheGate)
                {
                    foreach (var key in CacheKeys())
                    {
                        ContentCache.Remove(key);
                    }
                }
                _contentData = null;
                _contentLoaded = false;
                _token = null;
                // Dropping the task makes the next GetToken fetch directly instead of waiting on
                // the old one.
                _tokenLoadingTask = null;
                _searchData = null;
                _attachments = null;
            }
        }

        // Attachments, transition history

        public void InvalidateAttachments()
        {
            _attachments = null;
        }

        public void SetAttachments(IDataSetMobile attachments)
        {
            _attachments = attachments;
        }

        // The token's attachments (tables attachment, attachment_type), fetched when there are none; null when that fails.
        public IDataSetMobile GetAttachments()
        {
            if (_attachments == null)
            {
                lock (_lock)
                {
                    if (_attachments == null)
                    {
                        // A failure stores null, so the next call fetches again.
                        _attachments = Ok(Services.DataAccess.GetAttachments(GetTokenId(), GetWorkflow(), true, false, 0), $"attachments of {Describe()}");
                    }
                }
            }
            return _attachments;
        }

        // The token's transition_log rows, fetched each time; null when that fails.
        public IDataSetMobile GetTransitionHistory()
        {
            return Ok(Services.MiscDataAccess.GetTransitionHistory(GetTokenId()), $"transition history of {Describe()}");
        }

        public bool ShouldRefreshInListview()
        {
            return _shouldRefreshInListView;
        }

        public void SetShouldRefreshInListView(bool value)
        {
            _shouldRefreshInListView = value;
        }

        public IDataSource GetDataSource()
        {
            return this;
        }

        // Serialize's bytes as base64 (what WorkflowObjectFactory.Deserialize takes after Convert.FromBase64String).
        public string Save()
        {
            return Convert.ToBase64String(Serialize());
        }

        // Ids, token, search row, content data and attachments (DataContract binary XML); WorkflowObjectFactory.Deserialize reads it.
        public byte[] Serialize()
        {
            lock (_lock)
            {
                // Holding _lock keeps the loaders that also take it from changing fields while the
                // callbacks turn them into XML.
                return BinarySerializer.Serialize(this);
            }
        }

        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            // The row is saved by putting a copy of its cells into a new one-table set "tokens"
            // with the same column names and types, which OnDeserialized reads back as table 0,
            // row 0. Without cells or a DataTableMobile the row is not kept.
            _searchXml = null;
            var search = _searchData;
            if (search?.Cells != null && search.Table is DataTableMobile table)
            {
                var ds = new DataSetMobile();
                ds.AddEmptyTable("tokens", table.MColumns.Select(c => new DataColumnMobile(c.ColumnName, c.ColumnType)).ToArray());
                ds.AddRow("tokens", new DataRowMobile(ds["tokens"]) { Cells = new List<object>(search.Cells) });
                _searchXml = ds.GetXml();
            }
            _contentXml = _contentData?.GetXml();
            _attachmentsXml = _attachments?.GetXml();
        }

        [OnSerialized]
        private void OnSerialized(StreamingContext context)
        {
            _searchXml = _contentXml = _attachmentsXml = null;
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            // The serializer runs no constructor or field initializer, so without this _lock would
            // be null and every lock on it would throw.
            _lock = new object();
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            var search = DataSetMobile.FromXml(_searchXml);
            _searchData = search != null && search.TableHasRows(0) ? search.Tables[0].Rows[0] : null;
            _contentData = DataSetMobile.FromXml(_contentXml);
            // Restored content counts as loaded, so GetContentData does not fetch it again.
            _contentLoaded = _contentData != null;
            _attachments = DataSetMobile.FromXml(_attachmentsXml);
            _searchXml = _contentXml = _attachmentsXml = null;
        }

        // IDataSource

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

        // Rows of a content table; 1 for none (the token, its search row).
        public int GetRowCount(string tableName)
        {
            // An empty name or the token table counts as one row; an unknown table, or content
            // that can't be fetched, gives 0.
            if (string.IsNullOrEmpty(tableName) || IsTokenTable(tableName))
            {
                return 1;
            }
            return GetCachedContentData()?[tableName]?.Rows.Count ?? 0;
        }

        // A content table's cell, or (no table) the column as a binding resolves it; default when there is none.
        public T Lookup<T>(string tableName, string columnName, int row)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                // No descriptor goes to Resolve, so no comparison filter or Primary flag applies,
                // and a content column comes from the first row of its table.
                return As<T>(Resolve(columnName, null));
            }
            if (IsTokenTable(tableName))
            {
                return As<T>(TokenField(columnName, out var value) ? value : null);
            }
            var table = GetCachedContentData()?[tableName];
            // A row out of range gives default(T). A found cell is converted by As; for example, a
            // cell "5" read as int gives 5.
            return table != null && row >= 0 && row < table.Rows.Count ? As<T>(table.Rows[row][columnName]) : default(T);
        }

        private object GetValue(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType, bool transform)
        {
            try
            {
                // Literals, and bindings with an empty element, return before anything is loaded.
                if (Literal(descriptor, valueType, out var literal))
                {
                    return literal;
                }
                var binding = descriptor.GetBinding(valueType);
                var raw = Resolve(binding.Element.Trim(), descriptor);
                return transform ? Transform(raw, binding) : raw;
            }
            catch (Exception e)
            {
                Services.Log.Error(TAG, $"GetValue {descriptor?.Name} {valueType} of {Describe()}: {e}");
                return null;
            }
        }

        private List<object> GetValueList(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType, bool transform)
        {
            try
            {
                if (Literal(descriptor, valueType, out var literal))
                {
                    return new List<object> { literal };
                }
                var binding = descriptor.GetBinding(valueType);
                var element = binding.Element.Trim();
                // Only a "table.column" on a content table yields many values: every row that
                // passes the comparison filter, with no Primary pick. Anything else gives a
                // one-element list, possibly [null].
                var values = SplitElement(element, out var tableName, out var column) && !IsTokenTable(tableName)
                    ? SelectRows(GetCachedContentData()?[tableName], descriptor).Select(r => r[column]).ToList()
                    : new List<object> { Resolve(element, descriptor) };
                return transform ? values.Select(v => Transform(v, binding)).ToList() : values;
            }
            catch (Exception e)
            {
                Services.Log.Error(TAG, $"GetValueList {descriptor?.Name} {valueType} of {Describe()}: {e}");
                return new List<object>();
            }
        }

        // HardText / HardRef, asked for or standing in for a missing Text / Ref binding; true also for no binding at all (null).
        private static bool Literal(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType, out object value)
        {
            value = null;
            var element = descriptor.GetBinding(valueType).Element;
            // When a hard binding is asked for directly, its element is the value as written,
            // untrimmed.
            if (valueType == ViewDescriptor.BindingType.HardText || valueType == ViewDescriptor.BindingType.HardRef)
            {
                value = element;
                return true;
            }
            if (!string.IsNullOrWhiteSpace(element))
            {
                return false;
            }
            // For example, an empty Text binding with a HardText of "n/a" gives "n/a". With no
            // HardText, or for other types with an empty element, the value is null but is still
            // reported as a literal.
            var hard = valueType == ViewDescriptor.BindingType.Text ? ViewDescriptor.BindingType.HardText
                : valueType == ViewDescriptor.BindingType.Ref ? ViewDescriptor.BindingType.HardRef : (ViewDescriptor.BindingType?) null;
            if (hard != null && descriptor.Bindings.ContainsKey(hard.Value))
            {
                value = descriptor.Bindings[hard.Value].Element;
            }
            return true;
        }

        private object Resolve(string element, ViewDescriptor descriptor)
        {
            if (string.IsNullOrEmpty(element))
            {
                return null;
            }
            if (SplitElement(element, out var tableName, out var column))
            {
                // A "token." or "tokens." prefix reads a token field, and an unknown field gives
                // null rather than falling through.
                if (IsTokenTable(tableName))
                {
                    return TokenField(column, out var tokenValue) ? tokenValue : null;
                }
                var table = GetCachedContentData()?[tableName];
                return PickRow(table, descriptor)?[column];
            }
            // Unqualified names are tried in this order: the search row already held (no fetch), a
            // token field, a content table, and last a search row fetched from the server.
            var search = _searchData;
            if (search != null && search.Table?.HasColumn(element) == true)
            {
                return search[element];
            }
            if (TokenField(element, out var value))
            {
                return value;
            }
            var content = GetCachedContentData();
            // Tables with rows come first, and since OrderBy is stable the data set's order
            // decides among them. For example, with table A at 0 rows and B at 3, both having the
            // column, B is used.
            var contentTable = content?.Tables.Where(t => t.HasColumn(element)).OrderBy(t => t.Rows.Count > 0 ? 0 : 1).FirstOrDefault();
            if (contentTable != null)
            {
                return PickRow(contentTable, descriptor)?[element];
            }
            search = GetSearchData();
            return search != null && search.Table?.HasColumn(element) == true ? search[element] : null;
        }

        private static bool SplitElement(string element, out string table, out string column)
        {
            // Splits at the first dot: "address.city" gives address and city with true, and
            // "a.b.c" gives a and b.c. Both ".city" and "address." give false, with ".city" kept
            // whole as a column name.
            var dot = element?.IndexOf('.') ?? -1;
            table = dot > 0 ? element.Substring(0, dot) : null;
            column = dot > 0 ? element.Substring(dot + 1) : element;
            return dot > 0 && dot < element.Length - 1;
        }

        private static bool IsTokenTable(string tableName)
        {
            return string.Equals(tableName, "token", StringComparison.OrdinalIgnoreCase) || string.Equals(tableName, "tokens", StringComparison.OrdinalIgnoreCase);
        }

        // A TokenMobile property by name, case and underscores aside, with or without "token_" (token_id: TokenId);
        // Ref as an int, the tick fields (LastModified, CreatedDate, ...) as DateTimes.
        private bool TokenField(string name, out object value)
        {
            value = null;
            // For example, "token_current_place" becomes "currentplace", "token_id" stays
            // "tokenid" to match TokenId, and "token_ref" becomes "ref".
            var key = name.Replace("_", "").ToLowerInvariant();
            if (key.StartsWith("token") && key != "tokenid")
            {
                key = key.Substring(5);
            }
            var property = typeof(TokenMobile).GetRuntimeProperties().FirstOrDefault(p => p.Name.ToLowerInvariant() == key);
            if (property == null)
            {
                return false;
            }
            // A known field with no loadable token still returns true with null, so Resolve stops
            // here instead of looking in content tables.
            var token = GetToken();
            value = token == null ? null : property.GetValue(token);
            if (property.Name == nameof(TokenMobile.Ref))
            {
                // A Ref that doesn't parse as an int is returned as it is.
                value = ToInt(value) ?? value;
            }
            else if (value is long ticks && (property.Name.EndsWith("Date") || property.Name.EndsWith("Modified")))
            {
                // Ticks of 0 or less, or beyond DateTime.MaxValue, give null.
                value = ticks > 0 && ticks <= DateTime.MaxValue.Ticks ? new DateTime(ticks) : (object) null;
            }
            return true;
        }

        private static IEnumerable<DataRowMobile> SelectRows(DataTableMobile table, ViewDescriptor descriptor)
        {
            if (table == null)
            {
                return Enumerable.Empty<DataRowMobile>();
            }
            IEnumerable<DataRowMobile> rows = table.Rows;
            // ColumnOf drops a table prefix, so "address.type" filters on type. With no descriptor
            // or an empty ComparisonColumn, every row passes.
            var comparisonColumn = ColumnOf(descriptor?.GetBinding(ViewDescriptor.BindingType.ComparisonColumn).Element);
            if (!string.IsNullOrWhiteSpace(comparisonColumn))
            {
                // A missing ComparisonValue counts as "", which matches null cells.
                var wanted = descriptor.GetBinding(ViewDescriptor.BindingType.ComparisonValue).Element?.Trim() ?? "";
                rows = rows.Where(r => SameValue(r[comparisonColumn], wanted));
            }
            return rows;
        }

        // The row the Primary binding's flag column marks (is_primary when it names none of the table's), else the first.
        private static DataRowMobile PickRow(DataTableMobile table, ViewDescriptor descriptor)
        {
            var rows = SelectRows(table, descriptor).ToList();
            var primary = descriptor?.Bindings.ContainsKey(ViewDescriptor.BindingType.Primary) == true
                ? ColumnOf(descriptor.Bindings[ViewDescriptor.BindingType.Primary].Element) : null;
            // A Primary naming no column of this table falls back to is_primary, else to no flag.
            if (primary != null && table != null && !table.HasColumn(primary))
            {
                primary = table.HasColumn("is_primary") ? "is_primary" : null;
            }
            // For example, rows with is_primary 0, 1, 1 give the second row. When no row is
            // flagged the first row is used, and with no rows the result is null.
            return (primary == null ? null : rows.FirstOrDefault(r => IsTrue(r[primary]))) ?? rows.FirstOrDefault();
        }

        private static string ColumnOf(string element)
        {
            SplitElement(element?.Trim(), out _, out var column);
            return column;
        }

        private static bool SameValue(object cell, string wanted)
        {
            // A null cell matches "" or "null", and a bool cell matches 1/true or 0/false. Any
            // other cell is compared as trimmed invariant text ignoring case, so 1.5 matches
            // "1.5".
            switch (cell)
            {
                case null:
                    return wanted == "" || string.Equals(wanted, "null", StringComparison.OrdinalIgnoreCase);
                case bool flag:
                    return flag ? IsTrue(wanted) : IsFalse(wanted);
                default:
                    return string.Equals(Convert.ToString(cell, CultureInfo.InvariantCulture)?.Trim(), wanted, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static bool IsTrue(object value)
        {
            switch (value)
            {
                case null:
                    return false;
                case bool b:
                    return b;
                case string s:
                    return s.Trim() == "1" || string.Equals(s.Trim(), "true", StringComparison.OrdinalIgnoreCase);
                default:
                    // Other convertible values are true when non-zero, so 2 is true and 0.0 is
                    // false; a value that isn't IConvertible is false.
                    return value is IConvertible && Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
            }
        }

        private static bool IsFalse(string value)
        {
            return value.Trim() == "0" || string.Equals(value.Trim(), "false", StringComparison.OrdinalIgnoreCase);
        }

        private object Transform(object raw, ViewDescriptor.Binding binding)
        {
            if (raw == null)
            {
                return null;
            }
            var transform = ViewTransformUtil.GetTransform(binding.ViewTransform);
            try
            {
                var value = transform.ConvertTo(raw, this);
                // EnforceStringReturn makes the result trimmed text, so " 12 " gives "12"; a null
                // result stays null.
                return transform.EnforceStringReturn() ? value?.ToString().Trim() : value;
            }
            catch (Exception e)
            {
                // A failed transform logs a warning and shows the raw value instead.
                Services.Log.Warning(TAG, $"Transform {binding.ViewTransform} of '{raw}' failed: {e.Message}");
                return raw;
            }
        }

        // Helpers

        private IEnumerable<string> CacheKeys()
        {
            var owner = Services.ContentEngine;
            // This runs when enumeration starts, which every caller does inside CacheGate; a
            // replaced ContentEngine empties the cache.
            if (!ReferenceEquals(owner, _cacheOwner))
            {
                ContentCache.Clear();
                _cacheOwner = owner;
            }
            // The URL and user name in each key keep data from different servers or users apart.
            var user = $"{owner?.Url}|{owner?.AuthenticationTokenValue?.UserName}|";
            // For example, id 42 and ref 7 in workflow "Orders" give keys ending "id:42" and
            // "ref:orders:7". With neither known, nothing is yielded and the data isn't cached.
            if (_tokenId > 0)
            {
                yield return user + "id:" + _tokenId;
            }
            if (_ref > 0 && _workflow != null)
            {
                yield return user + "ref:" + _workflow.ToLowerInvariant() + ":" + _ref;
            }
        }

        private T Ok<T>(ReturnValue<T> result, string what)
        {
            // A null answer or an error is logged with the exception's message, else the error's
            // description. It then gives default(T): null for reference types, 0 or false for
            // value types.
            if (result == null || result.HasErrors())
            {
                Services.Log.Error(TAG, $"Could not get the {what}: {(result == null ? "no answer" : result.GetError().Exception?.Message ?? result.GetError().Description)}");
                return default(T);
            }
            return result.GetValue();
        }

        private string Describe()
        {
            return $"{_workflow} token {(_tokenId > 0 ? "id " + _tokenId : "ref " + _ref)}";
        }

        private static int? ToInt(object value)
        {
            // Text is parsed with the invariant culture: "42" gives 42 and 3.0 gives 3, while
            // "4.2" and "abc" give null.
            switch (value)
            {
                case null:
                    return null;
                case int i:
                    return i;
                case long l:
                    return (int) l;
                default:
                    return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : (int?) null;
            }
        }

        private static T As<T>(object value)
        {
            if (value == null)
            {
                return default(T);
            }
            if (value is T t)
            {
                return t;
            }
            try
            {
                // Nullable targets convert to their underlying type, so "5" as int? gives 5.
                // Strings use invariant text, and a failed conversion gives default(T).
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T) (type == typeof(string) ? Convert.ToString(value, CultureInfo.InvariantCulture) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (!(obj is WorkflowObject other) || !string.Equals(_workflow, other._workflow, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Workflows must match ignoring case; then the ids decide when both have one, else the
            // refs when both have one. An object with only an id never equals one with only a ref,
            // and no fetch happens here.
            return _tokenId > 0 && other._tokenId > 0 ? _tokenId == other._tokenId : _ref > 0 && other._ref > 0 && _ref == other._ref;
        }

        public override int GetHashCode()
        {
            // Only the workflow goes into the hash, since either the id or the ref can decide
            // equality; it is lowercased to match the case-insensitive compare.
            return (_workflow ?? "").ToLowerInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return Describe();
        }
    }
}
