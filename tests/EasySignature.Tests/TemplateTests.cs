using System.Text;
using EasySignature.Core;

namespace EasySignature.Tests;

public class TemplateTests
{
    [Fact]
    public void SaveWritesBackupAndRefusesAnOutsideChange()
    {
        using var folder = new TempFolder();
        TestData.Template(folder, "Signatures", "default");
        var repository = new TemplateRepository(folder.Path);
        var document = repository.Load("default", TemplateFormat.Text);
        Assert.StartsWith("{FIRSTNAME}", document.Content);

        var saved = repository.Save(document, "Neu {CITY}");
        var path = Path.Combine(folder.Path, "Signatures", "default", "default.txt");
        Assert.Equal("Neu {CITY}", TemplateText.Read(path));
        Assert.Equal(document.Content, File.ReadAllText(saved.BackupPath!));
        Assert.StartsWith(Path.Combine(folder.Path, "Backups", "Templates"), saved.BackupPath);

        File.WriteAllText(path, "von außen");
        Assert.Throws<TemplateConflictException>(() => repository.Save(saved.Document, "Noch einmal"));
        Assert.Equal("von außen", File.ReadAllText(path));
    }

    [Fact]
    public void RtfOutsideCodePage1252IsRefusedWithoutBackup()
    {
        using var folder = new TempFolder();
        TestData.Template(folder, "Signatures", "default");
        var repository = new TemplateRepository(folder.Path);
        var document = repository.Load("default", TemplateFormat.Rtf);
        Assert.ThrowsAny<EncoderFallbackException>(() => repository.Save(document, "{\\rtf1 \u0416}"));
        Assert.False(Directory.Exists(Path.Combine(folder.Path, "Backups")));
    }

    [Fact]
    public void CopyRenamesFilesFoldersAndReferences()
    {
        using var folder = new TempFolder();
        TestData.Template(folder, "Signatures", "Vertrieb", "<img src=\"Vertrieb_files/logo.png\"><a href=\"https://example.com/Vertrieb_files/x\">x</a>");
        folder.Write("Signatures/Vertrieb/Vertrieb_files/logo.png", TestData.Png(2, 2));
        var repository = new TemplateRepository(folder.Path);

        var copy = repository.Copy("Vertrieb", "Einkauf Nord");

        Assert.True(copy.IsComplete);
        var html = TemplateText.Read(Path.Combine(repository.RootDirectory, "Einkauf Nord", "Einkauf Nord.htm"));
        Assert.Contains("src=\"Einkauf%20Nord_files/logo.png\"", html);
        Assert.Contains("https://example.com/Vertrieb_files/x", html);
        Assert.Contains("charset=\"utf-8\"", html);
        Assert.True(File.Exists(Path.Combine(repository.RootDirectory, "Einkauf Nord", "Einkauf Nord_files", "logo.png")));
        Assert.Throws<IOException>(() => repository.Copy("Vertrieb", "Einkauf Nord"));
    }

    [Fact]
    public void ConditionsKeepOrDropWholeLinesAndReportErrors()
    {
        var user = new UserSignatureData { MobileNumber = "0170", FaxNumber = " " };
        var content = "A\n{IF MOBILENUMBER}\nM\n  {IF FAXNUMBER}\nF\n{ENDIF}\n{ENDIF}\nB {IF FAXNUMBER}fax{ENDIF}!";
        Assert.Equal("A\nM\nB !", TemplateConditions.Apply(content, user));

        Assert.Contains("Unbekanntes Feld", Assert.Throws<InvalidDataException>(() => TemplateConditions.Validate("{IF NOPE}x{ENDIF}")).Message);
        Assert.Contains("nicht mit {ENDIF} geschlossen", Assert.Throws<InvalidDataException>(() => TemplateConditions.Validate("{IF CITY}x")).Message);
        Assert.Contains("keine zugehörige", Assert.Throws<InvalidDataException>(() => TemplateConditions.Validate("x{ENDIF}")).Message);
        Assert.Contains("Unvollständige", Assert.Throws<InvalidDataException>(() => TemplateConditions.Validate("{IF CITY\nx{ENDIF}")).Message);
    }

    [Fact]
    public void ResolverPrefersLoginThenDepartmentThenDefault()
    {
        using var folder = new TempFolder();
        var root = Path.Combine(folder.Path, "Signatures");
        foreach (var name in new[] { "anna", "anna Team", "Vertrieb", "default" }) TestData.Template(folder, "Signatures", name);

        var byLogin = TemplateResolver.Resolve(root, TestData.User("S-1", "anna", "", "Vertrieb"), "default");
        Assert.Equal(new[] { "anna", "anna Team" }, byLogin.Select(t => t.DestinationName));
        Assert.Equal("Vertrieb", Assert.Single(TemplateResolver.Resolve(root, TestData.User("S-2", "bernd", "", "vertrieb"), "default")).DestinationName);
        var byDefault = Assert.Single(TemplateResolver.Resolve(root, TestData.User("S-3", "carl", "", "Einkauf"), "default"));
        Assert.Equal(("carl", "default"), (byDefault.DestinationName, byDefault.SourceName));
        Assert.Throws<DirectoryNotFoundException>(() => TemplateResolver.Resolve(root, TestData.User("S-3", "carl", ""), "fehlt"));
    }

    [Fact]
    public void TemplateTextDecodesByBomOrUtf8OrCodePage1252()
    {
        Assert.Equal("Grüße", TemplateText.Decode(new byte[] { 0x47, 0x72, 0xFC, 0xDF, 0x65 }));
        Assert.Equal("Grüße", TemplateText.Decode(Encoding.UTF8.GetBytes("Grüße")));
        Assert.Equal("Grüße", TemplateText.Decode(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("Grüße")).ToArray()));
        Assert.Equal("<meta charset=utf-8><META http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"><p>charset=latin1</p>",
            TemplateText.Utf8Html("<meta charset=windows-1252><META http-equiv=\"Content-Type\" content=\"text/html; charset=iso-8859-1\"><p>charset=latin1</p>"));
    }
}
