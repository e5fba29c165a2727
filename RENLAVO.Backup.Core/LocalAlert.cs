/*
 * Defines an immutable alert value holding a title and message text.
 */
namespace RENLAVO.Backup.Core;


public sealed record LocalAlert(string Title, string Message);
