namespace RENLAVO.Backup.App;

public sealed class CloudQuestionDialog : FormDialog
{
    public string? Answer { get; private set; }
}
