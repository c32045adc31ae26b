using System.Security.Cryptography;
using System.Text;
using Ellerel.Core;

namespace Ellerel.Renderers.Pdf;

/// <summary>
/// Encrypts PDF object data according to the PDF 2.0 standard security handler (R6, AES-256).
///
/// Algorithm overview (ISO 32000-2 §7.6.4.3.3):
///   1. A random 256-bit file-encryption key is generated.
///   2. Random 8-byte validation and key salts are generated for the user and owner passwords;
///      Hash2B (an iterative SHA-256/384/512 algorithm) hashes each password with its salts.
///   3. The U (user) and O (owner) validation strings hold the hash of the password with the
///      validation salt, followed by the validation salt and the key salt.
///   4. The UE and OE strings wrap the file key using the respective intermediate key.
///   5. Each PDF string or stream is encrypted with AES-256-CBC using the file key and a
///      random 16-byte IV prepended to the ciphertext.
/// </summary>
internal sealed class PdfEncryptor
{
    private readonly byte[] _fileKey;
    private readonly byte[] _u;
    private readonly byte[] _o;
    private readonly byte[] _ue;
    private readonly byte[] _oe;
    private readonly byte[] _permsBlock;
    private readonly int _permissionBits;

    public PdfEncryptor(PdfEncryption options)
    {
        byte[] userPwd = PreparePassword(options.UserPassword ?? "");
        // With no owner password the user password is used, and with neither both are empty.
        byte[] ownerPwd = PreparePassword(options.OwnerPassword ?? options.UserPassword ?? "");

        _fileKey = RandomNumberGenerator.GetBytes(32);
        _permissionBits = ComputePermissionBits(options.Permissions);

        // ── U (user) and UE ──────────────────────────────────────────────────
        byte[] uValSalt = RandomNumberGenerator.GetBytes(8);
        byte[] uKeySalt = RandomNumberGenerator.GetBytes(8);
        // U is 48 bytes: a 32-byte hash, then the 8-byte validation salt and the 8-byte key salt.
        _u = [.. Hash2B(userPwd, uValSalt, []), .. uValSalt, .. uKeySalt];
        _ue = EncryptKeyWrap(Hash2B(userPwd, uKeySalt, []));

        // ── O (owner) and OE ─────────────────────────────────────────────────
        byte[] oValSalt = RandomNumberGenerator.GetBytes(8);
        byte[] oKeySalt = RandomNumberGenerator.GetBytes(8);
        // Owner hashes take the 48-byte U entry as extra input, so U must be built before O and
        // OE.
        _o = [.. Hash2B(ownerPwd, oValSalt, _u), .. oValSalt, .. oKeySalt];
        _oe = EncryptKeyWrap(Hash2B(ownerPwd, oKeySalt, _u));

        // ── Perms (encrypted permissions block) ──────────────────────────────
        byte[] perms = new byte[16];
        // Bytes 0–3 hold the permission value, and bytes 4–7 are set to 0xFF.
        BitConverter.TryWriteBytes(perms, _permissionBits);
        perms[4] = perms[5] = perms[6] = perms[7] = 0xFF;
        // Byte 8 'T' declares that metadata is encrypted; "adb" is the fixed marker a reader
        // checks after decrypting.
        perms[8] = (byte)'T'; perms[9] = (byte)'a'; perms[10] = (byte)'d'; perms[11] = (byte)'b';
        RandomNumberGenerator.Fill(perms.AsSpan(12));

        using var aes = Aes.Create();
        aes.Key = _fileKey;
        // The block is exactly 16 bytes, so it is encrypted as a single ECB block without padding.
        _permsBlock = aes.EncryptEcb(perms, PaddingMode.None);
    }

    /// <summary>
    /// Encrypts arbitrary byte data using AES-256-CBC with a random IV.
    /// The result is: [16-byte IV][ciphertext].
    /// </summary>
    public byte[] EncryptBytes(byte[] plaintext)
    {
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        aes.Key = _fileKey;
        byte[] ciphertext = aes.EncryptCbc(plaintext, iv, PaddingMode.PKCS7);
        // Readers take the first 16 bytes as the IV. With PKCS7 a 5-byte input gives 16 bytes of
        // ciphertext, so 32 bytes in all.
        return [.. iv, .. ciphertext];
    }

    /// <summary>
    /// Encrypts a PDF string per ISO 32000-2 §7.6.4: wraps as a hex PDF string
    /// after AES-256 encrypting the UTF-16BE-encoded (BOM-prefixed) bytes.
    /// </summary>
    public string EncryptTextString(string value)
    {
        const byte HighBom = 0xFE;
        const byte LowBom = 0xFF;
        byte[] utf16 = Encoding.BigEndianUnicode.GetBytes(value);
        byte[] withBom = new byte[2 + utf16.Length];
        int offset = 0;
        // The FE FF prefix marks the text as UTF-16BE. An empty value still encrypts 2 bytes,
        // which gives a 32-byte result.
        withBom[offset++] = HighBom;
        withBom[offset++] = LowBom;
        new ReadOnlySpan<byte>(utf16).CopyTo(withBom.AsSpan(offset, utf16.Length));
        offset += utf16.Length;
        return ToHexString(EncryptBytes(withBom));
    }

    /// <summary>
    /// Encrypts a metadata string. Strings are encoded as ASCII
    /// (non-ASCII characters become '?').
    /// </summary>
    public string EncryptAsciiString(string value)
        => ToHexString(EncryptBytes(System.Text.Encoding.ASCII.GetBytes(value)));

    /// <summary>
    /// Builds the Encrypt dictionary string to be stored in the PDF trailer.
    /// </summary>
    public string BuildEncryptDictionary()
    {
        // V 5 with R 6 and the AESV3 filter select AES-256. The same filter applies to both
        // strings and streams.
        return "<< /Filter /Standard /V 5 /R 6 /Length 256 " +
               "/CF << /StdCF << /Type /CryptFilter /CFM /AESV3 /Length 32 /AuthEvent /DocOpen >> >> " +
               "/StmF /StdCF /StrF /StdCF " +
               $"/O {ToHexString(_o)} /U {ToHexString(_u)} " +
               $"/OE {ToHexString(_oe)} /UE {ToHexString(_ue)} " +
               $"/Perms {ToHexString(_permsBlock)} /P {_permissionBits} >>";
    }

    // ── Permission bits ──────────────────────────────────────────────────────

    internal static int ComputePermissionBits(PdfPermissions permissions)
    {
        // The base value sets bits 7–8 and 13–32 (1-based). Granting everything gives 0xFFFFFFFC,
        // which is -4 after the cast to int, the signed value written as /P.
        uint bits = 0xFFFFF0C0u; // reserved bits always set per ISO 32000-2 §7.6.3.2
        if (permissions.HasFlag(PdfPermissions.PRINT))                    bits |= 1u << 2;
        if (permissions.HasFlag(PdfPermissions.MODIFY_CONTENTS))          bits |= 1u << 3;
        if (permissions.HasFlag(PdfPermissions.COPY_CONTENT))             bits |= 1u << 4;
        if (permissions.HasFlag(PdfPermissions.ANNOTATE))                 bits |= 1u << 5;
        if (permissions.HasFlag(PdfPermissions.FILL_FORMS))               bits |= 1u << 8;
        if (permissions.HasFlag(PdfPermissions.EXTRACT_FOR_ACCESSIBILITY))bits |= 1u << 9;
        if (permissions.HasFlag(PdfPermissions.ASSEMBLE_DOCUMENT))        bits |= 1u << 10;
        if (permissions.HasFlag(PdfPermissions.PRINT_HIGH_RESOLUTION))    bits |= 1u << 11;
        return (int)bits;
    }

    // ── Hash2B (ISO 32000-2 §7.6.4.3.4 algorithm 2.B) ───────────────────────

    private static byte[] PreparePassword(string password)
    {
        // UTF-8 encode after NFC normalisation, truncate to 127 bytes.
        byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(password.Normalize(System.Text.NormalizationForm.FormC));
        // Password input is capped at 127 UTF-8 bytes before hashing.
        return utf8.Length > 127 ? utf8[..127] : utf8;
    }

    private static byte[] Hash2B(byte[] password, byte[] salt, byte[] udata)
    {
        byte[] combined = [.. password, .. salt, .. udata];

        byte[] k = SHA256.HashData(combined);
        int extraRounds = 0;

        while (true)
        {
            extraRounds++;

            // K1 repeated 64 times is always a multiple of 16 bytes (password, hash and udata
            // lengths times 64), so CBC needs no padding here.
            byte[] k1 = [.. password, .. k, .. udata];

            // Repeat K1 64 times.
            byte[] repeated = new byte[k1.Length * 64];
            for (int i = 0; i < 64; i++)
                k1.CopyTo(repeated, i * k1.Length);

            // SHA-384 and SHA-512 give longer hashes, but only the first 32 bytes are used, as AES
            // key and IV.
            byte[] kKey = k[..16];
            byte[] kIv = k[16..32];

            using var aes = Aes.Create();
            aes.Key = kKey;
            byte[] e = aes.EncryptCbc(repeated, kIv, PaddingMode.None);

            // Determine next hash function by mod3 of first 16 bytes.
            var byteSum = 0;
            // The sum of the first 16 bytes of E taken mod 3 picks SHA-256, SHA-384 or SHA-512 for
            // the next round.
            for (int i = 0; i < 16; i++) byteSum += e[i];

            k = (byteSum % 3) switch
            {
                0 => SHA256.HashData(e),
                1 => SHA384.HashData(e),
                _ => SHA512.HashData(e)
            };

            // At least 64 rounds always run; after that the loop stops once the last byte of E is
            // no greater than the round count minus 32, e.g. at round 64 it stops if that byte is
            // 32 or less.
            if (extraRounds >= 64 && e[^1] <= extraRounds - 32)
                return k[..32];
        }
    }

    // ── Key wrap ─────────────────────────────────────────────────────────────

    private byte[] EncryptKeyWrap(byte[] intermediateKey)
    {
        using var aes = Aes.Create();
        aes.Key = intermediateKey;
        // The 32-byte file key is exactly two AES blocks, so it is wrapped with a zero IV and no
        // padding.
        return aes.EncryptCbc(_fileKey, new byte[16], PaddingMode.None);
    }

    // ── Hex encoding ─────────────────────────────────────────────────────────

    private static string ToHexString(byte[] data)
        => "<" + Convert.ToHexStringLower(data) + ">";
}
