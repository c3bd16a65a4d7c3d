/*
 * Supplies MAUI controls and character constants for drawing icons from an icon font. FAIconLabel
 * switches a label to that font family, and the Icon class holds single-character strings meant to
 * be placed in such a label's Text. The empty Entry subclass adds no behaviour of its own here.
 */
using Microsoft.Maui.Controls;

namespace RALNEVEX.Renderers
{
    public class EntryWithBottomLineColor: Microsoft.Maui.Controls.Entry
    { }

    public class FAIconLabel: Microsoft.Maui.Controls.Label
    {
        public const string Typeface = "FontAwesome";
        /// <summary>
        /// A call written as new FAIconLabel() binds to this overload rather than the
        /// optional-parameter one, because C# prefers the candidate that needs no default filled
        /// in. Either way FontFamily is set, and only the other overload sets Text.
        /// </summary>
        public FAIconLabel()
        {
            this.FontFamily = Typeface;
        }
        public FAIconLabel(string fontAwesomeIcon = null)
        {
            this.FontFamily = Typeface;
            this.Text = fontAwesomeIcon;
        }
    }

    public static class Icon
    {
        /// <summary>
        /// Each value is a single escaped character that shows as an icon only in a label using
        /// FAIconLabel.Typeface. Bars and Bars_3 hold the same character.
        /// </summary>
        public static readonly string Bars = "\uf0c9";
        public static readonly string User = "\uf007";
        public static readonly string Cog = "\uf013";
        public static readonly string Cogs = "\uf085";
        public static readonly string LogOut = "\uf08b";
        public static readonly string Home = "\uf015";
        public static readonly string CloudUpload = "\uf093";
        public static readonly string Paperclip = "\uf0c6";
        public static readonly string PlusCircle = "\uf055";
        public static readonly string FileAlt = "\uf15c";
        public static readonly string File = "\uf15b";
        public static readonly string Tasks = "\uf0ae";
        public static readonly string List_OL = "\uf0cb";
        public static readonly string Angle_Down = "\uf107";
        public static readonly string Arrow_Down = "\uf063";
        public static readonly string Bars_3 = "\uf0c9";
        public static readonly string List_Alt = "\uf022";
        public static readonly string SiteMap = "\uf0e8";
        public static readonly string Window_Minimize = "\uf2d1";
        public static readonly string Arrow_Left = "\uf060";
        public static readonly string Arrow_Right = "\uf061";
        public static readonly string Camera = "\uf030";
        public static readonly string VideoCamera = "\uf03d";
        public static readonly string FileVideo = "\uf1c8";
        public static readonly string FileImage = "\uf1c5";
        public static readonly string Comment = "\uf075";
        public static readonly string Trash = "\uf1f8";
        public static readonly string Play_Circle = "\uf144";
        public static readonly string Sort_AZDown = "\uf15d";
        public static readonly string Sort_19Down = "\uf162";
    }
}
