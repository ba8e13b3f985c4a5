/*
 * Data holder for a named theme: an id, a storyboard, and border and hint colours.
 */
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Sdrv
{
    public class Theme
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Storyboard Storyboard { get; set; }
        public Color BorderColor { get; set; }
        public Color HintColor { get; set; }
    }
}
