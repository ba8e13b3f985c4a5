/*
 * Checks the OverlayCommand Caption setter. A new value raises PropertyChanged only for
 * CaptionUpper and copies the text to the linked MenuItem. An equal value raises nothing and
 * leaves the MenuItem untouched.
 */
using System.Collections.Generic;
using Xunit;

namespace Dordatia.Moon.Tests
{
    public class OverlayCommandTests
    {
        [Fact]
        public void NewCaptionRaisesCaptionUpperAndUpdatesMenuItem()
        {
            var menuItem = new System.Windows.Forms.MenuItem("Share");
            var command = new OverlayCommand { Caption = "Share", MenuItem = menuItem };
            var raised = new List<string>();
            // Subscribing after the object initializer keeps the initial Caption assignment out of
            // the recorded notifications.
            command.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            command.Caption = "Share to chat";

            Assert.Equal(new[] { nameof(OverlayCommand.CaptionUpper) }, raised);
            Assert.Equal("SHARE TO CHAT", command.CaptionUpper);
            Assert.Equal("Share to chat", menuItem.Text);
        }

        [Fact]
        public void SameCaptionRaisesNothingAndLeavesMenuItemAlone()
        {
            // The menu text deliberately differs from the caption, so any write to the MenuItem
            // during an unchanged assignment would show up.
            var menuItem = new System.Windows.Forms.MenuItem("Renamed in menu");
            var command = new OverlayCommand { Caption = "Share", MenuItem = menuItem };
            var raised = new List<string>();
            command.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            command.Caption = "Share";

            Assert.Empty(raised);
            Assert.Equal("Renamed in menu", menuItem.Text);
        }
    }
}
