/*
 * Builds and caches the vector storage icons for backup jobs, tinted with an optional status
 * color. JobIconChoice lists a selectable icon and gets its picture from JobIcons.Get. Get maps
 * unknown ids to "drive", draws the device body, any device-specific detail and a shared curved
 * arrow into a frozen DrawingImage, then stores it in a dictionary keyed by id and color so later
 * calls reuse it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using RENLAVO.Backup.Core;
using Point = System.Windows.Point;

namespace RENLAVO.Backup.App;

/// <summary>A selectable backup job icon.</summary>
public sealed record JobIconChoice(string Id, string Label, string? PreviewId = null)
{
    public string Name => L.T(Label);
    /// <summary>
    /// A PreviewId, when set, overrides Id; an empty Id without one shows the "drive" icon.
    /// </summary>
    public ImageSource Image => JobIcons.Get(PreviewId ?? (Id.Length == 0 ? "drive" : Id));
}

/// <summary>Vector storage icons, optionally tinted with a status color.</summary>
public static class JobIcons
{
    /// <summary>
    /// The ids here are the only ones Get draws as themselves; Get renders every other id as
    /// "drive".
    /// </summary>
    public static readonly JobIconChoice[] Choices =
    [
        new("external-hdd", "External HDD"), new("external-ssd", "External SSD"), new("usb", "USB drive"),
        new("internal-hdd", "Internal HDD"), new("internal-ssd", "Internal SSD"), new("cloud", "Cloud backup"),
        new("network", "Network storage"), new("drive", "Storage device")
    ];
    /// <summary>
    /// Holds one image per id and status-color pair, and entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache = [];

    public static ImageSource Get(string id) => Get(id, null);

    /// <summary>
    /// With no status color, the body and arrow use their own default colors; with one, both take
    /// that color.
    /// </summary>
    internal static ImageSource Get(string id, System.Windows.Media.Color? statusColor) {
        // For example, "foo" becomes "drive", so it shares the "drive" cache entry.
        if (!Array.Exists(Choices, c => c.Id == id)) id = "drive";
        // The color's text form is appended, so each tint of an id is drawn once and cached
        // separately from the untinted icon.
        var cacheKey = statusColor is { } c ? id + c.ToString() : id;
        if (Cache.TryGetValue(cacheKey, out var cached)) return cached;
        var ink = new System.Windows.Media.SolidColorBrush(statusColor ?? System.Windows.Media.Color.FromRgb(0x58, 0x54, 0x69));
        var line = new System.Windows.Media.Pen(ink, 1.5);
        var detail = new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 2.4);
        var arrow = new System.Windows.Media.SolidColorBrush(statusColor ?? System.Windows.Media.Color.FromRgb(0xE3, 0x1E, 0x24));
        var group = new System.Windows.Media.DrawingGroup();
        using (var dc = group.Open()) {
            // This invisible 64x72 rectangle fixes the drawing's bounds, so every icon has the
            // same size whatever shapes it contains.
            dc.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, new Rect(0, 0, 64, 72));
            if (id == "cloud") {
                dc.DrawGeometry(ink, line, System.Windows.Media.Geometry.Parse("M15,51 C1,51 0,30 14,28 C13,8 41,5 46,24 C65,20 68,51 49,51 Z"));
                dc.DrawGeometry(null, detail, System.Windows.Media.Geometry.Parse("M32,43 V25 M24,33 L32,25 L40,33"));
            } else if (id is "network" or "drive") {
                // "network" and "drive" share this body, divider line and white dot, and differ
                // only in the top detail.
                dc.DrawRoundedRectangle(ink, line, new Rect(10, 14, 44, 40), 5, 5);
                dc.DrawLine(detail, new Point(17, 39), new Point(47, 39));
                dc.DrawEllipse(System.Windows.Media.Brushes.White, null, new Point(44, 46), 2, 2);
                if (id == "network") {
                    dc.DrawGeometry(null, detail, System.Windows.Media.Geometry.Parse("M19,23 H27 V31 H19 Z M37,23 H45 V31 H37 Z M27,27 H37"));
                } else {
                    dc.DrawLine(detail, new Point(18, 24), new Point(46, 24));
                }
            } else {
                var usb = id == "usb";
                var internalDevice = id.StartsWith("internal", StringComparison.Ordinal);
                // This flag is true for ids ending in "hdd", so external-hdd and internal-hdd take
                // the circular-disc branch below, and the SSD ids take the tray branch.
                var ssd = id.EndsWith("hdd", StringComparison.Ordinal);
                // A usb id gets a tall narrow body, internal-ssd a wide flat one, and every other
                // id a 42x52 block.
                var body = usb ? new Rect(20, 22, 25, 40) : internalDevice && !ssd ? new Rect(7, 23, 49, 27) : new Rect(12, 10, 42, 52);
                dc.DrawRoundedRectangle(ink, line, body, internalDevice ? 2 : 6, internalDevice ? 2 : 6);
                if (usb) {
                    dc.DrawRectangle(System.Windows.Media.Brushes.White, line, new Rect(24, 7, 17, 15));
                    dc.DrawRectangle(ink, null, new Rect(27, 10, 3, 5));
                    dc.DrawRectangle(ink, null, new Rect(35, 10, 3, 5));
                    dc.DrawLine(detail, new Point(26, 29), new Point(39, 29));
                } else if (ssd) {
                    dc.DrawEllipse(System.Windows.Media.Brushes.White, null, new Point(33, 30), 15, 15);
                    dc.DrawEllipse(ink, null, new Point(33, 30), 6, 6);
                    dc.DrawEllipse(System.Windows.Media.Brushes.White, null, new Point(33, 30), 2, 2);
                    dc.DrawGeometry(ink, detail, System.Windows.Media.Geometry.Parse("M21,52 L34,36 L27,49 Z"));
                    if (internalDevice) {
                        // Four small white pads sit along the bottom edge, 6 units apart starting
                        // at x=21.
                        for (var i = 0; i < 4; i++) dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(21 + i * 6, 57, 3, 4));
                    } else {
                        dc.DrawLine(detail, new Point(25, 59), new Point(39, 59));
                    }
                } else {
                    var trays = internalDevice ? 3 : 2;
                    for (var i = 0; i < trays; i++) {
                        // Internal trays sit side by side 13 units apart, so the third is at x=39;
                        // external trays stack 18 units apart.
                        var tray = internalDevice ? new Rect(13 + i * 13, 30, 9, 12) : new Rect(24, 21 + i * 18, 18, 12);
                        dc.DrawRoundedRectangle(System.Windows.Media.Brushes.White, null, tray, 1, 1);
                        // Three thin white lines, 3 units apart, cross each tray and extend 2
                        // units past its top and bottom.
                        for (var j = 0; j < 3; j++) dc.DrawLine(new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 1), new Point(tray.Left + 2 + j * 3, tray.Top - 2), new Point(tray.Left + 2 + j * 3, tray.Bottom + 2));
                    }
                    if (internalDevice) dc.DrawRectangle(arrow, null, new Rect(53, 27, 5, 19)); else dc.DrawLine(detail, new Point(26, 58), new Point(39, 58));
                }
            }
            // The curved arrow stroke and its head below are drawn last on every icon, above the
            // device shapes.
            dc.DrawGeometry(null, new System.Windows.Media.Pen(arrow, 5) { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round }, System.Windows.Media.Geometry.Parse("M52,43 C60,60 47,68 30,65"));
            dc.DrawGeometry(arrow, null, System.Windows.Media.Geometry.Parse("M33,58 L22,64 L32,71 Z"));
        }
        // Freezing the drawing and image makes them read-only, so one cached instance can be
        // shared wherever the icon is shown.
        group.Freeze();
        var image = new System.Windows.Media.DrawingImage(group);
        image.Freeze();
        Cache[cacheKey] = image;
        return image;
    }
}
