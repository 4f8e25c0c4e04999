/*
 * Feeds the theme's colours to the WinForms professional renderer for menus and tool strips. It
 * only takes effect once an instance is passed to a ToolStripProfessionalRenderer that is assigned
 * to a strip. Each override reads a GunaTheme field, so a palette change there also changes the
 * menus.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FacturationDZ
{
    /// <summary>Couleurs pour ToolStrip/MenuStrip avec thème Guna cohérent.</summary>
    public class GunaMenuColors : ProfessionalColorTable
    {
        public override Color MenuItemSelected             => GunaTheme.AccentBg;
        /// <summary>
        /// Equal begin and end colours make each gradient render as a flat fill.
        /// </summary>
        public override Color MenuItemSelectedGradientBegin => GunaTheme.AccentBg;
        public override Color MenuItemSelectedGradientEnd   => GunaTheme.AccentBg;
        /// <summary>
        /// Selected or pressed items show a Primary border around an AccentBg fill.
        /// </summary>
        public override Color MenuItemBorder               => GunaTheme.Primary;
        public override Color MenuItemPressedGradientBegin  => GunaTheme.AccentBg;
        public override Color MenuItemPressedGradientEnd    => GunaTheme.AccentBg;
        public override Color MenuBorder                   => GunaTheme.Border;
        public override Color ToolStripDropDownBackground  => GunaTheme.Card;
        public override Color ImageMarginGradientBegin     => GunaTheme.Card;
        public override Color ImageMarginGradientMiddle    => GunaTheme.Card;
        public override Color ImageMarginGradientEnd       => GunaTheme.Card;
        public override Color MenuStripGradientBegin       => GunaTheme.Card;
        public override Color MenuStripGradientEnd         => GunaTheme.Card;
        public override Color SeparatorDark                => GunaTheme.Border;
        public override Color SeparatorLight               => GunaTheme.Card;
    }
}
