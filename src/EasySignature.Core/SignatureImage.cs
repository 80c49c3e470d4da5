/*
 * Validates PNG or JPEG bytes from a file, a Base64 data URI or a raw array, and renders them as
 * an HTML img tag or an RTF picture group. Every input path ends in FromBytes, which detects the
 * format from the bytes themselves, not a declared type. It reads width and height from the PNG
 * header or the first JPEG frame segment. FileName is a SHA-256 content hash, so equal bytes
 * always yield the same name.
 */
using System.Buffers.Binary;

namespace EasySignature.Core;

public sealed record SignatureImage(byte[] Bytes, string ContentType, int Width, int Height)
{
    public const int MaximumBytes = 5242880;
    public const long MaximumPixels = 20000000;
    public string FileName => "easysignature-" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Bytes)) + (ContentType == "image/png" ? ".png" : ".jpg");
    public string Base64 => Convert.ToBase64String(Bytes);
    public string DataUri => "data:" + ContentType + ";base64," + Base64;

    public static SignatureImage Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is checked before allocating the buffer. FromBytes repeats the check for
        // callers passing arrays directly.
        if (stream.Length is <= 0 or > MaximumBytes) throw new InvalidDataException("Ein Bild darf höchstens 5 MB groß sein und nicht leer sein.");
        var bytes = new byte[(int)stream.Length]; stream.ReadExactly(bytes); return FromBytes(bytes);
    }
    public static SignatureImage FromDataUri(string value)
    {
        // 6990508 is the Base64 length of MaximumBytes: ceil(5242880 / 3) * 4. A header longer
        // than 40 characters is rejected before any comparison.
        var comma = value.IndexOf(','); if (comma < 0 || comma > 40 || value.Length - comma - 1 > 6990508) throw new InvalidDataException("Ungültiges oder zu großes eingebettetes Bild.");
        var header = value[..comma]; if (!header.Equals("data:image/png;base64", StringComparison.OrdinalIgnoreCase) && !header.Equals("data:image/jpeg;base64", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Eingebettete Bilder müssen PNG oder JPEG mit Base64-Kodierung sein.");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(value[(comma + 1)..]); } catch (FormatException ex) { throw new InvalidDataException("Die Base64-Bilddaten sind ungültig.", ex); }
        // The declared MIME type must match the sniffed one, e.g. "data:image/png;base64" contains
        // "image/png".
        var image = FromBytes(bytes); if (!header.Contains(image.ContentType, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Bildformat und angegebener MIME-Typ stimmen nicht überein."); return image;
    }
    public static SignatureImage FromBytes(byte[] bytes)
    {
        if (bytes.Length is <= 0 or > MaximumBytes) throw new InvalidDataException("Ein Bild darf höchstens 5 MB groß sein und nicht leer sein.");
        int width = 0, height = 0;
        var type = "";
        // Requires the eight-byte signature, an IHDR chunk type at offset 12 and IEND in the final
        // chunk's type position.
        var png = bytes.Length >= 45 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) && bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8) && bytes.AsSpan(bytes.Length - 8, 4).SequenceEqual("IEND"u8);
        // IHDR width and height are signed big-endian reads; negative or zero values fail the
        // later size check.
        if (png) { width = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4)); height = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20, 4)); type = "image/png"; }
        else if (bytes.Length >= 4 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[^2] == 0xFF && bytes[^1] == 0xD9)
        {
            var offset = 2;
            while (offset + 3 < bytes.Length)
            {
                // Each segment starts with 0xFF, optionally padded with further 0xFF fill bytes,
                // followed by the marker byte.
                if (bytes[offset++] != 0xFF) break; while (offset < bytes.Length && bytes[offset] == 0xFF) offset++; if (offset >= bytes.Length) break; var marker = bytes[offset++];
                // End-of-image and start-of-scan stop the walk. D0–D7 and 01 are standalone
                // markers with no length field.
                if (marker is 0xD9 or 0xDA) break; if (marker >= 0xD0 && marker <= 0xD7 || marker == 0x01) continue;
                // The length counts its own two bytes, so offset + length points at the next
                // marker.
                if (offset + 2 > bytes.Length) break; var length = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset, 2));
                if (length < 2 || offset + length > bytes.Length) break;
                // Frame markers, excluding C4, C8 and CC, hold a precision byte followed by height
                // and then width.
                if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC) && length >= 8) { height = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset + 3, 2)); width = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset + 5, 2)); type = "image/jpeg"; break; }
                offset += length;
            }
        }
        if (type.Length == 0) throw new InvalidDataException("Die Datei ist kein gültiges PNG- oder JPEG-Bild.");
        // The long cast avoids overflow; for example, 5000 × 5000 = 25,000,000 exceeds the
        // 20,000,000 limit.
        if (width <= 0 || height <= 0 || (long)width * height > MaximumPixels) throw new InvalidDataException("Ein Bild darf höchstens 20 Megapixel haben.");
        // ToArray copies the input, so later changes to the caller's array do not alter the
        // record.
        return new(bytes.ToArray(), type, width, height);
    }
    public string Html(int displayWidth, int displayHeight, string altText)
    {
        ValidateDisplaySize(displayWidth, displayHeight);
        return $"<img src=\"{DataUri}\" width=\"{displayWidth}\" height=\"{displayHeight}\" alt=\"{System.Net.WebUtility.HtmlEncode(altText)}\">";
    }
    public string Rtf(int displayWidth, int displayHeight)
    {
        ValidateDisplaySize(displayWidth, displayHeight);
        // Goal sizes are in twips at 15 per pixel, so a 200-pixel width becomes 3000. The bytes
        // are embedded as hex.
        return $"{{\\rtf1\\ansi{{\\pict\\{(ContentType == "image/png" ? "pngblip" : "jpegblip")}\\picw{Width}\\pich{Height}\\picwgoal{displayWidth * 15}\\pichgoal{displayHeight * 15} {Convert.ToHexString(Bytes)}}}}}";
    }
    private static void ValidateDisplaySize(int width, int height) { if (width is < 1 or > 20000 || height is < 1 or > 20000) throw new InvalidDataException("Die Darstellungsgröße muss zwischen 1 und 20.000 Pixeln liegen."); }
}
