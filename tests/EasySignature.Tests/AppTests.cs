using EasySignature.App;
using EasySignature.Core;

namespace EasySignature.Tests;

public class AppTests
{
    [Fact]
    public void StartParameterSelectsTheCommand()
    {
        // No arguments means Manage.
        Assert.Equal(ApplicationCommand.Manage, Program.ParseCommand(new string[0]));
        Assert.Equal(ApplicationCommand.Run, Program.ParseCommand(new[] { "/run" }));
        // A leading dash is accepted and case is ignored. Only the first argument decides the
        // command.
        Assert.Equal(ApplicationCommand.CheckOutlook, Program.ParseCommand(new[] { "-CHECKOUTLOOK", "x" }));
        Assert.Equal(ApplicationCommand.RefreshDirectory, Program.ParseCommand(new[] { "RefreshDirectory" }));
        Assert.Null(Program.ParseCommand(new[] { "/Deploy" }));
        // A number is not accepted as a command.
        Assert.Null(Program.ParseCommand(new[] { "/4" }));
    }

    [Fact]
    public void HtmlPreviewRendersTheUserWithEmbeddedPictures()
    {
        using var folder = new TempFolder();
        folder.Write("Vorlage/Vertrieb_files/logo.png", TestData.Png(3, 3));
        var html = "<html><head><meta charset=\"windows-1252\"></head><body>{FIRSTNAME}<img src=\"Vertrieb_files/logo.png\"></body></html>";

        var path = HtmlPreview.Create(html, Path.Combine(folder.Path, "Vorlage"), TestData.User("S-1", "anna", ""), "Vertrieb");

        var written = TemplateText.Read(path);
        // The placeholder is replaced and the picture path becomes a data URI of the picture's own
        // bytes.
        Assert.Contains("Voranna<img src=\"" + SignatureImage.FromBytes(TestData.Png(3, 3)).DataUri + "\">", written);
        // The declared charset is rewritten to utf-8.
        Assert.Contains("charset=\"utf-8\"", written);
    }
}
