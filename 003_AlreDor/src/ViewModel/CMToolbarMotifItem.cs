/*
 * A toolbar item with the text and image key "Motif" that adds an IsGrouped flag. The flag starts
 * true and raises a change notification only when its value actually changes.
 */
using MelteVan;

namespace AlreDor.ViewModel
{
    public class CMToolbarMotifItem : CMToolbarItem
    {
        private bool _isGrouped;

        public bool IsGrouped
        {
            get { return _isGrouped; }
            set
            {
                if (_isGrouped == value) return;
                _isGrouped = value;
                OnPropertyChanged(nameof(IsGrouped));
            }
        }
        
        
        public CMToolbarMotifItem()
        {
            Text = "Motif";
            ImagePath = "Motif";
            IsGrouped = true;
        }
    }
}
