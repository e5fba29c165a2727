/*
 * Records for a titled question with help text, a default value and labelled choices carrying
 * recommended or previously used flags.
 */
namespace RENLAVO.Backup.Core;

public sealed record CloudChoice(string Value, string Label)
{
    public bool Recommended { get; init; }
    public bool PreviouslyUsed { get; init; }
}

public sealed record CloudQuestion(string Title, string Help, string Default, IReadOnlyList<CloudChoice> Choices, bool Exclusive, bool IsPassword = false)
{
    public bool RequireChoice { get; init; }
}
