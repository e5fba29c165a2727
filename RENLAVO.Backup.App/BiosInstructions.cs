/*
 * Builds the step-by-step guide for flashing one ASUS board's BIOS from a USB capsule file, in
 * English, Polish or Russian, and hands that text to printing or email. Text is the only gate: it
 * checks the board name, both versions and the exact capsule filename, and throws instead of
 * returning a guide when any of them differs. PrintAsync and SendEmailAsync both build the text
 * before doing anything else, so a mismatch surfaces as an InvalidDataException before any print
 * or email work starts.
 */
using RENLAVO.Backup.Core;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace RENLAVO.Backup.App;

/// <summary>Renders the verified ASUS BIOS instructions without polling the firmware.</summary>
internal static class BiosInstructions
{
    /// <summary>
    /// Selects a translation by L.Language: "pl" and "ru" pick Polish and Russian, and any other
    /// value falls back to English; BiosRestartCoordinator also uses it for its result messages.
    /// </summary>
    internal static string Local(string english, string polish, string russian) => L.Language switch
    {
        "pl" => polish,
        "ru" => russian,
        _ => english
    };

    /// <summary>
    /// Accepts exactly four ASCII digits, so "2204" passes while "220" or "22O4" fail; the equal
    /// fixed length is what lets Text order versions with an ordinal string compare, e.g. "0811"
    /// sorts before "2204".
    /// </summary>
    static bool IsVersion(string value) => value.Length == 4 && value.All(char.IsAsciiDigit);

    /// <summary>
    /// Every condition must hold: an exact board match, two valid versions, current strictly below
    /// target (an equal version or a downgrade throws), and a case-sensitive filename built from
    /// the target, e.g. "2204" requires ProArt-Z690-CREATOR-WIFI-ASUS-2204.CAP. Paragraphs are
    /// joined with blank lines, and the filename ends step 3 on its own line.
    /// </summary>
    internal static string Text(
        string board, string currentVersion, string targetVersion, string capsuleFileName) =>
        board is "ProArt Z690-CREATOR WIFI"
        && IsVersion(currentVersion)
        && IsVersion(targetVersion)
        && string.CompareOrdinal(currentVersion, targetVersion) < 0
        && capsuleFileName == $"ProArt-Z690-CREATOR-WIFI-ASUS-{targetVersion}.CAP"
            ? string.Join("\n\n",
                $"ASUS {board}  ·  BIOS {currentVersion} → {targetVersion}",
                Local(
                    "Keep these steps on paper or on your phone. Leave the prepared USB drive plugged in.",
                    "Miej pod ręką wydruk lub otwórz tę instrukcję na telefonie. Zostaw przygotowany pendrive w komputerze.",
                    "Держите под рукой распечатку или откройте инструкцию на телефоне. Оставьте подготовленную флешку в компьютере."),
                Local(
                    "1. Save your work. In DD Backup choose Restart and Install. Confirm when you are ready. If you see the ASUS logo instead of the setup screen, tap Delete or F2.",
                    "1. Zapisz pracę. W DD Backup wybierz „Uruchom ponownie i zainstaluj”. Potwierdź, gdy wszystko będzie gotowe. Jeśli zamiast ustawień pojawi się logo ASUS, naciskaj Delete lub F2.",
                    "1. Сохраните работу. В DD Backup выберите «Перезагрузить и установить». Когда будете готовы, подтвердите перезагрузку. Если вместо настроек появился логотип ASUS, нажимайте Delete или F2."),
                Local(
                    "2. If the ASUS screen says EZ Mode, press F7. In Advanced Mode choose Tool, then ASUS EZ Flash 3 Utility.",
                    "2. Jeśli na ekranie ASUS widzisz EZ Mode, naciśnij F7. W Advanced Mode wybierz Tool, a następnie ASUS EZ Flash 3 Utility.",
                    "2. Если на экране ASUS написано EZ Mode, нажмите F7. В Advanced Mode выберите Tool, затем ASUS EZ Flash 3 Utility."),
                Local(
                    "3. If asked how to update, choose the storage device. In the left pane, open a drive. Look on the right for the filename below. If it is missing, try another drive on the left. Select this file and press Enter:\n" + capsuleFileName,
                    "3. Jeśli pojawi się pytanie o sposób aktualizacji, wybierz nośnik danych. Po lewej wybierz dysk. Po prawej poszukaj pliku o nazwie podanej poniżej. Jeśli go nie ma, wybierz inny dysk po lewej. Zaznacz plik i naciśnij Enter:\n" + capsuleFileName,
                    "3. Если появится вопрос о способе обновления, выберите накопитель. Слева откройте диск. Справа найдите файл с именем, указанным ниже. Если его нет, выберите другой диск слева. Выберите этот файл и нажмите Enter:\n" + capsuleFileName),
                Local(
                    $"4. Check that ASUS shows {board} and version {targetVersion} for the new BIOS. If they match, confirm the update. If the file is missing or the details differ, cancel and return to Windows.",
                    $"4. Sprawdź, czy nowy BIOS jest dla {board} i ma numer {targetVersion}. Jeśli dane się zgadzają, potwierdź aktualizację. Jeśli brakuje pliku lub dane są inne, anuluj i wróć do Windows.",
                    $"4. Проверьте, что новый BIOS предназначен для {board} и имеет версию {targetVersion}. Если всё совпадает, подтвердите обновление. Если файла нет или данные отличаются, отмените операцию и вернитесь в Windows."),
                Local(
                    "5. Keep power connected. Leave the computer and USB drive alone while the update runs, including any automatic restarts. When ASUS reports completion, accept its restart prompt if shown.",
                    "5. Zostaw zasilanie podłączone. Podczas aktualizacji i automatycznych restartów nie wyłączaj komputera i nie wyjmuj pendrive’a. Po zakończeniu zatwierdź restart, jeśli ASUS o to poprosi.",
                    "5. Оставьте питание подключённым. Во время обновления и автоматических перезагрузок не выключайте компьютер и не вынимайте флешку. Когда ASUS сообщит о завершении, подтвердите перезагрузку, если появится запрос."),
                Local(
                    $"6. Sign in to Windows. DD Backup checks the actual BIOS version. Open Maintenance → BIOS to see whether {targetVersion} is installed. You can now remove the USB drive.",
                    $"6. Zaloguj się do Windows. DD Backup odczyta wersję BIOS. W sekcji Konserwacja → BIOS sprawdź, czy zainstalowano {targetVersion}. Możesz już wyjąć pendrive.",
                    $"6. Войдите в Windows. DD Backup прочитает версию BIOS. В разделе Обслуживание → BIOS проверьте, установлена ли версия {targetVersion}. Теперь флешку можно извлечь."))
            : throw new InvalidDataException(Local(
                "The board or BIOS file does not match these instructions.",
                "Płyta lub plik BIOS nie pasuje do tej instrukcji.",
                "Плата или файл BIOS не соответствуют этой инструкции."));

    /// <summary>
    /// Not async, so a mismatch thrown by Text reaches the caller synchronously rather than being
    /// stored in the returned Task.
    /// </summary>
    internal static Task PrintAsync(
        string board, string currentVersion, string targetVersion, string capsuleFileName) =>
        BiosGuidePrint.PrintAsync(
            Text(board, currentVersion, targetVersion, capsuleFileName), targetVersion, L.Language);

    internal static Task SendEmailAsync(
        string recipient, string board, string currentVersion, string targetVersion,
        string capsuleFileName)
    {
        // Building the text first means a mismatch throws before the owner lookup or any email
        // call.
        var message = Text(board, currentVersion, targetVersion, capsuleFileName);
        var subject = Local(
            $"BIOS installation instructions | ASUS {board} | {targetVersion}",
            $"Instrukcja instalacji BIOS | ASUS {board} | {targetVersion}",
            $"Инструкция по установке BIOS | ASUS {board} | {targetVersion}");
        // Takes whichever application window is active as the owner; with no current Application
        // the null-conditional chain stops and owner stays null, as it does when no window is
        // active.
        var owner = Application.Current?.Windows.OfType<Window>()
            .FirstOrDefault(window => window.IsActive);
        // Converts the lines to CRLF for the mail body and passes a zero handle when no owner
        // window was found.
        return BiosGuideEmail.SendAsync(
            recipient, subject,
            message.Replace("\n", "\r\n", StringComparison.Ordinal),
            owner is null ? 0 : new WindowInteropHelper(owner).Handle);
    }
}
