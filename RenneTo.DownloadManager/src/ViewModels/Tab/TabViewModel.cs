/*
 * Holds the bindable state of one tab in the main window's tab strip: its type, display name,
 * active and enabled flags, and an item-count badge.
 */
using RenneTo.DownloadManager.Utils.Extensions;
using RenneTo.DownloadManager.ViewModel.Base;

namespace RenneTo.DownloadManager.ViewModels.Tab
{
    public class TabViewModel : BaseObservableObject
    {
        private bool _isActive;
        private bool _isEnabled;
        private int _itemsCount;

        public TabType TabType { get; private set; }
        public string TabValue => TabType.ToString();
        /// <summary>
        /// The display name comes from the enum value's Description extension, while TabValue uses
        /// the raw enum name.
        /// </summary>
        public string TabName => TabType.Description();
        public bool IsActive
        {
            get { return _isActive; }
            set { Set(ref _isActive, value); }
        }
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { Set(ref _isEnabled, value); }
        } 
        public int ItemsCount
        {
            get { return _itemsCount; }
            set 
            { 
                Set(ref _itemsCount, value);
                // The badge shows only for a positive count, so it is re-notified with the count;
                // setting 0 hides it.
                NotifyPropertyChanged(() => ItemsCountIsVisible);
            }
        }
        public bool ItemsCountIsVisible => ItemsCount > 0;

        public TabViewModel(TabType tabType, bool isActive = false, bool isEnabled = true, int itemsCount = 0)
        {
            TabType = tabType;
            IsActive = isActive;
            IsEnabled = isEnabled;
            ItemsCount = itemsCount;
        }
    }
}
