using EasySignature.Core;

namespace EasySignature.Tests;

public class ImageTests
{
    [Fact]
    public void PicturesAreCheckedByTheirBytes()
    {
        var png = SignatureImage.FromBytes(TestData.Png(120, 40));
        Assert.Equal(("image/png", 120, 40), (png.ContentType, png.Width, png.Height));
        // Sixty zero bytes are not recognised as a picture.
        Assert.Throws<InvalidDataException>(() => SignatureImage.FromBytes(new byte[60]));
        // A PNG of 5000 × 5000 pixels is rejected.
        Assert.Throws<InvalidDataException>(() => SignatureImage.FromBytes(TestData.Png(5000, 5000)));
        // The declared type of a data URI must match the type found in its bytes.
        Assert.Contains("stimmen nicht überein", Assert.Throws<InvalidDataException>(() =>
            SignatureImage.FromDataUri("data:image/jpeg;base64," + png.Base64)).Message);
        Assert.Equal(png.Bytes, SignatureImage.FromDataUri(png.DataUri).Bytes);
    }

    [Fact]
    public void EmbedReferencesAsksForUnreadablePicturesOncePerReference()
    {
        using var folder = new TempFolder();
        folder.Write("logo.png", TestData.Png(4, 4));
        var chosen = SignatureImage.FromBytes(TestData.Png(8, 8));
        var asked = new List<string>();
        var html = "<img src=\"logo.png\"><img src='fehlt.png'><img src=\"fehlt.png\"><img src=\"http://example.com/x.png\">";

        var embedded = SignatureImages.EmbedReferences(html, folder.Path, reference =>
        {
            asked.Add(reference);
            return reference == "fehlt.png" ? chosen : null;
        });

        // The readable local file is not asked about. fehlt.png is asked once although it appears
        // twice, and the web address is asked as well.
        Assert.Equal(new[] { "fehlt.png", "http://example.com/x.png" }, asked);
        Assert.Contains("src=\"" + SignatureImage.FromBytes(TestData.Png(4, 4)).DataUri + "\"", embedded);
        // Both fehlt.png tags get the chosen picture, so splitting yields three parts.
        Assert.Equal(2, embedded.Split(new[] { chosen.DataUri }, StringSplitOptions.None).Length - 1);
        Assert.EndsWith("<img src=\"http://example.com/x.png\">", embedded);
        // When the callback returns null, the tag stays exactly as written.
        Assert.Equal("<img src='fehlt.png'>", SignatureImages.EmbedReferences("<img src='fehlt.png'>", folder.Path, _ => null));
    }
}
