using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Ellerel.Renderers.Pdf;

internal sealed class PdfObjectWriter
{
    private readonly MemoryStream _stream = new();
    private readonly long[] _offsets;
    private readonly int _objectCount;

    /// <summary>
    /// Slot 0 of the offsets is unused, so object ids index the array directly.
    /// </summary>
    public PdfObjectWriter(int objectCount, string pdfVersion)
    {
        _objectCount = objectCount;
        _offsets = new long[objectCount + 1];

        WriteAscii($"%PDF-{pdfVersion}\n");
        // A comment line of bytes above 127 after the header, so transfer tools treat the file as
        // binary.
        _stream.WriteByte((byte)'%');
        _stream.WriteByte(0xE2);
        _stream.WriteByte(0xE3);
        _stream.WriteByte(0xCF);
        _stream.WriteByte(0xD3);
        _stream.WriteByte((byte)'\n');
    }

    public void WriteObject(int id, string body)
    {
        // An object whose id is never written keeps offset 0 but is still listed as in use in the
        // xref.
        _offsets[id] = _stream.Position;
        WriteAscii($"{id} 0 obj\n{body}\nendobj\n");
    }

    public void WriteStreamObject(int id, string dictionary, byte[] data)
    {
        _offsets[id] = _stream.Position;
        WriteAscii($"{id} 0 obj\n{dictionary}\nstream\n");
        _stream.Write(data);
        WriteAscii("\nendstream\nendobj\n");
    }

    public byte[] Finish(int rootObjectId, string additionalTrailerEntries)
    {
        var xrefOffset = _stream.Position;

        WriteAscii($"xref\n0 {_objectCount + 1}\n");
        // Each xref entry must be exactly 20 bytes, so the trailing space before the newline is
        // required.
        WriteAscii("0000000000 65535 f \n");

        for (var objectId = 1; objectId <= _objectCount; objectId++)
        {
            WriteAscii(_offsets[objectId].ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
        }

        // Document fingerprint over everything written so far (header + all
        // objects): used for both trailer /ID entries. MD5 is what the PDF
        // spec names but is cryptographically broken and trips Windows FIPS
        // policy (System.Security.Cryptography.MD5 throws when FIPS mode is
        // on); /ID is only a file identifier, never a security boundary.
        var idHex = Convert.ToHexStringLower(SHA256.HashData(_stream.ToArray()));

        WriteAscii(
            $"trailer\n<< /Size {_objectCount + 1} /Root {rootObjectId} 0 R " +
            $"/ID [<{idHex}> <{idHex}>]{additionalTrailerEntries} >>\n" +
            $"startxref\n{xrefOffset.ToString(CultureInfo.InvariantCulture)}\n%%EOF");

        return _stream.ToArray();
    }

    private void WriteAscii(string value)
    {
        _stream.Write(Encoding.ASCII.GetBytes(value));
    }
}
