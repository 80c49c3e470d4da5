using System.Text.RegularExpressions;
using EasySignature.Core;
using EasySignature.Windows;

namespace EasySignature.Tests;

public class SignatureTests
{
    [Fact]
    public void WebSignatureIsSanitisedScopedAndCarriesItsPictures()
    {
        using var folder = new TempFolder();
        TestData.Template(folder, "Signatures", "default",
            "<style>p { color: red } .nirgends { color: blue }</style><p style=\"font-weight: bold\" onclick=\"x()\">{FIRSTNAME} {LASTNAME}</p>\n{IF MOBILENUMBER}\n<p>Mobil {MOBILENUMBER}</p>\n{ENDIF}\n<img src=\"default_files/logo.png\"><script>alert(1)</script>");
        folder.Write("Signatures/default/default_files/logo.png", TestData.Png(10, 10));
        var user = TestData.User("S-1-5-1", "anna", "Anna@Example.com");
        user.LastName = "<Muster>";

        var response = WebSignatureRenderer.ForUser(folder.Path, user);

        Assert.Equal("anna@example.com", response.EmailAddress);
        var signature = Assert.Single(response.Signatures);
        Assert.Equal(("default", "anna", "default"), (signature.Id, signature.Name, response.DefaultId));
        Assert.Contains("Voranna &lt;Muster&gt;", signature.Html);
        Assert.DoesNotContain("Mobil", signature.Html);
        Assert.DoesNotContain("script", signature.Html);
        Assert.DoesNotContain("onclick", signature.Html);
        Assert.DoesNotContain("nirgends", signature.Html);
        Assert.Matches(new Regex(@"^<style>\.es-[0-9a-f]{16} p\{color:[^}]+\}\.es-[0-9a-f]{16}\.es-inline-0,"), signature.Html);
        var image = Assert.Single(signature.Images);
        Assert.Contains("src=\"cid:" + image.FileName + "\"", signature.Html);
        Assert.Equal(("image/png", Convert.ToBase64String(TestData.Png(10, 10))), (image.ContentType, image.Base64));
        Assert.Equal("Voranna <Muster>\nTel +49 30 1234\n", signature.Text);
    }

    [Fact]
    public void DeploymentWritesAllFormatsForTheUserOrNothing()
    {
        using var folder = new TempFolder();
        TestData.Template(folder, "Signatures", "default");
        var root = Path.Combine(folder.Path, "Signatures");
        var destination = Path.Combine(folder.Path, "Ziel");
        var deployment = new SignatureDeployment(RtfDocumentRenderer.Render);
        var user = TestData.User("S-1-5-1", "anna", "anna@example.com");

        var result = deployment.Deploy(root, destination, user, new AppSettings());

        Assert.Equal(new[] { "anna" }, result.SignatureNames);
        foreach (var name in new[] { "anna", "anna (anna@example.com)" })
        {
            Assert.Contains("Voranna Nachanna", File.ReadAllText(Path.Combine(destination, name + ".txt")));
            Assert.Contains("Voranna Nachanna", File.ReadAllText(Path.Combine(destination, name + ".htm")));
            var rtf = File.ReadAllText(Path.Combine(destination, name + ".rtf"));
            Assert.StartsWith("{\\rtf", rtf);
            Assert.Contains("Voranna Nachanna", rtf);
            Assert.DoesNotContain("FIRSTNAME", rtf);
        }
        Assert.Contains("charset=\"utf-8\"", File.ReadAllText(Path.Combine(destination, "anna.htm")));

        // A second template for the user fails while writing: nothing new reaches the destination.
        TestData.Template(folder, "Signatures", "anna", "{IF UNBEKANNT}x{ENDIF}");
        TestData.Template(folder, "Signatures", "anna extra");
        var before = Directory.GetFileSystemEntries(destination).OrderBy(e => e).ToArray();
        Assert.Throws<InvalidDataException>(() => deployment.Deploy(root, destination, user, new AppSettings()));
        Assert.Equal(before, Directory.GetFileSystemEntries(destination).OrderBy(e => e).ToArray());
    }
}
