/*
 * Holds a fixed catalogue of reviewed update recipes keyed by package id, and answers whether and
 * how a detected installation may be updated unattended. The recipe list is built once through
 * small factory helpers that fill in the installer family and a default documentation source. A
 * case-insensitive index over that list backs Find, CanonicalId and Resolve. Resolve returns a
 * recipe only when both the scope and the detected installer type match the recipe's installer
 * family. When it returns null, UnsupportedReason, UnavailableUpgradeReason, VersionRestriction,
 * ResolutionSource and ResolutionLabel supply explanatory text and a fallback link, and all of
 * them accept package ids in any letter case.
 */
namespace RENLAVO.Backup.PackageMaintenance;

/// <summary>Reviewed exact-package updater contracts. Every recipe is explicit, unattended and must preserve application data.</summary>
public static class PackageUpdateRecipes
{
    public const int Revision = 9;
    /// <summary>
    /// Default source for Inno recipes that pass no source of their own; Msi recipes get the
    /// constant below by the same route.
    /// </summary>
    public const string InnoDocumentation = "https://jrsoftware.org/inno-setup/documentation/topic_setupcmdline.htm";
    public const string MsiDocumentation = "https://learn.microsoft.com/en-us/windows/win32/msi/standard-installer-command-line-options";

    /// <summary>
    /// Shared publisher list, passed by reference to several recipes. It and the process list below
    /// must stay declared above the recipe list, because static field initializers run in textual
    /// order and a later declaration would still be null when the list is built.
    /// </summary>
    private static readonly string[] MicrosoftPublishers = ["Microsoft Corporation", "Microsoft 3rd Party Application Component"];

    // Java's native applications inside Temurin's MSI.
    private static readonly string[] TemurinProcesses =
    [
        "java", "javaw", "javac", "jar", "jshell", "jpackage", "jwebserver", "keytool", "jconsole", "appletviewer", "clhsdb",
        "extcheck", "hsdb", "idlj", "jabswitch", "jaccessinspector", "jaccesswalker", "jaotc", "jarsigner", "java-rmi", "javadoc",
        "javah", "javap", "jcmd", "jdb", "jdeprscan", "jdeps", "jfr", "jhat", "jhsdb", "jimage", "jinfo", "jjs", "jlink", "jmap",
        "jmod", "jnativescan", "jps", "jrunscript", "jsadebugd", "jstack", "jstat", "jstatd", "kinit", "klist", "ktab",
        "native2ascii", "orbd", "pack200", "policytool", "rmic", "rmid", "rmiregistry", "schemagen", "serialver", "servertool",
        "tnameserv", "unpack200", "wsgen", "wsimport", "xjc"
    ];

    /// <summary>
    /// Builds an Inno Setup recipe. The user flag and the extra argument array are forwarded
    /// positionally, so a recipe that passes true as the fifth argument sets that flag in the
    /// constructor call.
    /// </summary>
    private static ReviewedPackageRecipe Inno(string id, string[] publishers, string[] processes,
        string source = InnoDocumentation, bool user = false, string[]? extra = null)
    {
        return new ReviewedPackageRecipe(id, ReviewedPackageInstaller.InnoSetup, publishers, processes, source, user, extra);
    }

    /// <summary>
    /// Builds an MSI recipe. Only the upgrade code is passed by name, so any other optional
    /// constructor parameters keep their defaults. Most MSI recipes below leave the upgrade code
    /// null.
    /// </summary>
    private static ReviewedPackageRecipe Msi(string id, string[] publishers, string[] processes,
        string source = MsiDocumentation, string? upgradeCode = null)
    {
        return new ReviewedPackageRecipe(id, ReviewedPackageInstaller.WindowsMsi, publishers, processes, source, upgradeCode: upgradeCode);
    }

    /// <summary>
    /// Every id built here shares the same publisher names and process list. VersionRestriction
    /// later reads the third dot-separated part of these ids as the major version, so new ids must
    /// keep the same four-part shape with the major number in third place.
    /// </summary>
    private static ReviewedPackageRecipe Temurin(string id)
    {
        // The source is passed positionally, so it replaces the MSI documentation default while
        // the upgrade code stays null.
        return Msi(id, ["Eclipse Foundation", "Eclipse.org Foundation, Inc.", "Eclipse Foundation, Inc."],
            TemurinProcesses, "https://adoptium.net/installation/windows/");
    }

    /// <summary>
    /// Order here is the order exposed by All. Ids must be unique ignoring case, because building
    /// the index below throws on a duplicate key during type initialization, and that makes every
    /// member of the class unusable.
    /// </summary>
    private static readonly IReadOnlyList<ReviewedPackageRecipe> recipes =
    [
        Inno("Git.Git", ["Johannes Schindelin"], ["git", "git-bash", "git-cmd", "bash", "sh", "mintty", "gitk", "git-gui", "ssh", "ssh-agent"],
            "https://github.com/git-for-windows/build-extra/tree/main/installer", true),
        Inno("HeidiSQL.HeidiSQL", ["Ansgar Becker"], ["heidisql", "plink", "plink-0.81"],
            "https://github.com/HeidiSQL/HeidiSQL/blob/v12.22/create-windows-installer.iss", extra: ["/MERGETASKS=!install_snippets"]),
        Msi("GitHub.cli", ["GitHub, Inc."], ["gh"], "https://github.com/cli/cli/blob/v2.105.0/build/windows/gh.wxs"),
        Msi("JohnMacFarlane.Pandoc", ["SignPath Foundation"], ["pandoc", "pandoc-server", "pandoc-lua"],
            "https://pandoc.org/installing.html", "A68E8EF6-ABB1-4F22-A3C5-68DFDF0AB562"),
        Msi("Amazon.AWSCLI", ["Amazon Web Services, Inc."], ["aws", "aws_completer"],
            "https://docs.aws.amazon.com/cli/latest/userguide/getting-started-install.html", "E1C1971C-384E-4D6D-8D02-F1AC48281CF8"),
        Msi("Amazon.SAM-CLI", ["Amazon Web Services, Inc."],
            ["sam", "python", "pythonw", "pythonservice", "Pythonwin", "lambda-builders", "cfn-lint", "cookiecutter", "binaryornot",
             "cffi-gen-src", "chevron", "cli", "cli-32", "cli-64", "cli-arm64", "dateparser-download", "dotenv", "flask", "gui", "gui-32",
             "gui-64", "gui-arm64", "idna", "isympy", "jsondiff", "jsonpatch", "jsonschema", "markdown-it", "normalizer", "pip", "pip3",
             "pip3.13", "pygmentize", "pywin32_postinstall", "pywin32_testall", "slugify", "t32", "t64", "t64-arm", "w32", "w64", "w64-arm", "watchmedo", "wheel"],
            "https://docs.aws.amazon.com/serverless-application-model/latest/developerguide/install-sam-cli.html", "869D7B3B-A7C9-4E19-AC94-190305391ED1"),
        Inno("JRSoftware.InnoSetup", ["Pyrsys B.V."],
            ["Compil32", "ISCC", "ISSigTool", "islzma32", "islzma64"],
            "https://github.com/jrsoftware/issrc/blob/is-6_7_3/setup.iss", true),
        Inno("JRSoftware.InnoSetup.7", ["Pyrsys B.V."],
            ["ISIDE", "ISCC", "ISSigTool", "islzma32", "islzma64"],
            "https://github.com/jrsoftware/issrc/blob/is-7_1_1/setup.iss", true),

        Msi("Microsoft.PowerShell", MicrosoftPublishers,
            ["pwsh"], "https://learn.microsoft.com/en-us/powershell/scripting/install/installing-powershell-on-windows"),
        Msi("ArduinoSA.IDE.stable", ["Arduino SA"],
            ["Arduino IDE", "arduino-ide", "arduino-cli", "arduino-language-server", "clangd"],
            "https://github.com/arduino/arduino-ide/blob/2.3.11/electron-app/package.json"),
        new("GitHub.GitHubDesktop", ReviewedPackageInstaller.GitHubDesktopUpdater, ["GitHub, Inc."],
            ["GitHubDesktop"], "https://docs.github.com/en/desktop/installing-and-authenticating-to-github-desktop/updating-github-desktop"),
        // Visual Studio 2019 Build Tools' documented per-instance servicing command.
        new("Microsoft.VisualStudio.2019.BuildTools", ReviewedPackageInstaller.VisualStudioServicing,
            MicrosoftPublishers, ["devenv", "MSBuild", "MSBuildTaskHost", "cl", "link", "csc", "vbc"],
            "https://learn.microsoft.com/en-us/visualstudio/install/use-command-line-parameters-to-install-visual-studio"),
        Inno("Microsoft.VisualStudioCode", MicrosoftPublishers,
            [
                "Code"
            ],
            "https://code.visualstudio.com/docs/setup/windows", true, ["/MERGETASKS=!runcode"]),
        Inno("Microsoft.VisualStudioCode.Insiders", MicrosoftPublishers,
            ["Code - Insiders", "Code-Insiders"],
            "https://code.visualstudio.com/docs/setup/windows", true, ["/MERGETASKS=!runcode"]),
        Inno("ALCPU.CoreTemp", ["ALCPU"], ["Core Temp", "CoreTemp"],
            "https://www.alcpu.com/CoreTemp/"),
        Inno("ArashiVisionInc.Insta360Studio", ["影石创新科技股份有限公司"], ["Insta360 Studio", "Insta360Studio"],
            "https://www.insta360.com/download/insta360-studio"),
        Inno("CrystalDewWorld.CrystalDiskMark", ["Noriyuki Miyazaki", "Open Source Developer, Noriyuki Miyazaki", "Open Source Developer, Noriyuki MIYAZAKI", "CrystalMark Inc."], ["DiskMark32", "DiskMark64", "DiskMarkA64"],
            "https://crystalmark.info/en/information/digital-signature/"),
        Inno("CrystalDewWorld.CrystalDiskInfo", ["Noriyuki Miyazaki", "Open Source Developer, Noriyuki Miyazaki", "Open Source Developer, Noriyuki MIYAZAKI", "CrystalMark Inc."], ["DiskInfo32", "DiskInfo64", "DiskInfoA64"],
            "https://crystalmark.info/en/information/digital-signature/"),
        Inno("Meltytech.Shotcut", ["Meltytech, LLC"], ["shotcut", "melt", "qmelt"],
            "https://github.com/mltframework/shotcut/blob/v26.9.27/packaging/windows/shotcut.iss", true, ["/MERGETASKS=!removeSettings"]),

        Msi("OpenJS.NodeJS", ["OpenJS Foundation", "Node.js Foundation"], ["node", "nodevars"],
            source: "https://learn.microsoft.com/en-us/windows/win32/msi/standard-installer-command-line-options"),
        Msi("OpenJS.NodeJS.LTS", ["OpenJS Foundation", "Node.js Foundation"], ["node", "nodevars"],
            "https://learn.microsoft.com/en-us/windows/win32/msi/standard-installer-command-line-options"),
        Msi("OpenJS.NodeJS.18", ["OpenJS Foundation", "Node.js Foundation"], ["node", "nodevars"],
            "https://learn.microsoft.com/en-us/windows/win32/msi/standard-installer-command-line-options"),
        Msi("OpenJS.NodeJS.20", ["OpenJS Foundation", "Node.js Foundation"], ["node", "nodevars"],
            "https://learn.microsoft.com/en-us/windows/win32/msi/standard-installer-command-line-options"),
        Msi("OpenJS.NodeJS.22", ["OpenJS Foundation", "Node.js Foundation"], ["node", "nodevars"],
            "https://learn.microsoft.com/en-us/windows/win32/msi/standard-installer-command-line-options"),
        Msi("OpenJS.NodeJS.24", ["OpenJS Foundation", "Node.js Foundation"], ["node", "nodevars"],
            "https://learn.microsoft.com/en-us/windows/win32/msi/standard-installer-command-line-options"),
        Msi("Python.Launcher", ["Python Software Foundation"], ["py", "pyw"],
            "https://docs.python.org/3/using/windows.html"),
        Msi("Kitware.CMake", ["Kitware, Inc."], ["cmake", "cmake-gui", "ctest", "cpack"],
            "https://cmake.org/download/"),
        Msi("Google.Chrome", ["Google LLC", "Google Inc"], ["chrome", "GoogleCrashHandler", "GoogleCrashHandler64"],
            "https://support.google.com/chrome/a/answer/3115278"),
        Msi("Google.Chrome.Beta", ["Google LLC", "Google Inc"], ["chrome", "GoogleCrashHandler", "GoogleCrashHandler64"],
            "https://learn.microsoft.com/en-us/windows/win32/msi/standard-installer-command-line-options"),
        Msi("Google.Chrome.Dev", ["Google LLC", "Google Inc"], ["chrome", "GoogleCrashHandler", "GoogleCrashHandler64"],
            "https://learn.microsoft.com/en-us/windows/win32/msi/standard-installer-command-line-options"),
        Msi("TheDocumentFoundation.LibreOffice", ["The Document Foundation"],
            ["soffice", "soffice.bin", "swriter", "scalc", "simpress", "sdraw", "sbase", "smath"],
            "https://wiki.documentfoundation.org/Deployment_and_Migration"),
        Msi("BlenderFoundation.Blender", ["Stichting Blender Foundation"], ["blender"],
            "https://docs.blender.org/manual/en/latest/getting_started/installing/windows.html"),
        Msi("PuTTY.PuTTY", ["Simon Tatham"], ["putty", "pageant", "plink", "pscp", "psftp", "puttygen"],
            "https://www.chiark.greenend.org.uk/~sgtatham/putty/latest.html"),
        Msi("KeePassXCTeam.KeePassXC", ["DroidMonkey Apps, LLC"], ["keepassxc", "keepassxc-cli", "keepassxc-proxy"],
            "https://keepassxc.org/verifying-signatures/"),
        // Standard /SILENT installer for KeePass 2.x.
        Inno("DominikReichl.KeePass", ["Open Source Developer, Dominik Reichl"], ["KeePass"],
            "https://keepass.info/help/kb/faq.html", true),
        Inno("WinSCP.WinSCP", ["Martin Prikryl"], ["WinSCP", "WinSCP.com"],
            "https://winscp.net/eng/docs/installation", true),
        Msi("GoLang.Go", ["Google LLC", "Google Inc"], ["go", "gofmt", "compile", "link"],
            "https://go.dev/doc/install"),
        Inno("Microsoft.Azure.StorageExplorer", MicrosoftPublishers, ["StorageExplorer", "azcopy"],
            "https://learn.microsoft.com/en-us/azure/storage/storage-explorer/vs-azure-tools-storage-manage-with-storage-explorer"),
        Msi("Microsoft.AzureCLI", MicrosoftPublishers, ["az", "python", "pythonw"],
            "https://learn.microsoft.com/en-us/cli/azure/install-azure-cli-windows"),
        Msi("Microsoft.Sqlcmd", MicrosoftPublishers, ["sqlcmd"],
            "https://learn.microsoft.com/en-us/sql/tools/sqlcmd/sqlcmd-download-install"),
        Msi("Microsoft.OpenJDK.11", MicrosoftPublishers, ["java", "javaw", "javac", "jar", "jshell"],
            "https://learn.microsoft.com/en-us/java/openjdk/install"),
        Msi("Microsoft.OpenJDK.17", MicrosoftPublishers, ["java", "javaw", "javac", "jar", "jshell"],
            "https://learn.microsoft.com/en-us/windows/win32/msi/standard-installer-command-line-options"),
        Msi("Microsoft.OpenJDK.21", MicrosoftPublishers, ["java", "javaw", "javac", "jar", "jshell"],
            "https://learn.microsoft.com/en-us/windows/win32/msi/standard-installer-command-line-options"),
        Temurin("EclipseAdoptium.Temurin.8.JDK"),
        Temurin("EclipseAdoptium.Temurin.8.JRE"),
        Temurin("EclipseAdoptium.Temurin.11.JDK"),
        Temurin("EclipseAdoptium.Temurin.11.JRE"),
        Temurin("EclipseAdoptium.Temurin.17.JDK"),
        Temurin("EclipseAdoptium.Temurin.17.JRE"),
        Temurin("EclipseAdoptium.Temurin.21.JDK"),
        Temurin("EclipseAdoptium.Temurin.21.JRE"),
        Temurin("EclipseAdoptium.Temurin.25.JDK"),
        Temurin("EclipseAdoptium.Temurin.25.JRE"),
        Inno("SublimeHQ.SublimeText.4", ["Sublime HQ Pty Ltd"], ["sublime_text", "plugin_host"],
            "https://www.sublimetext.com/docs/windows_command_line.html"),
        Inno("SublimeHQ.SublimeMerge", ["Sublime HQ Pty Ltd"], ["sublime_merge", "smerge"],
            "https://www.sublimemerge.com/docs/"),
        Inno("ScooterSoftware.BeyondCompare.4", ["Scooter Software Inc."], ["BCompare", "BComp"],
            "https://www.scootersoftware.com/kb/v4silent"),
        Inno("ScooterSoftware.BeyondCompare.5", ["Scooter Software Inc."], ["BCompare", "BComp"],
            "https://www.scootersoftware.com/kb/v5silent"),
        Inno("AntibodySoftware.WizTree", ["Antibody Software Limited"], ["WizTree", "WizTree64"],
            "https://diskanalyzer.com/faq"),
        Inno("AntibodySoftware.WizFile", ["Antibody Software Limited"], ["WizFile", "WizFile64"],
            "https://antibody-software.com/wizfile/"),
        Inno("CPUID.CPU-Z", ["CPUID"], ["cpuz", "cpuz_x32", "cpuz_x64"],
            "https://www.cpuid.com/softwares/cpu-z.html"),
        Inno("CPUID.HWMonitor", ["CPUID"], ["HWMonitor", "HWMonitor_x32", "HWMonitor_x64"],
            "https://www.cpuid.com/softwares/hwmonitor.html"),
    ];

    /// <summary>
    /// Returns the same list instance each time rather than building a new one.
    /// </summary>
    public static IReadOnlyList<ReviewedPackageRecipe> All => recipes;

    /// <summary>
    /// Case-insensitive index used by Find, CanonicalId and Resolve. It stores the recipe itself,
    /// so a lookup with "git.git" still yields the recipe whose PackageId is spelled "Git.Git".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ReviewedPackageRecipe> byId =
        recipes.ToDictionary(r => r.PackageId, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Fallback links keyed by id, also ignoring case. Several keys have no recipe in the list
    /// above, so Resolve never returns a recipe for them and they only receive links and reasons.
    /// ResolutionSource consults this table before its prefix rules.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> resolutions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Microsoft.PowerShell"] = "https://learn.microsoft.com/en-us/powershell/scripting/install/install-powershell-on-windows",
            ["ALCPU.CoreTemp"] = "https://www.alcpu.com/CoreTemp/",
            ["Aerosoft.One"] = "https://helpdesk.aerosoft.com/hc/en-gb/articles/4574852617117-How-do-I-install-or-uninstall-Aerosoft-One",
            ["ArduinoSA.IDE.stable"] = "https://support.arduino.cc/hc/en-us/articles/360019833020-Download-and-install-Arduino-IDE",
            ["GitHub.GitHubDesktop"] = "https://docs.github.com/en/desktop/installing-and-authenticating-to-github-desktop/updating-github-desktop",
            ["Divelements.SkyDemon"] = "https://www.skydemon.aero/start?handler=ShowDownloadInformation",
            ["Ghisler.TotalCommander"] = "https://www.ghisler.com/download.htm",
            ["OBSProject.OBSStudio"] = "https://obsproject.com/download",
            ["EpicGames.EpicGamesLauncher"] = "https://store.epicgames.com/en-US/download",
            ["EpicGames.EpicOnlineServices"] = "https://dev.epicgames.com/docs/epic-online-services/accounts-and-social/crossplay/redistributable-installer",
            ["CondaForge.Miniforge3"] = "https://docs.conda.io/projects/conda/en/stable/user-guide/tasks/manage-conda.html",
            ["GrafanaLabs.Grafana.Enterprise"] = "https://grafana.com/docs/grafana/latest/upgrade-guide/",
            ["PostgreSQL.PostgreSQL.17"] = "https://www.postgresql.org/docs/17/upgrading.html",
            ["StartIsBack.StartAllBack"] = "https://www.startallback.com/",
            ["Nvidia.PhysX"] = "https://www.nvidia.com/en-us/drivers/",
            ["Marvell.AQtionAqnic650"] = "https://www.marvell.com/support/downloads.html"
        };

    /// <summary>
    /// Returns null for an unknown id rather than throwing; the match ignores case.
    /// </summary>
    public static ReviewedPackageRecipe? Find(string id)
        => byId.GetValueOrDefault(id);

    /// <summary>Canonical identity for a reviewed recipe. This must not fold away catalogue lifecycle labels.</summary>
    public static string? CanonicalId(string id)
        => byId.TryGetValue(id, out var recipe) ? recipe.PackageId : null;

    /// <summary>
    /// Only the word User in any letter case counts. Empty or other values are neither user nor
    /// machine scope, which Resolve treats as grounds to return null.
    /// </summary>
    public static bool IsUser(string scope)
        => scope.Equals("User", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Two spellings, System and Machine, are both accepted as machine scope.
    /// </summary>
    public static bool IsMachine(string scope)
        => scope.Equals("System", StringComparison.OrdinalIgnoreCase) ||
           scope.Equals("Machine", StringComparison.OrdinalIgnoreCase);

    /// <summary>Reviewed package constraints that WinGet metadata cannot express but that are
    /// intrinsic to the product. Empty means no extra constraint is known.</summary>
    public static string VersionRestriction(string id, string installedVersion, string targetVersion)
    {
        // The id is first mapped through CanonicalId, so the switch arms match whatever casing the
        // caller used. An id without a recipe maps to null and falls to the zero arm, which means
        // no major-version rule applies.
        int requiredMajor = CanonicalId(id) switch
        {
            // AWS permits a direct 2.x update, while SAM CLI 1.x-to-2.0 is a documented breaking migration.
            "Amazon.AWSCLI" => 2,
            "Amazon.SAM-CLI" => 1,
            _ => 0
        };
        // A nonzero required major makes the result below final for that id, so the prefix check
        // that follows is never reached for it.
        if (requiredMajor != 0)
        {
            // Both strings must parse as System.Version, which needs at least two numeric parts,
            // so "2" alone fails and yields the message. Example: with required major 2, installed
            // 2.15.0 and target 2.17.3 give an empty string. Installed 1.29.0, or a target equal
            // to the installed version, gives the message.
            return Version.TryParse(installedVersion, out var installed) &&
                Version.TryParse(targetVersion, out var target) &&
                installed.Major == requiredMajor && target.Major == requiredMajor && target > installed
                ? ""
                : $"Automatic updates require an existing version {requiredMajor} installation and a newer release in the same major version.";
        }
        // Only listed recipe ids with this prefix reach the check below. Requiring Find as well
        // means an unlisted id with the prefix returns early, and every id that does pass has at
        // least three dot-separated parts for the Split index.
        if (!id.StartsWith("EclipseAdoptium.Temurin.", StringComparison.OrdinalIgnoreCase) || Find(id) is null)
            return "";
        if (Version.TryParse(installedVersion, out var installedJava) &&
            Version.TryParse(targetVersion, out var targetJava) &&
            int.TryParse(id.Split('.')[2], out var generation) &&
            installedJava.Major == generation && targetJava.Major == generation &&
            installedJava.Build >= 0 && targetJava.Build >= 0 &&
            (targetJava.Minor > installedJava.Minor || (targetJava.Minor == installedJava.Minor && targetJava.Build > installedJava.Build)))
        {
            return "";
        }
        // Every other outcome for these ids, including unparseable versions, ends with this
        // message instead of an empty string.
        return "The Temurin MSI can update only within the installed Java major version when one of the first three version components increases. Review this release with the vendor.";
    }

    /// <summary>Secure fallback URL for a reviewed product whose native package update is unavailable or
    /// whose account/entitlement workflow prevents unattended application. Empty when unknown.</summary>
    public static string ResolutionSource(string id)
    {
        // Lookup order matters: an exact table entry wins, then the prefix rules are tried in
        // turn. So "PostgreSQL.PostgreSQL.17" gets its own table link, while
        // "PostgreSQL.PostgreSQL.16" falls through to the generic upgrading link. An id that
        // matches nothing returns an empty string.
        return resolutions.GetValueOrDefault(id) ?? (id.StartsWith("PostgreSQL.PostgreSQL.", StringComparison.OrdinalIgnoreCase) ? "https://www.postgresql.org/docs/current/upgrading.html" : id.StartsWith("Microsoft.VisualStudio.", StringComparison.OrdinalIgnoreCase)
                ? "https://learn.microsoft.com/en-us/visualstudio/install/update-visual-studio"
                : id.StartsWith("Autodesk.", StringComparison.OrdinalIgnoreCase)
                    ? "https://www.autodesk.com/support/download-install"
                    : "");
    }

    /// <summary>
    /// Recognises any link that ResolutionSource can return, using exact ordinal comparison, so a
    /// link that differs only in letter case or a trailing slash is not recognised. The three
    /// literals must stay identical to the prefix fallbacks above.
    /// </summary>
    public static bool IsResolutionSource(string source)
        => resolutions.Values.Contains(source, StringComparer.Ordinal) ||
            source is "https://www.postgresql.org/docs/current/upgrading.html" or "https://learn.microsoft.com/en-us/visualstudio/install/update-visual-studio" or "https://www.autodesk.com/support/download-install";

    /// <summary>
    /// Uppercasing with the invariant culture gives a case-insensitive match without
    /// culture-specific casing rules. Any id not named here gets the generic label.
    /// </summary>
    public static string ResolutionLabel(string id) => id.ToUpperInvariant() switch
    {
        // Migrating an installed MSI to MSIX is a product decision.
        "MICROSOFT.POWERSHELL" => "Review update or migration",
        "ALCPU.CORETEMP" => "Review security update",
        "GITHUB.GITHUBDESKTOP" => "Use built-in updater",
        "CONDAFORGE.MINIFORGE3" => "Plan environment update",
        _ => "Open vendor instructions"
    };

    /// <summary>
    /// True only for that one id when the installed version parses and is below 1.21. For example,
    /// 1.18.1 gives true, while 1.21, 1.21.0 and unparseable text give false.
    /// </summary>
    public static bool HasKnownSecurityUpdate(string id, string installedVersion)
        => id.Equals("ALCPU.CoreTemp", StringComparison.OrdinalIgnoreCase) &&
           Version.TryParse(installedVersion, out var version) && version < new Version(1, 21);

    /// <summary>
    /// The installed type is uppercased and the target type is compared ignoring case, so both
    /// tests are case-insensitive. When the first arm's guard fails, matching continues and that id
    /// ends on the default message. The empty installedVersion default never parses, so the
    /// security-update wording appears only when a version is passed.
    /// </summary>
    public static string UnavailableUpgradeReason(string id, string installedType, string targetType, string installedVersion = "") => id.ToUpperInvariant() switch
    {
        "MICROSOFT.POWERSHELL" when targetType.Equals("Msix", StringComparison.OrdinalIgnoreCase) &&
            installedType.ToUpperInvariant() is "MSI" or "WIX" or "BURN" or "EXE" =>
            "The available PowerShell package uses MSIX while this installation uses a different installer family. Review Microsoft's migration instructions; RENLAVO Backup will not uninstall or change installer families automatically.",
        "ALCPU.CORETEMP" => HasKnownSecurityUpdate(id, installedVersion)
            ? "Core Temp's vendor publishes a newer security update, but WinGet has not certified an applicable in-place upgrade for this installation. Review the vendor installer and package correlation; pins and compatibility checks remain enforced."
            : "WinGet has not certified an applicable in-place Core Temp upgrade. Review the vendor installer, installer architecture and package correlation; pins and compatibility checks remain enforced.",
        "NVIDIA.PHYSX" => "WinGet has not certified an in-place upgrade for this PhysX registration. Use NVIDIA's driver/runtime workflow; existing driver components will not be removed or replaced implicitly.",
        "EPICGAMES.EPICONLINESERVICES" => "No applicable in-place EOS upgrade is certified for this registration. Follow the product's redistributable/updater instructions; game identities and active services will not be replaced implicitly.",
        _ => "The catalogue lists a newer version, but WinGet has not certified an applicable upgrade. Review installer family, package correlation and explicit pins; these checks will not be overridden."
    };

    /// <summary>Return a recipe only when the detected installer family and registration scope match
    /// the reviewed command. Machine packages cannot be changed to user packages, or vice versa.</summary>
    public static ReviewedPackageRecipe? Resolve(string id, string installerType, string scope)
    {
        // Unknown ids, in any casing, never get a recipe.
        if (!byId.TryGetValue(id, out var recipe))
            return null;
        // Machine scope always passes this check. User scope passes only when the recipe allows
        // per-user installs. Any other scope text, including empty, returns null.
        if (!IsMachine(scope) && (!IsUser(scope) || !recipe.UserScopeAllowed))
            return null;

        // The two special installers skip the family test below. Instead they require the exact
        // detected type Exe together with a fixed scope: user for this one, machine for the next.
        if (recipe.Installer == ReviewedPackageInstaller.GitHubDesktopUpdater)
            return IsUser(scope) && installerType == "Exe" ? recipe : null;
        if (recipe.Installer == ReviewedPackageInstaller.VisualStudioServicing)
            return IsMachine(scope) && installerType == "Exe" ? recipe : null;

        // Installer type comparisons here are ordinal and case-sensitive, so "msi" or "inno" in
        // lower case return null. An MSI recipe accepts either Msi or Wix, while every remaining
        // recipe accepts only Inno; an Exe type always returns null here.
        return recipe.Installer == ReviewedPackageInstaller.WindowsMsi
            ? installerType is "Msi" or "Wix" ? recipe : null
            : installerType == "Inno" ? recipe : null;
    }

    /// <summary>Diagnostic for detected packages that are intentionally not installer-updated.</summary>
    public static string UnsupportedReason(string id, string installerType, string scope)
    {
        // Uppercasing once lets the exact and prefix checks below use ordinal comparison while
        // still ignoring the caller's casing.
        var key = id.ToUpperInvariant();
        // Checks run top to bottom and the first hit wins. These product-specific messages
        // therefore take precedence over the generic scope and installer-type messages at the end,
        // so a per-user install of a listed product still gets its own message.
        if (key == "CONDAFORGE.MINIFORGE3") return "The Miniforge installer cannot safely update an existing nonempty environment. Its installer-wrapper version is different from the installed conda version. Prepare an environment-preserving conda update plan that retains packages, pins and configuration.";
        if (key == "DIVELEMENTS.SKYDEMON") return "SkyDemon setup also runs the Microsoft Edge WebView2 installer. Use the SkyDemon download instructions to update the application and its shared runtime.";
        if (key == "GITHUB.GITHUBDESKTOP") return "GitHub Desktop downloads its own updates and applies them when you quit and relaunch it. Use Help > About GitHub Desktop > Check for Updates; RENLAVO Backup will not close it or replace its per-user installer with a machine installation.";
        if (key == "AEROSOFT.ONE") return "Aerosoft One uses a per-user NSIS installer without a reviewed no-close update contract. Use Aerosoft's latest installer after saving work and closing the app; the installation scope will remain unchanged.";
        if (key == "OBSPROJECT.OBSSTUDIO") return "The OBS installer can terminate a browser helper and install bundled runtimes. This requires a separate reviewed maintenance workflow.";
        // Prefix checks cover every numbered variant of a family, such as any major of this
        // database, without listing each one.
        if (key.StartsWith("POSTGRESQL.POSTGRESQL.", StringComparison.Ordinal)) return "Even a same-major PostgreSQL update needs database backup and server downtime. Plan services stop/update/start and extension compatibility; RENLAVO Backup will not stop a live database.";
        if (key.StartsWith("GRAFANALABS.GRAFANA", StringComparison.Ordinal)) return "Back up Grafana configuration, plugins and database before upgrading. A SQLite backup requires stopping Grafana; plan service downtime and the supported upgrade path rather than a generic silent MSI.";
        if (key == "STARTISBACK.STARTALLBACK") return "This Explorer shell-extension update can restart Windows Explorer. Save work and use the vendor's installer in a maintenance window; RENLAVO Backup will not restart the shell.";
        if (key == "GHISLER.TOTALCOMMANDER") return "The Total Commander installer can close running file-manager windows. A no-termination update contract is not available.";
        if (key.StartsWith("EPICGAMES.", StringComparison.Ordinal)) return "This launcher/online-services update can change shared services and prerequisites. Use Epic's updater after closing games; a generic MSI silent switch does not authorize those additional changes.";
        if (key.StartsWith("AUTODESK.", StringComparison.Ordinal)) return "Use Autodesk Access and the signed-in product account to obtain updates compatible with the installed Autodesk releases. Shared identity, licensing and ODIS components require the vendor's product-specific update workflow.";
        if (key.StartsWith("MICROSOFT.VISUALSTUDIO.", StringComparison.Ordinal)) return "Use Visual Studio Installer to update the same installed instance and channel after builds finish. Its workloads and components must be preserved; a generic newer bootstrapper is not an in-place servicing contract.";
        if (key.StartsWith("MARVELL.", StringComparison.Ordinal)) return "This package is a network-device driver bundle. Use Drivers or Marvell's exact-hardware workflow; Applications permission does not authorize network interruption or driver replacement.";
        if (key == "NVIDIA.PHYSX") return "This package changes shared NVIDIA game-runtime components. Use NVIDIA's driver/runtime workflow; an applicable no-restart update contract is required.";
        // Reached only by ids without a specific message; a user scope gets this wording whatever
        // the installer type.
        if (IsUser(scope)) return "This user installation has no reviewed non-elevated unattended installer. Its scope will not be changed to a machine installation.";
        // A WinGet silent switch is not a no-termination update contract for these families.
        if (installerType is "Nullsoft" or "Burn" or "Exe" or "Zip" or "Msix")
            return "A generic silent switch does not guarantee a safe in-place update, no restart or no application termination. Review this package's vendor workflow.";
        // Anything else ends here, such as a machine install whose type is Msi, Inno or an
        // unrecognised name. The type test above is case-sensitive, so "exe" in lower case also
        // lands here.
        return "No reviewed no-restart, no-application-termination installer contract is available for this package.";
    }
}
