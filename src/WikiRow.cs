/*
 * Holds plain data for one list row: title, subtitle, value, accent brush, a free Tag and search
 * text, plus an icon looked up by name through Wiki.Icon on every read.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace RobRunTurkce
{
    internal sealed class GuideItem { public string Kind; public object Value; }

    public sealed class WRow
    {
        public string IconName;

        public ImageSource Icon => Wiki.Icon(IconName);
        /// <summary>
        /// Gives the title's first character, or an empty string for a null or empty title.
        /// </summary>
        public string Initial => string.IsNullOrEmpty(Title) ? "" : Title.Substring(0, 1);
        public string Title { get; set; }
        public string Sub { get; set; }
        public string Value { get; set; }
        public Brush Accent { get; set; } = Brushes.Transparent;
        public object Tag;
        public string Search;
    }

}
