using System.Windows;
using System.Windows.Controls;

namespace RENLAVO.Backup.App;

/// <summary>Help text as tool tips, shown on disabled controls too so a block reason stays readable.</summary>
internal static class ToolTipPolicy
{
    internal static void Initialize()
    {
        // Overriding metadata twice for the same type throws, so this runs once, at the start of
        // Main.
        ToolTipService.ShowOnDisabledProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(true));
        ToolTipService.InitialShowDelayProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(400));
    }

    internal static void SetHelpText(FrameworkElement element, string? text)
    {
        // Blank text removes the tool tip, while null still sets an empty automation help text.
        element.ToolTip = string.IsNullOrWhiteSpace(text) ? null : text;
        System.Windows.Automation.AutomationProperties.SetHelpText(element, text ?? "");
    }
}
