/*
 * Checks PackageUpdateRecipes: Resolve returns a recipe only when package id, installer type and
 * scope match one it knows, and VersionRestriction returns an empty string when it adds no
 * restriction.
 */
using RENLAVO.Backup.PackageMaintenance;

namespace RENLAVO.Backup.Tests;

public class PackageUpdateRecipesTests
{
    [Fact]
    public void RecipeResolvesOnlyForItsInstallerFamilyAndScope()
    {
        // The id match ignores case, since lower-case git.git returns PackageId Git.Git.
        Assert.Equal("Git.Git", PackageUpdateRecipes.Resolve("git.git", "Inno", "User")?.PackageId);
        Assert.Null(PackageUpdateRecipes.Resolve("Git.Git", "Msi", "Machine"));
        // With the same Inno type, HeidiSQL resolves for System scope but not User.
        Assert.Null(PackageUpdateRecipes.Resolve("HeidiSQL.HeidiSQL", "Inno", "User"));
        Assert.NotNull(PackageUpdateRecipes.Resolve("HeidiSQL.HeidiSQL", "Inno", "System"));
        Assert.NotNull(PackageUpdateRecipes.Resolve("GitHub.cli", "Wix", "Machine"));
        Assert.Null(PackageUpdateRecipes.Resolve("GitHub.cli", "Msi", ""));
        Assert.NotNull(PackageUpdateRecipes.Resolve("GitHub.GitHubDesktop", "Exe", "User"));
        Assert.Null(PackageUpdateRecipes.Resolve("GitHub.GitHubDesktop", "Exe", "Machine"));
        Assert.Null(PackageUpdateRecipes.Resolve("Unknown.Package", "Msi", "Machine"));
    }

    [Fact]
    public void VersionRestrictionKeepsTheMajorVersion()
    {
        Assert.Equal("", PackageUpdateRecipes.VersionRestriction("Amazon.AWSCLI", "2.15.0", "2.17.1"));
        // SAM-CLI moving from 1.x to 2.x gets a restriction, while Git moving from 2.x to 3.x gets
        // none.
        Assert.NotEqual("", PackageUpdateRecipes.VersionRestriction("Amazon.SAM-CLI", "1.120.0", "2.0.0"));
        Assert.Equal("", PackageUpdateRecipes.VersionRestriction("Git.Git", "2.40.0", "3.0.0"));
    }
}
