/*
 * Sends a job's recovery password as one Viber message through a supplied publisher. IsAvailable
 * requires enabled settings with a non-blank protected token and sender id. SendAsync checks that
 * first, then validates the job name and password, builds the message and makes a single send
 * attempt.
 */
namespace RENLAVO.Backup.Core;

public static class RecoveryKeyDelivery
{
    public static bool IsAvailable(ViberSettings? settings)
    {
        return settings is { Enabled: true } &&
            !string.IsNullOrWhiteSpace(settings.ProtectedToken) &&
            !string.IsNullOrWhiteSpace(settings.SenderId);
    }

    public static async Task SendAsync(ViberSettings settings, string jobName, string recoveryPassword,
        IChannelPublisher publisher, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(publisher);
        token.ThrowIfCancellationRequested();
        if (!IsAvailable(settings))
        {
            throw new InvalidOperationException(
                "Connect an active Viber channel in Settings before sending a recovery key.");
        }
        // The 80-character limit is checked against the untrimmed name, while the message uses the
        // trimmed form.
        if (string.IsNullOrWhiteSpace(jobName) || jobName.Length > 80)
        {
            throw new ArgumentException(
                "Enter a job name of up to 80 characters.");
        }
        if (recoveryPassword is null or { Length: < 12 })
        {
            throw new ArgumentException(
                "Use a recovery password of at least 12 characters.");
        }

        var message = L.T("RENLAVO Backup recovery key") + "\n" + jobName.Trim() +
            "\n\n" + recoveryPassword + "\n\n" + L.T("Keep this recovery key in a separate safe place.");
        // The 6000-character cap covers the whole composed text, including the localized heading
        // and advice, so the longest password that fits depends on the language.
        if (message.Length > 6000)
        {
            throw new ArgumentException("The recovery key is too long to send through Viber. Save it to a file.");
        }
        // Any failure, including cancellation, surfaces as the same IOException with fixed text,
        // and the original exception is not attached.
        try
        {
            // Never retry after an uncertain send: returning the credential to
            // the UI for retry could make one secret exist as two accepted
            // Viber messages, defeating the one-shot, no-retention boundary.
            await publisher.SendAsync(settings with { }, message, token);
        }
        catch (Exception)
        {
            // Provider response text can echo recipients or opaque identifiers.
            throw new IOException("Recovery key delivery failed or is uncertain. Save the key to a file; it was not retried automatically.");
        }
    }
}
