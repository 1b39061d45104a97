/*
 * Backs the help window with an observable list of help items and the index of the selected one.
 * The items come either from a sequence passed to the constructor, copied into a new collection,
 * or from SetDefaultItems, which appends three built-in pages with localized titles. Only
 * SelectedIndex raises change notification, through SetProperty; the list itself is exposed
 * read-only but can be changed in place.
 */
using Ixtevik.XitAssistant.Properties;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Ixtevik.XitAssistant.ViewModel
{
    public class HelpWindowViewModel : ViewModelBase
    {
        private ObservableCollection<HelpItemViewModel> mHelpItems;
        private uint mSelectedIndex;
        public HelpWindowViewModel()
        {
            mHelpItems = new ObservableCollection<HelpItemViewModel>();
        }

        public HelpWindowViewModel(IEnumerable<HelpItemViewModel> helpItemViewModels, uint selectIndex = 0)
        {
            mHelpItems = new ObservableCollection<HelpItemViewModel>(helpItemViewModels);
            // Stored as given; the index is not checked against the number of items.
            mSelectedIndex = selectIndex;
        }

        public ObservableCollection<HelpItemViewModel> HelpItemViewModels { get => mHelpItems; }

        public uint SelectedIndex { get => mSelectedIndex; set => SetProperty(ref mSelectedIndex, value); }

        /// <summary>
        /// Appends rather than replaces, so calling it twice, or after the list-taking constructor,
        /// leaves duplicate pages.
        /// </summary>
        public void SetDefaultItems()
        {
            mHelpItems.Add(new HelpItemViewModel(Resources.TEXT_HELP_ITEM_1, "Help1.png"));
            mHelpItems.Add(new HelpItemViewModel(Resources.TEXT_HELP_ITEM_2, "Help2.png"));
            mHelpItems.Add(new HelpItemViewModel(Resources.TEXT_HELP_ITEM_3, "Help3.png"));
        }
    }
}
