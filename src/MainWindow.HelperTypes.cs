/*
 * Nested helper types: a matcher that compares a control's automation name with a label, a holder
 * for a dialog, and a per-type static slot for a name function.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;

namespace PdfG;

public partial class MainWindow : ThemedWindow
{
    private sealed class AutomationLabelMatch<T> where T : DependencyObject
    {
        public string label;

        internal bool Matches(T control)
        {
            // Trailing spaces and asterisks are trimmed from both sides, so a name of "Email *"
            // matches the label "Email".
            return AutomationProperties.GetName(control).TrimEnd(' ', '*') == label.TrimEnd(' ', '*');
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct DialogHolder
    {
        public FormDialog dialog;
    }

    private static class Design<T> where T : DependencyObject
    {
        /// <summary>
        /// Each type argument T gets its own separate static field.
        /// </summary>
        public static Func<T, string> AutomationName;
    }
}
