/*
 * Holds the bindable state of one list item for a WPF view: check state, loading and failure
 * flags, display text, icon and corner radius. Each property raises PropertyChanged through one
 * shared helper, and only when its value actually changes. Setting ExeForIcon loads an icon for
 * the given path into Image. Changing Loading also announces TagValue, which is derived from it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

namespace VaInstallerNet
{
    public class ItemModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Nullable so the check state can hold a third, indeterminate value besides true and
        /// false.
        /// </summary>
        bool? _isChecked;
        bool _failed;
        bool _loading;
        bool _interactive;
        string _name;
        bool _threeState;
        string _toggleId;
        string _note;
        ImageSource _image;
        public bool Interactive { get => _interactive; set => SetProperty(ref _interactive, value, nameof(Interactive)); }
        private double _cornerRadius = 6;
        public double CornerRadius { get => _cornerRadius; set => SetProperty(ref _cornerRadius, value, nameof(CornerRadius)); }
        public bool ThreeState { get => _threeState; set => SetProperty(ref _threeState, value, nameof(ThreeState)); }
        public string ToggleId { get => _toggleId; set => SetProperty(ref _toggleId, value, nameof(ToggleId)); }
        public string Name { get => _name; set => SetProperty(ref _name, value, nameof(Name)); }
        public string Note { get => _note; set => SetProperty(ref _note, value, nameof(Note)); }
        public ImageSource Image { get => _image; set => SetProperty(ref _image, value, nameof(Image)); }
        /// <summary>
        /// Write-only: a blank or whitespace path is ignored and Image keeps its previous icon. The
        /// ExeForIcon notification fires after Image has already raised its own.
        /// </summary>
        public string ExeForIcon { set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    Image = NativeMethods.GetIcon(value, false, false);
                    OnPropertyChanged(nameof(ExeForIcon));
                }
            }
        }
        public bool HasFailed { get => _failed; set => SetProperty(ref _failed, value, nameof(HasFailed)); }
        /// <summary>
        /// Has no backing field, so the Loading setter must announce its change. It yields
        /// "Loading" while loading and null otherwise.
        /// </summary>
        public object TagValue => Loading ? "Loading" : null;
        public bool Loading
        {
            get => _loading; 
            set 
            { 
                // TagValue is re-announced only on a real change, not when the same value is set
                // twice.
                if (SetProperty(ref _loading, value, nameof(Loading)))
                {
                    OnPropertyChanged("TagValue");
                }
            }
        }
        public bool? IsChecked { get => _isChecked; set => SetProperty(ref _isChecked, value, nameof(IsChecked)); }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Uses the type's default equality, so setting Name to an equal string returns false and
        /// raises nothing. Callers chain extra notifications on a true result.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // When there are no subscribers, nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
