/*
 * Builds a modal editor for PDF form fields and reports only the values the user actually changed.
 * The constructor groups the incoming fields and creates one labelled control per group. For each
 * editable group it also registers a reader closure that compares the control's current state with
 * the field's original values. When Apply is clicked, Changes runs every reader. Any non-empty
 * result goes to the caller's apply callback before the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
namespace PdfG;

public sealed class FormDialog : ThemedWindow {
    /// <summary>
    /// One closure per editable group, added in display order; a closure returns null when its
    /// control still matches the original field.
    /// </summary>
    readonly List<Func<FormChange>> readers = new();
    /// <summary>
    /// OfType drops the null results, so an untouched form yields an empty array.
    /// </summary>
    internal FormChange[] Changes() => readers.Select(read => read()).OfType<FormChange>().ToArray();
    public FormDialog(IReadOnlyList<FormField> fields, Action<FormChange[]> apply, FormField? focus = null) {
        Title = "Fill PDF form";
        // The preferred size is clamped to the screen's work area, so small displays do not get a
        // window larger than they can show.
        Width = Math.Min(600, SystemParameters.WorkArea.Width); Height = Math.Min(740, SystemParameters.WorkArea.Height);
        MinWidth = 350; MinHeight = 300; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var layout = new DockPanel { Margin = new Thickness(24) }; Content = layout;
        var heading = new StackPanel();
        DockPanel.SetDock(heading, Dock.Top); layout.Children.Add(heading);
        heading.Children.Add(new TextBlock { Text = "Fill your form", FontSize = 24, FontWeight = FontWeights.SemiBold });
        heading.Children.Add(new TextBlock { Text = "Apply updates the PDF. Save keeps an interactive copy. Required fields are marked *; you can save a partial form.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 16) });
        var bottom = new StackPanel { Margin = new Thickness(0, 12, 0, 0) }; DockPanel.SetDock(bottom, Dock.Bottom); layout.Children.Add(bottom);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Style = (Style)FindResource("ErrorText"), Margin = new Thickness(0, 12, 0, 10) }; bottom.Children.Add(error);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal }; bottom.Children.Add(buttons);
        var applyButton = new Button { Content = "Apply form changes", Style = (Style)FindResource("Primary") }; buttons.Children.Add(applyButton); buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true });
        bottom.Children.Add(new TextBlock { Text = "Automatic calculations, validation scripts, submit buttons and XFA forms are not supported.", FontSize = 11, TextWrapping = TextWrapping.Wrap, Style = (Style)FindResource("Muted"), Margin = new Thickness(0, 12, 0, 0) });
        var stack = new StackPanel(); var scroll = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; layout.Children.Add(scroll);
        FrameworkElement? focusControl = null, firstControl = null;
        // Widgets with the same non-empty name form one group, such as the buttons of a radio set.
        // Unnamed widgets get a page:index key, so each stays separate. The first member supplies
        // the label, page and editability.
        foreach (var group in fields.GroupBy(f => f.Name.Length > 0 ? f.Name : $"@{f.Page}:{f.Index}")) {
            var field = group.First();
            var item = new StackPanel { Margin = new Thickness(0, 0, 0, 20) }; stack.Children.Add(item);
            var label = field.DisplayName + (field.Required ? " *" : "");
            item.Children.Add(new TextBlock { Text = $"{label}  ·  Page {field.Page + 1}", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            FrameworkElement input;
            if (!field.Editable) {
                input = new TextBlock { Text = (field.Flags & 0x2000) != 0 ? "Password fields are not supported." : field.Kind is FormKind.Button or FormKind.Signature ? "This control is not supported." : $"Read-only: {field.Value}", TextWrapping = TextWrapping.Wrap, Style = (Style)FindResource("Muted") };
            } else if (field.Kind == FormKind.RadioButton) {
                var panel = new StackPanel(); input = panel;
                var options = new List<(FormField Field, RadioButton Button)>();
                foreach (var option in group) {
                    // Each button first gets its own group, so setting IsChecked here cannot clear
                    // a previously added button.
                    var radio = new RadioButton { Content = string.IsNullOrWhiteSpace(option.ExportValue) ? $"Option {options.Count + 1}" : option.ExportValue, IsChecked = option.Checked, IsEnabled = option.Editable, GroupName = "radio-" + Guid.NewGuid().ToString("N"), Margin = new Thickness(0, 4, 0, 4) }; panel.Children.Add(radio); options.Add((option, radio));
                }
                // Once every button exists, they share one group name, so the user's choices
                // become mutually exclusive.
                var groupName = Guid.NewGuid().ToString("N"); foreach (var option in options) option.Button.GroupName = groupName;
                readers.Add(() => {
                    // With nothing checked, the default tuple has a null Field. Re-selecting the
                    // option that was already checked is not a change either.
                    var selected = options.FirstOrDefault(x => x.Button.IsChecked == true); if (selected.Field is null || selected.Field.Checked) return null!;
                    return FormChange.From(selected.Field) with { Checked = true };
                });
            } else if (field.Kind == FormKind.CheckBox) {
                var check = new CheckBox { Content = label, IsChecked = field.Checked }; input = check;
                readers.Add(() => check.IsChecked != field.Checked ? FormChange.From(field) with { Checked = check.IsChecked == true } : null!);
            } else if (field.Kind == FormKind.Text) {
                var text = new TextBox { Text = field.Value, MaxLength = 10_000, AcceptsReturn = field.Multiline, TextWrapping = field.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, VerticalContentAlignment = field.Multiline ? VerticalAlignment.Top : VerticalAlignment.Center, MinHeight = field.Multiline ? 100 : 36, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; input = text;
                readers.Add(() => text.Text == field.Value ? null! : FormChange.From(field) with { Text = text.Text });
            } else if (field.Kind == FormKind.ComboBox) {
                // The first stored selection index becomes the combo's selection, or -1 when there
                // is none. An editable combo with no selection shows the stored free text instead.
                var combo = new ComboBox { ItemsSource = field.Options, IsEditable = field.EditableChoice, SelectedIndex = field.Selected.FirstOrDefault(-1), MinHeight = 36 }; if (field.EditableChoice && combo.SelectedIndex < 0) combo.Text = field.Value; input = combo;
                readers.Add(() => {
                    // An index counts only if the typed text still equals that option. For
                    // example, picking option 2 and then editing its text sends an empty selection
                    // together with the typed value.
                    var value = combo.Text; var selected = combo.SelectedIndex >= 0 && (!field.EditableChoice || value == field.Options[combo.SelectedIndex]) ? new[] { combo.SelectedIndex } : Array.Empty<int>();
                    // No change is reported when the index list is unchanged and either the combo
                    // is not editable, the text is unchanged or an option is selected.
                    if (selected.SequenceEqual(field.Selected) && (!field.EditableChoice || value == field.Value || selected.Length != 0)) return null!;
                    return FormChange.From(field) with { Text = value, Selected = selected };
                });
            } else {
                var list = new ListBox { SelectionMode = field.MultiSelect ? SelectionMode.Multiple : SelectionMode.Single, MinHeight = 70, MaxHeight = 170 };
                // Tag keeps each item's option index, so the reader can recover indices from the
                // selected items.
                for (var i = 0; i < field.Options.Length; i++) list.Items.Add(new ListBoxItem { Content = field.Options[i], Tag = i, IsSelected = field.Selected.Contains(i) });
                input = list;
                readers.Add(() => {
                    // The indices are sorted, so the order in which items were clicked does not
                    // affect the comparison.
                    var selected = list.SelectedItems.Cast<ListBoxItem>().Select(i => (int)i.Tag).Order().ToArray(); return selected.SequenceEqual(field.Selected) ? null! : FormChange.From(field) with { Selected = selected };
                });
            }
            AutomationProperties.SetName(input, label); item.Children.Add(input);
            // The first editable control is the fallback focus target when no specific field was
            // requested.
            if (field.Editable && firstControl is null) firstControl = input;
            // The requested field can be any member of the group, for example any single radio
            // widget, and it is matched by page and index.
            if (focus is not null && group.Any(f => f.Page == focus.Page && f.Index == focus.Index)) focusControl = input;
        }
        applyButton.Click += (_, _) => {
            // The caller is invoked only when something changed. If a reader or apply throws, the
            // message is shown and the dialog stays open.
            try { var changes = Changes(); if (changes.Length > 0) apply(changes); DialogResult = true; }
            catch (Exception ex) { error.Text = ex.Message; }
        };
        // Focus is deferred to Loaded, when the controls are in the visual tree and can scroll
        // into view.
        Loaded += (_, _) => { var target = focusControl ?? firstControl; target?.BringIntoView(); target?.Focus(); };
    }
}
