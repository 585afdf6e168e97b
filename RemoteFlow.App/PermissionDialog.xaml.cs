/*
 * Lets the user edit a Unix-style octal permission mode either as text or through check boxes for
 * the special, owner, group and public bits, keeping the two views in sync. Check changes rebuild
 * the text, and valid text edits update the boxes. A shared _updating flag stops each programmatic
 * update from triggering the opposite handler. Apply validates and parses the text into Mode and
 * closes with a true result.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RemoteFlow.App
{
    public partial class PermissionDialog
    {
        /// <summary>
        /// Set while code writes to the text box or check boxes, so the change handlers this
        /// triggers return early instead of echoing the update back.
        /// </summary>
        private bool _updating;

        /// <summary>
        /// Numeric mode assigned only when Apply succeeds; for example, "0755" yields 493.
        /// </summary>
        public int Mode { get; private set; }
        public bool ApplyRecursively => RecursiveBox.IsChecked == true;

        public PermissionDialog(string targetDescription, string initialMode, bool showRecursive)
        {
            InitializeComponent();
            IntroText.Text = $"Select the new permissions for {targetDescription}.";
            RecursiveBox.Visibility = showRecursive ? Visibility.Visible : Visibility.Collapsed;
            SetModeText(initialMode);
            Loaded += (_, _) => ModeBox.Focus();
        }

        private void SetModeText(string mode)
        {
            string normalized = NormalizeMode(mode);
            _updating = true;
            ModeBox.Text = normalized;
            UpdateChecksFromMode(normalized);
            _updating = false;
        }

        private static string NormalizeMode(string mode)
        {
            // Blank input falls back to 0755, and three digits such as "644" become "0644";
            // anything that is still not four octal digits is replaced by "0755".
            string trimmed = string.IsNullOrWhiteSpace(mode) ? "0755" : mode.Trim();
            if (trimmed.Length == 3)
            {
                trimmed = "0" + trimmed;
            }

            return trimmed.Length == 4 && trimmed.All(static c => c >= '0' && c <= '7') ? trimmed : "0755";
        }

        private void UpdateChecksFromMode(string text)
        {
            // Invalid text leaves the boxes untouched; the leading digit of a four-digit mode
            // holds the special bits.
            if (text.Length is not (3 or 4) || text.Any(static c => c is < '0' or > '7'))
            {
                return;
            }

            // Example: "755" pads to "0755", so special 0 clears all three boxes, owner 7 sets
            // read, write and execute, and group and public 5 set read and execute.
            string padded = text.PadLeft(4, '0');
            SetBits(SetUserId, SetGroupId, StickyBit, padded[0] - '0');
            SetBits(OwnerRead, OwnerWrite, OwnerExecute, padded[1] - '0');
            SetBits(GroupRead, GroupWrite, GroupExecute, padded[2] - '0');
            SetBits(PublicRead, PublicWrite, PublicExecute, padded[3] - '0');
        }

        private static void SetBits(
            CheckBox first,
            CheckBox second,
            CheckBox third,
            int digit)
        {
            // Bit 4 maps to the first box, 2 to the second, 1 to the third.
            first.IsChecked = (digit & 0b100) != 0;
            second.IsChecked = (digit & 0b010) != 0;
            third.IsChecked = (digit & 0b001) != 0;
        }

        private void PermissionBox_Changed(object sender, RoutedEventArgs e)
        {
            // Also skips events raised before the window finishes initializing.
            if (_updating || !IsInitialized)
            {
                return;
            }

            int specialValue = GetBits(SetUserId, SetGroupId, StickyBit);
            int ownerValue = GetBits(OwnerRead, OwnerWrite, OwnerExecute);
            int groupValue = GetBits(GroupRead, GroupWrite, GroupExecute);
            int publicValue = GetBits(PublicRead, PublicWrite, PublicExecute);

            _updating = true;
            // Always writes four digits; owner read and write alone gives "0600".
            ModeBox.Text = $"{specialValue}{ownerValue}{groupValue}{publicValue}";
            // Keeps the caret at the end so further typing appends after the rewritten text.
            ModeBox.CaretIndex = ModeBox.Text.Length;
            _updating = false;
        }

        private static int GetBits(
            CheckBox first,
            CheckBox second,
            CheckBox third)
        {
            return (first.IsChecked == true ? 0b100 : 0)
                + (second.IsChecked == true ? 0b010 : 0)
                + (third.IsChecked == true ? 0b001 : 0);
        }

        private void ModeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updating)
            {
                return;
            }

            string text = ModeBox.Text.Trim();
            // Partial or invalid text while typing is ignored, so the boxes keep their last valid
            // state.
            if (text.Length is not (3 or 4) || text.Any(static c => c is < '0' or > '7'))
            {
                return;
            }

            _updating = true;
            UpdateChecksFromMode(text);
            _updating = false;
        }

        private void ModeBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects typed text containing anything other than digits 0 to 7.
            e.Handled = !Regex.IsMatch(e.Text, "^[0-7]+$");
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            string text = ModeBox.Text.Trim();
            // Validated again here because the text box can still hold an incomplete or otherwise
            // invalid value.
            if (text.Length is < 3 or > 4 || text.Any(static c => c is < '0' or > '7'))
            {
                MessageBox.Show(
                    this,
                    "Enter a valid three- or four-digit octal mode between 000 and 7777.",
                    "Invalid permissions",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                ModeBox.Focus();
                ModeBox.SelectAll();
                return;
            }

            int mode = 0;
            foreach (char ch in text)
            {
                // Octal parse: "0755" gives ((0*8+7)*8+5)*8+5 = 493.
                mode = mode * 8 + ch - '0';
            }

            Mode = mode;
            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = true;
        }
    }
}
