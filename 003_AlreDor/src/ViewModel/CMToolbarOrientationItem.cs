/*
 * Groups three toolbar controls under one Orientation entry: a view-direction item, a rotator and
 * a spin item. The constructor sets the entry's text and image key and creates all three children.
 * The setters are private, so the children are fixed once the object is built, and each change
 * raises a property-changed notification.
 */
using MelteVan;

namespace AlreDor.ViewModel
{
    public class CMToolbarOrientationItem : CMToolbarItem
    {
        private CMToolbarViewDirectionItem _viewDirection;

        public CMToolbarViewDirectionItem ViewDirection
        {
            get => _viewDirection;
            private set
            {
                // Assigning the same child again returns here, so no notification is raised.
                if (Equals(_viewDirection, value))
                    return;
                _viewDirection = value;
                OnPropertyChanged(nameof(ViewDirection));
            }
        }

        private CMToolbarItem _rotate;

        public CMToolbarItem Rotate
        {
            get => _rotate;
            private set
            {
                if (Equals(_rotate, value))
                    return;
                _rotate = value;
                OnPropertyChanged(nameof(Rotate));
            }
        }

        private CMToolbarItem _spin;

        public CMToolbarItem Spin
        {
            get => _spin;
            private set
            {
                if (Equals(_spin, value))
                    return;
                _spin = value;
                OnPropertyChanged(nameof(Spin));
            }
        }

        public CMToolbarOrientationItem()
        {
            Text = "Orientation";
            ImagePath = "Rotator";

            ViewDirection = new CMToolbarViewDirectionItem();
            Rotate = new CMToolbarRotatorItem();
            Spin = new CMToolbarSpinItem();
        }
    }
}
