/*
 * A Xamarin.Forms page that lists asset inspections, narrows them by a pass/fail result filter and
 * a text search on one field, sorts them by a chosen field and splits them into pages of ten.
 * Assigning Inspections replaces the source list and copies it straight into FilteredInspections,
 * the list the page binds to. UpdateFilteredList rebuilds that list from the private filter,
 * search, sort and page fields that the tap handlers set. Tapping an item or its detail button
 * broadcasts a MessagingCenter message and remembers the item. When the page next appears, it
 * refreshes the list and scrolls back to that item.
 */
namespace Central.Mobile.Main.Forms
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AppCenter.Crashes;
    using Rg.Plugins.Popup.Services;
    using static Services;
    using Ui.Checklists;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using Xamarin.Forms.PlatformConfiguration;
    using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
    using Xamarin.Forms.Xaml;
    using ZXing.Mobile;

    /// <summary> AssetInspections.  </summary>
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class AssetInspections: ContentPage
    {
        #region Messages

        /// <summary>
        /// Message names sent by this page. Every instance sends with the one static Sender object,
        /// so subscribers that pass it as the source only receive messages from this page class.
        /// </summary>
        public static class Messages
        {
            /// <summary> Sender object used for messages. </summary>
            public static object Sender { get; } = new object ();
            /// <summary> Request the details of an asset. </summary>
            public const string OpenAssetDetails = "OpenAssetDetails";
            /// <summary> Open the selected inspection. </summary>
            public const string OpenInspection = "OpenInspection";
        } // Messages

        #endregion // Messages

        #region Public Properties

        /// <summary> _inspections. </summary>
        List<AssetInspection> _inspections = new List<AssetInspection> ();
        /// <summary> Inspections. </summary>
        public List<AssetInspection> Inspections
        {
            get
            {
                return _inspections;
            }

            set
            {
                // The order matters: the source list is stored and announced first, and then the
                // bound list is set to the same list unfiltered, unsorted and unpaged until
                // UpdateFilteredList next runs.
                _inspections = value;
                OnPropertyChanged (nameof (Inspections));
                FilteredInspections = value;
            }
        }
        /// <summary> _filteredInspections. </summary>
        List<AssetInspection> _filteredInspections = new List<AssetInspection> ();
        /// <summary>
        /// The list the view shows. After UpdateFilteredList it holds one page of at most PAGE_SIZE
        /// matches when more than PAGE_SIZE items pass the filter and search.
        /// </summary>
        public List<AssetInspection> FilteredInspections
        {
            get
            {
                return _filteredInspections;
            }

            private set
            {
                _filteredInspections = value;
                OnPropertyChanged (nameof (FilteredInspections));
            }
        }

        /// <summary> _onDetailButton. </summary>
        Command<AssetInspection> _onDetailButton;
        /// <summary> Gets the ondetailbutton. </summary>
        ///
        /// <value> The ondetailbutton. </value>
        public Command<AssetInspection> OnDetailButton => _onDetailButton ?? (_onDetailButton = new Command<AssetInspection> (
            inspection =>
            {
                // The command is created on first access and reused afterwards, so the binding
                // always gets the same instance.
                ShowAssetDetails (inspection);
            }));

        #endregion //Public Properties

        #region Private Methods

        /// <summary> Shows the asset details. </summary>
        /// <param name="inspection"> The inspection. </param>
        void ShowAssetDetails (AssetInspection inspection)
        {
            // Sends only the asset token id as an int, then remembers the inspection so
            // ScrollToTappedInspection can return to it when the page reappears.
            MessagingCenter.Send<object, int> (Messages.Sender, Messages.OpenAssetDetails, inspection.AssetTokenId);
            _tappedInspection = inspection;
        }
        #endregion // Private Methods

        #region Private Stuff

        /// <summary>
        /// Number of items per page. When the filtered count is at or below this value, the pager
        /// is hidden.
        /// </summary>
        const int PAGE_SIZE = 10;
        AssetInspection _tappedInspection;

        /// <summary>
        /// Result filters map onto PassFailResult in UpdateFilteredList: Passed keeps Pass or
        /// Rectified, Failed keeps Fail, NotInspected keeps None, and None keeps everything.
        /// </summary>
        enum ResultFilter
        {
            None = 0,
            Passed,
            Failed,
            NotInspected,
        }

        /// <summary>
        /// One enum serves both as the field that is searched and as the field that is sorted on.
        /// The two choices are kept apart in _searchField and _sortField.
        /// </summary>
        public enum SearchSortField: int {
            Name,
            SerialNo,
            Model,
            Code,
        }

        ResultFilter _resultFilter = ResultFilter.None;
        SearchSortField _sortField = SearchSortField.Name;
        SearchSortField _searchField = SearchSortField.Name;
        string _searchText;
        /// <summary>
        /// _currentPage is zero-based. _pageCount is only recomputed when more than PAGE_SIZE items
        /// match, and keeps its last value otherwise.
        /// </summary>
        int _pageCount = 1;
        int _currentPage = 0;

        public AssetInspections ()
        {
            InitializeComponent ();

            BindingContext = this;
            // The bar showing the active search stays hidden until SetSearch receives non-blank
            // text.
            CurrentSearchBar.IsVisible = false;

            FilterButton.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(FilterButtonTap)
            });

            SortingImage.GestureRecognizers.Add (new TapGestureRecognizer ()
            {
                Command = new Command (SortingImageTap),
            });

            SearchImage.GestureRecognizers.Add (new TapGestureRecognizer ()
            {
                Command = new Command (SearchImageTap),
            });

            BarcodeImage.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(BarcodeImageTap),
            });

            CloseSearchImage.GestureRecognizers.Add (new TapGestureRecognizer ()
            {
                Command = new Command (
                    () =>
                    {
                        // Blank text takes the clearing path in SetSearch, so the search field is
                        // kept while the text and the bar are cleared.
                        SetSearch (_searchField, string.Empty);
                    }),
            });

            PrevPage.GestureRecognizers.Add (new TapGestureRecognizer ()
            {
                Command = new Command (
                    () =>
                    {
                        ShowPrevPage ();
                    }),
            });

            NextPage.GestureRecognizers.Add (new TapGestureRecognizer ()
            {
                Command = new Command (
                    () =>
                    {
                        ShowNextPage ();
                    }),
            });
        }

        /// <summary>
        /// Filters Inspections by result, then by search text, then sorts and slices out the
        /// current page. resetPage true starts from the first page, which is used whenever the
        /// filter or search changes.
        /// </summary>
        public void UpdateFilteredList (bool resetPage)
        {
            List<AssetInspection> filtered = new List<AssetInspection> ();

            if (resetPage)
                _currentPage = 0;

            foreach (var inspection in Inspections)
            {
                if (_resultFilter != ResultFilter.None)
                {
                    // The stored result is cast to PassFailResult so it can be compared against
                    // the enum values that each filter accepts.
                    var result = (AssetInspection.PassFailResult)inspection.ResponseSet.Detail.InspectionResult;

                    switch (_resultFilter)
                    {
                        case ResultFilter.Passed:
                            if (
                                result != AssetInspection.PassFailResult.Pass &&
                                result != AssetInspection.PassFailResult.Rectified)
                            {
                                continue;
                            }
                            break;

                        case ResultFilter.Failed:
                            if (result != AssetInspection.PassFailResult.Fail)
                            {
                                continue;
                            }
                            break;

                        case ResultFilter.NotInspected:
                            if (result != AssetInspection.PassFailResult.None)
                            {
                                continue;
                            }
                            break;
                    }
                }

                // The search is a case-insensitive substring match on the chosen field, done by
                // lowering both sides. Blank or whitespace text skips the search entirely.
                if (!string.IsNullOrWhiteSpace (_searchText))
                {
                    switch (_searchField)
                    {
                        case SearchSortField.Name:
                            if (!inspection.AssetName.ToLower ().Contains (_searchText.ToLower ()))
                                continue;
                            break;

                        case SearchSortField.SerialNo:
                            if (!inspection.AssetSerialNo.ToLower ().Contains (_searchText.ToLower ()))
                                continue;
                            break;

                        case SearchSortField.Model:
                            if (!inspection.AssetModel.ToLower ().Contains (_searchText.ToLower ()))
                                continue;
                            break;

                        case SearchSortField.Code:
                            if (!inspection.AssetCode.ToLower ().Contains (_searchText.ToLower ()))
                                continue;
                            break;
                    }
                }

                filtered.Add (inspection);
            }

            // Name sorts plainly. The other fields first order on whether the value is blank, and
            // since false sorts before true, items with a blank value go to the end. Ties are then
            // ordered by the value itself.
            switch (_sortField)
            {
                case SearchSortField.Name:
                    filtered = filtered.OrderBy (a => a.AssetName).ToList ();
                    break;

                case SearchSortField.SerialNo:
                    filtered = filtered.OrderBy (a => string.IsNullOrWhiteSpace (a.AssetSerialNo)).ThenBy (a => a.AssetSerialNo).ToList ();
                    break;

                case SearchSortField.Model:
                    filtered = filtered.OrderBy (a => string.IsNullOrWhiteSpace (a.AssetModel)).ThenBy (a => a.AssetModel).ToList ();
                    break;

                case SearchSortField.Code:
                    filtered = filtered.OrderBy (a => string.IsNullOrWhiteSpace (a.AssetCode)).ThenBy (a => a.AssetCode).ToList ();
                    break;
            }

            if (filtered.Count > PAGE_SIZE)
            {
                PagerLayout.IsVisible = true;
                // Example: 23 matches give Ceiling(2.3) = 3 pages. On page index 2 the label reads
                // "Page 3/3", and the loop copies items 20 to 22 before index reaches the count
                // and stops.
                _pageCount = (int)Math.Ceiling (filtered.Count / (double)PAGE_SIZE);
                // The current page is clamped because a refresh with resetPage false can follow a
                // change that shrinks the list. For example, if page index 4 was showing and only
                // 3 pages now exist, index 2 is shown.
                _currentPage = Math.Min (_currentPage, _pageCount - 1);
                PageLabel.Text = $"Page {_currentPage + 1}/{_pageCount}";

                List<AssetInspection> pageList = new List<AssetInspection> ();
                int index = _currentPage * PAGE_SIZE;
                for (int i = 0; i < PAGE_SIZE; i++)
                {
                    if (index >= filtered.Count)
                        break;

                    pageList.Add (filtered[index++]);
                }
                filtered = pageList;
            }
            else
            {
                // At PAGE_SIZE items or fewer, the whole filtered list is shown and the pager is
                // hidden. _currentPage is left unchanged.
                PagerLayout.IsVisible = false;
            }

            FilteredInspections = filtered;
        }

        /// <summary>
        /// Does nothing when no item was tapped since the last call. Otherwise it queues a scroll
        /// on the main thread and clears the remembered item, so a later appearance does not scroll
        /// again.
        /// </summary>
        public void ScrollToTappedInspection ()
        {
            // Wait until layout is finished, then scroll to item.
            if (_tappedInspection == null)
                return;

            MainThread.BeginInvokeOnMainThread (() =>
            {
                InspectionsList.ScrollTo (_tappedInspection, -1, position : ScrollToPosition.Start, animate: false);
            });

            _tappedInspection = null;
        }

        /// <summary>
        /// Blank text clears the search, hides the bar and keeps the previous field. Otherwise the
        /// field and text are stored, the list is refiltered from page 0, and the bar label shows a
        /// field prefix followed by the text, for example "Code: " followed by the search text.
        /// </summary>
        void SetSearch (SearchSortField sortField, string searchText)
        {
            if (string.IsNullOrWhiteSpace (searchText))
            {
                CurrentSearchBar.IsVisible = false;
                _searchText = string.Empty;
                UpdateFilteredList (resetPage: true);
                return;
            }

            _searchField = sortField;
            _searchText = searchText;
            UpdateFilteredList (resetPage: true);

            switch (_searchField)
            {
                case SearchSortField.Name:
                    SearchTextLabel.Text = "Name: "; 
                    break;

                case SearchSortField.SerialNo:
                    SearchTextLabel.Text = "Serial No: ";
                    break;

                case SearchSortField.Model:
                    SearchTextLabel.Text = "Model: ";
                    break;

                case SearchSortField.Code:
                    SearchTextLabel.Text = "Code: ";
                    break;
            }
            SearchTextLabel.Text += _searchText;
            CurrentSearchBar.IsVisible = true;
        }

        #endregion // Private Stuff

        #region Gesture Handlers

        /// <summary>
        /// Cancel or dismissing the sheet returns a value that matches no case, so the default
        /// branch leaves the filter, the label and the list untouched.
        /// </summary>
        async void FilterButtonTap ()
        {
            var action = await DisplayActionSheet (
                title: "Filter List",
                cancel: "Cancel",
                destruction: null,
                buttons: new string[]
                {
                    "Show All",
                    "Passed Only",
                    "Failed Only",
                    "Not Inspected",
                });

            switch (action)
            {
                case "Show All":
                    _resultFilter = ResultFilter.None;
                    FilterLabel.Text = "All Inspections";
                    break;

                case "Passed Only":
                    _resultFilter = ResultFilter.Passed;
                    FilterLabel.Text = "Passed";
                    break;

                case "Failed Only":
                    _resultFilter = ResultFilter.Failed;
                    FilterLabel.Text = "Failed";
                    break;

                case "Not Inspected":
                    _resultFilter = ResultFilter.NotInspected;
                    FilterLabel.Text = "To Inspect";
                    break;

                default:
                    return;
            }

            // A new result filter can change the number of pages, so the list restarts at the
            // first page.
            UpdateFilteredList (resetPage: true);
        }

        /// <summary>
        /// Unlike the filter sheet, there is no default return here, so cancelling still refreshes
        /// the list with the existing sort. resetPage false keeps the current page index.
        /// </summary>
        async void SortingImageTap ()
        {
            var action = await DisplayActionSheet (
                title: "Sort List",
                cancel: "Cancel",
                destruction: null,
                buttons: new string[]
                {
                    "Name",
                    "Serial No.",
                    "Model",
                    "Code"
                });

            switch (action)
            {

                case "Name":
                    _sortField = SearchSortField.Name;
                    break;

                case "Serial No.":
                    _sortField = SearchSortField.SerialNo;
                    break;

                case "Model":
                    _sortField = SearchSortField.Model;
                    break;

                case "Code":
                    _sortField = SearchSortField.Code;
                    break;
            }

            UpdateFilteredList (resetPage: false);
        }

        /// <summary>
        /// The popup's chosen field and text are applied when it disappears. If the popup closes
        /// with blank text, any active search is cleared.
        /// </summary>
        async void SearchImageTap ()
        {
            AssetInspectionSearch searchPage = new AssetInspectionSearch ();

            searchPage.Disappearing += (s, e) => {
                SetSearch (searchPage.SelectedSearchSortField, searchPage.SearchText);
            };

            await PopupNavigation.Instance.PushAsync (searchPage);
        }

        /// <summary>
        /// A scanned barcode always searches the Code field. When the scan returns null, the
        /// current search is left as it was.
        /// </summary>
        async void BarcodeImageTap ()
        {
            var result = await MobileBarcodeScannerFactory.GetScanner ().Scan ();

            if (result != null)
            {
                SetSearch (SearchSortField.Code, result.Text);
            }
        }

        /// <summary>
        /// Clearing SelectedItem fires this handler again with an empty selection, which the count
        /// check ignores. It also allows the same item to be tapped again later.
        /// </summary>
        void InspectionsList_SelectionChanged (object sender, SelectionChangedEventArgs e)
        {
            if (e.CurrentSelection.Count > 0)
            {
                if (e.CurrentSelection[0] is AssetInspection inspection)
                {
                    MessagingCenter.Send<object, AssetInspection> (Messages.Sender, Messages.OpenInspection, inspection);
                    InspectionsList.SelectedItem = null;
                    _tappedInspection = inspection;
                }
            }
        }

        /// <summary>
        /// Stops at the first page. The refresh keeps the page index, which UpdateFilteredList
        /// still clamps to the valid range.
        /// </summary>
        void ShowPrevPage ()
        {
            if (_currentPage == 0)
                return;

            _currentPage--;
            UpdateFilteredList (resetPage: false);
        }

        /// <summary>
        /// Stops at the last page known from the most recent refresh that had more than PAGE_SIZE
        /// matches.
        /// </summary>
        void ShowNextPage ()
        {
            if (_currentPage == _pageCount - 1)
                return;

            _currentPage++;
            UpdateFilteredList (resetPage: false);
        }

        /// <summary>
        /// Waits 150 ms, queues a list refresh on the main thread that keeps the current page, and
        /// then asks for the scroll back to the tapped item.
        /// </summary>
        async void ContentPage_Appearing (object sender, EventArgs e)
        {
            await Task.Delay (150);
            MainThread.BeginInvokeOnMainThread (() =>
            {
                UpdateFilteredList (resetPage: false);
            });


            ScrollToTappedInspection ();
        }

        #endregion // Gesture Handlers
    }
}
