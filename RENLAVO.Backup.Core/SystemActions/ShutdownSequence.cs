/*
 * Asks windows to close, polls the returned probe about once per second for up to 30 checks, then
 * powers off whether or not windows remain.
 */
using System;
using System.Threading.Tasks;

namespace RENLAVO.Backup.SystemActions
{
    public static class ShutdownSequence
    {
        public static async Task RunAsync(
            Func<Func<bool>> requestNormalClose,
            Func<Task> powerOff,
            Func<TimeSpan, Task> delay)
        {
            Func<bool> anyOpen = requestNormalClose();
            // The probe is checked before each delay.
            for (int second = 0; second < 30 && anyOpen(); second++)
            {
                await delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
            await powerOff().ConfigureAwait(false);
        }
    }
}
