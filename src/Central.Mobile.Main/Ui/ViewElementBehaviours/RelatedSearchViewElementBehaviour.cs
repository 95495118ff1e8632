/*
 * Shows how many tokens a configured related search returns for the current workflow token,
 * leaving out archived ones. The search id and the sort settings come from the element's bindings
 * and are cached on first read. The count is computed on a background task and handed back through
 * a refresh callback, with "Loading..." shown until then.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class RelatedSearchViewElementBehaviour : ViewElementBehaviour
    {
        public delegate void RefreshOnMainThread();

        private bool _loaded;
        private string _sortColumn;
        private string _sortOrder;
        private string _detailText = "Loading...";
        private int _relatedSearchId = -1;

        /// <summary>
        /// -1 means both "not yet read" and "unparseable", so a binding that isn't an integer is
        /// re-read on every access. int.TryParse writes 0 into the field when it fails, which is
        /// why the field is set back to -1.
        /// </summary>
        public int RelatedSearchId
        {
            get
            {
                if (_relatedSearchId >= 0) return _relatedSearchId;

                var idText = GetDataDescriptor().GetBinding(ViewDescriptor.BindingType.RelatedSearchId).Element;
                if (int.TryParse(idText, out _relatedSearchId)) return _relatedSearchId;

                _relatedSearchId = -1;
                return _relatedSearchId;
            }
        }

        public string SortColumn
        {
            get
            {
                if (_sortColumn != null) return _sortColumn;

                // A missing binding gives an empty string, which is non-null and therefore cached
                // like a real value. SortOrder does the same with "ASC".
                _sortColumn = GetDataDescriptor().GetBinding(ViewDescriptor.BindingType.RelatedSearchSortColumn)
                    ?.Element ?? string.Empty;

                return _sortColumn;
            }
        }

        public string SortOrder
        {
            get
            {
                if (_sortOrder != null) return _sortOrder;

                _sortOrder = GetDataDescriptor().GetBinding(ViewDescriptor.BindingType.RelatedSearchSortOrder)
                    ?.Element ?? "ASC";

                return _sortOrder;
            }
        }

        protected override void PreInitialise()
        {
        }

        public override bool ShouldShow()
        {
            return true;
        }

        public override bool HasClick()
        {
            return true;
        }

        /// <summary>
        /// Returns the current text at once. Until the first background run finishes, each call
        /// starts a run that replaces the text and then calls refresh. Refresh runs on the pool
        /// thread, so the caller's delegate must move its own work to the main thread.
        /// </summary>
        public string GetDetailText(RefreshOnMainThread refresh)
        {
            if (!_loaded)
            {
                Task.Run(() =>
                {
                    _detailText = GetDetailText();
                    _loaded = true;
                    refresh();
                    return _detailText;
                });
            }

            return _detailText;
        }

        private string TokenCountNotInArchived(IDataSetMobile dataSet)
        {
            var tokenIds = dataSet.Tables[0].Rows.Select(r => (int) r["token_id"]).ToArray();
            var tokens = Services.WorkflowEngine.GetManyTokensByIds(tokenIds);
            if (tokens.HasErrors())
            {
                return tokens.GetError().Description;
            }

            // Counts the tokens whose place is not exactly "Archived" and caps the figure shown.
            // With a maximum of 50, a count of 73 or of 50 shows "50+", while 49 shows "49".
            var tokenCount = tokens.GetValue().Count(t => t.CurrentPlace != "Archived");
            if (tokenCount >= Services.Util.MaxRelatedSearchResults)
            {
                return $"{Services.Util.MaxRelatedSearchResults}+";
            }

            return tokenCount.ToString();
        }

        private string GetDetailText()
        {
            var tokenWorkflow = Context.GetWorkflowObject().GetWorkflow();
            var tokenId = Context.GetWorkflowObject().GetTokenId();
            if (RelatedSearchId < 0)
            {
                return "Invalid related search id";
            }

            var options = new Webservices.WorkflowEngine.WorkflowEngineMobile.TokenSearchOptions
            {
                SortOrder = SortOrder, SortColumn = SortColumn
            };
            var results = Services.Util.PerformRelatedSearch(
                Services.Util.GetRelatedSearch(tokenWorkflow, RelatedSearchId),
                options,
                new[] {tokenId});

            // A null result or a result with no tables becomes a message instead of a count, so
            // TokenCountNotInArchived always has a first table to read.
            if (results == null || results.Tables.Count == 0)
            {
                return "Error performing related search";
            }
            return TokenCountNotInArchived(results);
        }
    }
}
