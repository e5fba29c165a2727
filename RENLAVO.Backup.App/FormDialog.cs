/*
 * Builds a reusable WPF form control whose outcome is a Task<bool> completed through Complete. The
 * constructor lays out a DockPanel with an Actions row and an error line docked at the bottom and
 * a TabControl filling the rest, then opens the first tab with Section. Subclasses call Section to
 * start another tab and Note, Field, PasswordField, Check and ActionButton to append controls to
 * the newest tab's Fields panel. Cancel, Escape and subclasses end the dialog through Complete,
 * which also detaches RefreshLanguage from C.Changed.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using C = RENLAVO.Backup.Core.L;
using static RENLAVO.Backup.Core.L;

namespace RENLAVO.Backup.App;

public partial class FormDialog : UserControl
{
    /// <summary>
    /// Completed with TrySetResult, so only the first Complete call decides Result; a later call,
    /// such as Escape after Cancel, leaves it unchanged.
    /// </summary>
    private readonly TaskCompletionSource<bool> completion = new();
    private readonly TabControl tabs;
    private readonly TextBlock error;
    /// <summary>
    /// Points at the panel of the most recently added tab; Section replaces it, so controls added
    /// afterwards land on that new tab.
    /// </summary>
    protected StackPanel Fields { get; private set; }
    protected StackPanel Actions { get; }
    public Task<bool> Result => completion.Task;

    public FormDialog(string title)
    {
        tabs = new TabControl { BorderThickness = new Thickness(0) };
        error = new TextBlock { Foreground = System.Windows.Media.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 4, 16, 0) };
        Actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 0, 16, 12) };
        var cancel = new Button { Margin = new Thickness(0, 9, 8, 0) };
        Localize.Bind(cancel, ContentControl.ContentProperty, "Cancel");
        cancel.Click += Cancel;
        Actions.Children.Add(cancel);
        Section(title);
        var root = new DockPanel();
        DockPanel.SetDock(Actions, Dock.Bottom);
        DockPanel.SetDock(error, Dock.Bottom);
        // The bottom-docked children are added before tabs because a DockPanel's last child fills
        // the leftover space, and tabs must be the one that takes it.
        root.Children.Add(Actions);
        root.Children.Add(error);
        root.Children.Add(tabs);
        Content = root;
        // Registered on the control itself so Escape presses bubbling up from any child field
        // reach KeyDown.
        AddHandler(KeyDownEvent, new System.Windows.Input.KeyEventHandler(KeyDown));
        C.Changed += RefreshLanguage;
    }

    public virtual void Complete(bool result)
    {
        C.Changed -= RefreshLanguage;
        completion.TrySetResult(result);
    }

    private void RefreshLanguage()
    {
        // Assumes every tab was built by Section, a ScrollViewer wrapping a StackPanel; only
        // ComboBoxes placed directly in that panel are refreshed.
        foreach (var tab in tabs.Items.Cast<TabItem>())
            foreach (var picker in ((StackPanel) ((ScrollViewer) tab.Content).Content).Children.OfType<ComboBox>())
            {
                // The selection is captured before Items.Refresh and reassigned afterwards, so the
                // chosen entry stays selected once the items are regenerated.
                var selected = picker.SelectedItem;
                picker.Items.Refresh();
                picker.SelectedItem = selected;
            }
        // An empty error line stays empty; otherwise its current text is passed through Message
        // again.
        if (error.Text.Length > 0) error.Text = Message(error.Text);
    }

    protected void Section(string title)
    {
        Fields = new StackPanel { Margin = new Thickness(16, 8, 16, 8), MaxWidth = 1000, HorizontalAlignment = HorizontalAlignment.Stretch };
        TabItem page = new();
        Localize.Bind(page, HeaderedContentControl.HeaderProperty, title);
        page.Content = new ScrollViewer { Content = Fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        tabs.Items.Add(page);
    }

    protected void Note(string text)
    {
        var note = new TextBlock { Style = (Style)FindResource("MutedText"), Margin = new Thickness(0, 3, 0, 10) };
        Localize.Bind(note, TextBlock.TextProperty, text);
        Fields.Children.Add(note);
    }

    protected TextBox Field(string label, string text = "", bool multiline = false)
    {
        var title = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) };
        Localize.Bind(title, TextBlock.TextProperty, label);
        Fields.Children.Add(title);
        var box = new TextBox { Text = text, AcceptsReturn = multiline, Height = multiline ? 80 : 34, VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden };
        Localize.Bind(box, AutomationProperties.NameProperty, label);
        Fields.Children.Add(box);
        return box;
    }

    protected PasswordBox PasswordField(string label)
    {
        var title = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) };
        Localize.Bind(title, TextBlock.TextProperty, label);
        Fields.Children.Add(title);
        var box = new PasswordBox();
        Localize.Bind(box, AutomationProperties.NameProperty, label);
        Fields.Children.Add(box);
        return box;
    }

    protected Button ActionButton(string text, System.Action action, bool primary = false, bool bottom = false)
    {
        var button = new Button { Margin = new Thickness(0, 9, 8, 0), HorizontalAlignment = HorizontalAlignment.Left };
        Localize.Bind(button, ContentControl.ContentProperty, text);
        if (primary) button.Style = (Style)FindResource("Primary");
        button.Click += (_, _) =>
        {
            // The error line is cleared before each action, and any exception the action throws is
            // shown there instead of leaving the click handler.
            try { error.Text = ""; action(); }
            catch (Exception ex) { error.Text = Message(ex.Message); }
        };
        (bottom ? Actions : Fields).Children.Add(button);
        return button;
    }

    protected CheckBox Check(string text, bool value = false)
    {
        var label = new TextBlock();
        Localize.Bind(label, TextBlock.TextProperty, text);
        var box = new CheckBox { Content = label, IsChecked = value };
        Fields.Children.Add(box);
        return box;
    }

    protected Window ParentWindow => Window.GetWindow(this);

    private void Cancel(object _, RoutedEventArgs __) => Complete(false);
    private void KeyDown(object _, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Escape) return;
        // Escape while a ComboBox dropdown is open is left for the dropdown, so it does not also
        // close the dialog.
        if (System.Windows.Input.Keyboard.FocusedElement is ComboBox { IsDropDownOpen: true }) return;
        e.Handled = true;
        Complete(false);
    }
}

public sealed class JobDialog : FormDialog
{
    internal JobEditorView Editor { get; }
    public JobDraft Draft => Editor.Draft;
    public JobDialog(IReadOnlyList<RENLAVO.Backup.Core.CloudConnection> connections) : base("New backup job")
    {
        Editor = new JobEditorView(connections);
        // Replacing Content discards the base layout, so the tabs, Cancel button and error line
        // are not shown; the editor's own Complete is routed into this dialog's Complete.
        Content = Editor;
        Editor.Complete += Complete;
    }
    public override void Complete(bool result)
    {
        Editor.Detach();
        base.Complete(result);
    }
}
