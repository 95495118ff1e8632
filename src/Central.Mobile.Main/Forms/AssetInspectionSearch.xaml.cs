/*
 * A popup page that lets the user choose which asset field to search by and type search text,
 * exposing both through read-only properties. The field button opens an action sheet and maps the
 * choice to a button label and an enum value. The search button copies the entered text and then
 * closes the popup, so both properties hold their final values once it has been popped.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Animations;

namespace Central.Mobile.Main.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssetInspectionSearch : PopupPage
    {
        /// <summary>
        /// Keeps the enum's default value until the user picks a field.
        /// </summary>
        public AssetInspections.SearchSortField SelectedSearchSortField { get; private set; }

        /// <summary>
        /// Starts as an empty string, so it is never null if the popup closes before search is
        /// pressed.
        /// </summary>
        public string SearchText { get; private set; } = "";

        public AssetInspectionSearch()
        {
            InitializeComponent();
        }

        async void SearchFieldButton_Pressed(object sender, EventArgs e)
        {
            var searchField = await DisplayActionSheet(
                "Search Field",
                "Cancel",
                null,
                "Name",
                "Serial No.",
                "Code",
                "Model");

            // A "Cancel" result or a dismissed sheet matches no case, which leaves the current
            // label and field unchanged.
            switch (searchField)
            {
                case "Name":
                    SearchFieldButton.Text = "Asset Name";
                    SelectedSearchSortField = AssetInspections.SearchSortField.Name;
                    break;

                case "Serial No.":
                    SearchFieldButton.Text = "Asset Serial No.";
                    SelectedSearchSortField = AssetInspections.SearchSortField.SerialNo;
                    break;

                case "Code":
                    SearchFieldButton.Text = "Asset Code";
                    SelectedSearchSortField = AssetInspections.SearchSortField.Code;
                    break;

                case "Model":
                    SearchFieldButton.Text = "Asset Model";
                    SelectedSearchSortField = AssetInspections.SearchSortField.Model;
                    break;
            }
        }

        async void SearchButton_Pressed(object sender, EventArgs e)
        {
            // The text is copied before popping, so it is already set when the page leaves the
            // popup stack.
            SearchText = SearchTextEntry.Text;

            await PopupNavigation.Instance.PopAsync();
        }
    }
}
