/*
 * Holds one overlay command's key, caption and action, and keeps the text of an attached menu item
 * in step with the caption.
 */
using System;
using System.Windows.Input;
using Dordatia.Utils;
using FormsMenuItem = System.Windows.Forms.MenuItem;

namespace Dordatia.Moon
{
    public class OverlayCommand : NotifyPropertyChanged
    {
        private string _caption;
        public Action Action { get; set; }
        public string Caption
        {
            get { return _caption; }
            // Change notification goes out under the name CaptionUpper, and the menu item is
            // updated only when the value actually changed.
            set { if (SetProperty(ref _caption, value, nameof(CaptionUpper)) && MenuItem != null) { MenuItem.Text = value; } }
        }

        public string CaptionUpper => Caption.ToUpper();

        public Key Key { get; internal set; }

        public string KeyName => Key.ToString();
        internal FormsMenuItem MenuItem { get; set; }
    }
}
