/*
 * Builds a dialog for one cloud question, using a password box, a choice list or a plain text
 * field. A read closure captures whichever control was made. Continue runs that closure, stores
 * the result in Answer and completes the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

public sealed class CloudQuestionDialog : FormDialog
{
    public string? Answer { get; private set; }

    public CloudQuestionDialog(CloudQuestion question) : base(question.Title)
    {
        if (question.Help.Length > 0) Note(question.Help);
        Func<string> read;
        if (question.IsPassword)
        {
            var secret = PasswordField(question.Title);
            read = () => secret.Password;
        }
        else if (question.Choices.Count > 0)
        {
            // Free typing is allowed only when the question is neither exclusive nor requires a
            // choice.
            var picker = new ComboBox { ItemsSource = question.Choices, DisplayMemberPath = nameof(CloudChoice.Label), IsEditable = !question.Exclusive && !question.RequireChoice, Margin = new Thickness(0, 8, 0, 0) };
            // Preselects the default value, or else the first recommended or previously used
            // choice. This can leave nothing selected.
            picker.SelectedItem = question.Choices.FirstOrDefault(c => c.Value == question.Default) ?? question.Choices.FirstOrDefault(c => c.Recommended || c.PreviouslyUsed);
            Fields.Children.Add(picker);
            // Without a listed selection, strict questions throw instead of accepting the typed
            // text.
            read = () => picker.SelectedItem is CloudChoice choice ? choice.Value
                : question.RequireChoice || question.Exclusive ? throw new ArgumentException("Choose one of the listed options.") : picker.Text.Trim();
        }
        else
        {
            var box = Field(question.Title, question.Default);
            read = () => box.Text.Trim();
        }
        // If read throws, Answer is never assigned and Complete is not reached.
        ActionButton("Continue", () => { Answer = read(); Complete(true); }, true, true);
    }
}
