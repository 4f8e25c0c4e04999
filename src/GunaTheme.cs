/*
 * Holds one shared palette, font set and set of corner radii, and builds pre-styled Guna2 controls
 * and a styled DataGridView from them, so every form draws from the same values. The Make*
 * factories return new controls with no parent, which the caller positions and adds to a form.
 * StyleDgv instead changes a grid that already exists. The fonts are static readonly instances
 * created once, when the type is initialised, and every control that uses them shares them, so
 * callers must not dispose them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Guna.UI2.WinForms;

namespace FacturationDZ
{
    /// <summary>Couleurs et styles globaux DigiFact — design Guna UI.</summary>
    internal static class GunaTheme
    {
        // ── Couleurs principales ─────────────────────────────────────────────
        public static readonly Color Primary    = Color.FromArgb(99, 102, 241);   // Indigo
        public static readonly Color PrimaryHover = Color.FromArgb(79, 82, 221);
        public static readonly Color Success    = Color.FromArgb(16, 185, 129);   // Emerald
        public static readonly Color Warning    = Color.FromArgb(245, 158, 11);   // Amber
        public static readonly Color Danger     = Color.FromArgb(239, 68, 68);    // Red
        public static readonly Color Sidebar    = Color.FromArgb(17, 24, 39);     // Gray-900
        public static readonly Color SidebarHover = Color.FromArgb(31, 41, 55);  // Gray-800
        public static readonly Color Border     = Color.FromArgb(226, 232, 240);  // Slate-200
        public static readonly Color Bg         = Color.FromArgb(248, 250, 252);  // Slate-50
        public static readonly Color Card       = Color.White;
        public static readonly Color Text       = Color.FromArgb(15, 23, 42);    // Slate-900
        public static readonly Color Sub        = Color.FromArgb(100, 116, 139); // Slate-500
        public static readonly Color InputBg    = Color.FromArgb(249, 250, 251); // Gray-50
        public static readonly Color AccentBg   = Color.FromArgb(238, 242, 255); // Indigo-50

        // ── Typographie ──────────────────────────────────────────────────────
        public static readonly Font F8   = new Font("Segoe UI", 8f);
        /// <summary>
        /// Sizes are in points. The B suffix marks the bold variants, which the factories use for
        /// buttons and grid headers.
        /// </summary>
        public static readonly Font F9   = new Font("Segoe UI", 9f);
        public static readonly Font F9B  = new Font("Segoe UI", 9f, FontStyle.Bold);
        public static readonly Font F10B = new Font("Segoe UI", 10f, FontStyle.Bold);
        public static readonly Font F11B = new Font("Segoe UI", 11f, FontStyle.Bold);
        public static readonly Font F13B = new Font("Segoe UI", 13f, FontStyle.Bold);

        // ── Rayon de coins ───────────────────────────────────────────────────
        public const int RadiusSm = 6;
        /// <summary>
        /// Used as BorderRadius in pixels. RadiusSm rounds inputs, and RadiusMd is the default for
        /// buttons and cards.
        /// </summary>
        public const int RadiusMd = 10;
        public const int RadiusLg = 14;

        // ── Factory methods ──────────────────────────────────────────────────
        public static Guna2Button MakeButton(string text, Color fillColor, Color foreColor,
            int w = 130, int h = 34, int radius = RadiusMd)
        {
            // The hover fill is the fill colour moved 15% toward white. For example, Primary
            // (99,102,241) becomes (122,124,243), because 156×0.15, 153×0.15 and 14×0.15 truncate
            // to 23, 22 and 2. BorderThickness 0 means the button has no outline.
            return new Guna2Button
            {
                Text        = text,
                Width       = w, Height = h,
                FillColor   = fillColor,
                ForeColor   = foreColor,
                Font        = F9B,
                BorderRadius = radius,
                BorderThickness = 0,
                Animated    = true,
                Cursor      = Cursors.Hand,
                HoverState  = { FillColor = LightenColor(fillColor, 0.15f) }
            };
        }

        public static Guna2Button MakeOutlineButton(string text, Color borderColor, Color foreColor,
            int w = 130, int h = 34, int radius = RadiusMd)
        {
            // The fill is transparent with a 1-pixel border. The hover fill reuses the border's
            // RGB at alpha 20 out of 255, so it gives only a faint tint over whatever lies behind
            // the button.
            return new Guna2Button
            {
                Text        = text,
                Width       = w, Height = h,
                FillColor   = Color.Transparent,
                ForeColor   = foreColor,
                Font        = F9B,
                BorderRadius = radius,
                BorderThickness = 1,
                BorderColor = borderColor,
                Animated    = true,
                Cursor      = Cursors.Hand,
                HoverState  = { FillColor = Color.FromArgb(20, borderColor.R, borderColor.G, borderColor.B) }
            };
        }

        /// <summary>
        /// Moves each channel the given fraction of its distance to 255, and the int cast truncates
        /// toward zero. For factors from 0 to 1 the result already stays within 0..255, so Math.Min
        /// only caps factors above 1. Alpha is not carried over, so the returned colour is always
        /// opaque.
        /// </summary>
        private static Color LightenColor(Color c, float factor)
        {
            int r = c.R + (int)((255 - c.R) * factor);
            int g = c.G + (int)((255 - c.G) * factor);
            int b = c.B + (int)((255 - c.B) * factor);
            return Color.FromArgb(Math.Min(255,r), Math.Min(255,g), Math.Min(255,b));
        }

        /// <summary>
        /// The border turns Primary both on hover and on focus. The default empty placeholder shows
        /// no hint text.
        /// </summary>
        public static Guna2TextBox MakeTextBox(int w = 220, int h = 36, string placeholder = "")
        {
            return new Guna2TextBox
            {
                Width       = w, Height = h,
                FillColor   = Card,
                BorderColor = Border,
                BorderThickness = 1,
                BorderRadius = RadiusSm,
                Font        = F9,
                PlaceholderText = placeholder,
                ForeColor   = Text,
                FocusedState = { BorderColor = Primary },
                HoverState   = { BorderColor = Primary }
            };
        }

        /// <summary>
        /// DropDownList limits the box to choosing listed items, so the user cannot type free text.
        /// Callers must fill Items for it to be usable.
        /// </summary>
        public static Guna2ComboBox MakeComboBox(int width = 180, int h = 36)
        {
            return new Guna2ComboBox
            {
                Width         = width, Height = h,
                FillColor     = Card,
                BorderColor   = Border,
                BorderRadius  = RadiusSm,
                Font          = F9,
                ForeColor     = Text,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FocusedColor  = Primary
            };
        }

        public static Guna2Panel MakeCard(int radius = RadiusMd, int shadowDepth = 3)
        {
            // The border uses CardBorder, not Border, so cards stand out slightly more than
            // inputs.
            return new Guna2Panel
            {
                FillColor       = Card,
                BorderColor     = CardBorder,
                BorderRadius    = radius,
                BorderThickness = 1,
                ShadowDecoration = { Enabled = false, Color = Color.FromArgb(15, 0, 0, 0) }
            };
        }

        /// <summary>
        /// This is declared after MakeCard, but every static field initialiser runs before any
        /// static method of the class executes, so MakeCard always sees this value.
        /// </summary>
        public static readonly Color CardBorder = Color.FromArgb(203, 213, 225);

        /// <summary>
        /// The Short format follows the current culture's short date pattern, so the displayed
        /// layout depends on the machine's regional settings.
        /// </summary>
        public static Guna2DateTimePicker MakeDatePicker(int width = 130, int h = 36)
        {
            return new Guna2DateTimePicker
            {
                Width       = width, Height = h,
                FillColor   = Card,
                BorderColor = Border,
                BorderRadius = RadiusSm,
                Font        = F9,
                ForeColor   = Text,
                Format      = DateTimePickerFormat.Short
            };
        }

        /// <summary>
        /// AutoSize lets the box size itself to its text, which is why no width is set. Unchecked
        /// boxes show a Border outline, and checked boxes fill with Primary.
        /// </summary>
        public static Guna2CheckBox MakeCheckBox(string text)
        {
            return new Guna2CheckBox
            {
                Text       = text,
                Font       = F9,
                ForeColor  = Sub,
                AutoSize   = true,
                CheckedState   = { FillColor = Primary },
                UncheckedState = { BorderColor = Border }
            };
        }

        /// <summary>
        /// Restyles an existing grid in place. RowTemplate.Height applies only to rows created
        /// after this call, so call it before the grid is filled.
        /// </summary>
        public static void StyleDgv(DataGridView dgv)
        {
            dgv.BackgroundColor              = Card;
            dgv.BorderStyle                  = BorderStyle.None;
            dgv.GridColor                    = Border;
            dgv.RowTemplate.Height           = 38;
            dgv.CellBorderStyle              = DataGridViewCellBorderStyle.SingleHorizontal;
            dgv.ColumnHeadersBorderStyle     = DataGridViewHeaderBorderStyle.Single;
            // This must be false, or the header colours and font set below are ignored while
            // visual styles are on.
            dgv.EnableHeadersVisualStyles    = false;
            dgv.RowHeadersVisible            = false;
            // Removes the empty new-row line at the bottom, so rows can only be added by code.
            dgv.AllowUserToAddRows           = false;
            dgv.SelectionMode                = DataGridViewSelectionMode.FullRowSelect;
            // Fill mode stretches the columns to share the grid's full width, so each column's own
            // Width is replaced by the width computed from its FillWeight.
            dgv.AutoSizeColumnsMode          = DataGridViewAutoSizeColumnsMode.Fill;
            dgv.DefaultCellStyle.Font        = F9;
            dgv.DefaultCellStyle.Padding     = new Padding(8, 0, 8, 0);
            // A selected row matches the menu highlight colour.
            dgv.DefaultCellStyle.SelectionBackColor = AccentBg;
            dgv.DefaultCellStyle.SelectionForeColor = Text;
            dgv.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 251, 255);
            dgv.ColumnHeadersDefaultCellStyle.BackColor   = Color.FromArgb(249, 250, 251);
            dgv.ColumnHeadersDefaultCellStyle.ForeColor   = Sub;
            dgv.ColumnHeadersDefaultCellStyle.Font        = F9B;
            dgv.ColumnHeadersDefaultCellStyle.Padding     = new Padding(8, 0, 0, 0);
            // The header selection colours equal the normal header colours, so selecting a header
            // cell produces no visible highlight.
            dgv.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(249, 250, 251);
            dgv.ColumnHeadersDefaultCellStyle.SelectionForeColor = Sub;
            dgv.ColumnHeadersHeight          = 40;
            // Keeps the 40-pixel header height set just above, and stops the user from dragging
            // the headers taller or shorter.
            dgv.ColumnHeadersHeightSizeMode  = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        }
    }
}
