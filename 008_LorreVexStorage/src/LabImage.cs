using System.Buffers.Binary;
using System.Security.Cryptography;
using LorreVex.Core;

namespace LorreVex.Storage;

/// <summary>
/// The laboratory image: one file encrypted for the laboratory's key. No key pack is shipped or
/// generated; the laboratory installs its key file with <see cref="InstallKey"/>.
///
/// Key file (.asql): an RSA private key in PEM ("PRIVATE KEY" or "RSA PRIVATE KEY").
/// Image: the 8 bytes "LVXLAB1\0"; a UInt16 (little-endian) length and the random 32-byte AES key
/// wrapped with RSA-OAEP-SHA256; then chunks, each a UInt32 plaintext length, the AES-GCM
/// ciphertext and its 16-byte tag. The 12-byte nonce is the chunk number (UInt64) and a UInt32
/// that is 1 only for the last chunk, so a cut-off image does not decrypt.
/// </summary>
public static class LabImage
{
    private const int ChunkSize = 1024 * 1024;
    private const int TagSize = 16;
    private static readonly byte[] Magic = "LVXLAB1\0"u8.ToArray();

    /// <summary>
    /// The installed key: LocalApplicationData/<see cref="Branding.DataFolderName"/>/lab-key.asql;
    /// the environment variable LORREVEX_DATA_DIR replaces that folder.
    /// </summary>
    public static string PrivateKeyPath => Path.Combine(
        Environment.GetEnvironmentVariable("LORREVEX_DATA_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Branding.DataFolderName),
        "lab-key.asql");

    /// <summary>True once a key file has been installed.</summary>
    public static bool CanOpen => File.Exists(PrivateKeyPath);

    /// <summary>Checks that the file holds an RSA private key and copies it to <see cref="PrivateKeyPath"/>; returns an error text or null.</summary>
    public static string? InstallKey(string path)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(File.ReadAllText(path));
            rsa.ExportParameters(includePrivateParameters: true);
            Directory.CreateDirectory(Path.GetDirectoryName(PrivateKeyPath)!);
            File.Copy(path, PrivateKeyPath, overwrite: true);
            return null;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return "The file does not hold an RSA private key: " + ex.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// A write-only stream that encrypts what is written into <paramref name="output"/> for
    /// <paramref name="recipient"/> (its public key is used; null takes the installed key).
    /// Disposing it writes the last chunk; <paramref name="output"/> stays open.
    /// </summary>
    public static Stream CreateEncryptingStream(Stream output, RSA? recipient = null)
    {
        using var installed = recipient == null ? LoadKey() : null;
        var key = RandomNumberGenerator.GetBytes(32);
        var wrapped = (recipient ?? installed)!.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
        output.Write(Magic);
        Span<byte> length = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(length, (ushort)wrapped.Length);
        output.Write(length);
        output.Write(wrapped);
        return new EncryptingStream(output, key);
    }

    /// <summary>
    /// Decrypts a laboratory image with the installed key into <paramref name="output"/>; every
    /// chunk's tag is checked, and a changed or cut-off image throws. Returns the bytes written.
    /// </summary>
    /// <param name="progress">Bytes of the image read so far.</param>
    public static long DecryptFile(string image, string output, Action<long>? progress, CancellationToken ct)
    {
        using var rsa = LoadKey();
        using var input = File.OpenRead(image);
        var head = new byte[Magic.Length + 2];
        input.ReadExactly(head);
        if (!head.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new InvalidDataException(Path.GetFileName(image) + " is not a laboratory image.");
        }

        var wrapped = new byte[BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(Magic.Length))];
        input.ReadExactly(wrapped);
        using var aes = new AesGcm(rsa.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256), TagSize);

        using var file = File.Create(output);
        var cipher = new byte[ChunkSize + TagSize];
        var plain = new byte[ChunkSize];
        var nonce = new byte[12];
        var lengthField = new byte[4];
        long written = 0;
        for (ulong chunk = 0; ; chunk++)
        {
            ct.ThrowIfCancellationRequested();
            input.ReadExactly(lengthField);
            var length = BinaryPrimitives.ReadInt32LittleEndian(lengthField);
            if (length is < 0 or > ChunkSize)
            {
                throw new InvalidDataException("The laboratory image is damaged: a chunk length is out of range.");
            }

            input.ReadExactly(cipher, 0, length + TagSize);
            // The last chunk is the one that says so; a chunk read as last must be followed by nothing.
            var last = input.Position == input.Length;
            Nonce(nonce, chunk, last);
            aes.Decrypt(nonce, cipher.AsSpan(0, length), cipher.AsSpan(length, TagSize), plain.AsSpan(0, length));
            file.Write(plain, 0, length);
            written += length;
            progress?.Invoke(input.Position);
            if (last)
            {
                return written;
            }
        }
    }

    private static RSA LoadKey()
    {
        if (!CanOpen)
        {
            throw new InvalidOperationException("No laboratory key is installed (" + PrivateKeyPath + ").");
        }

        var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(PrivateKeyPath));
        return rsa;
    }

    private static void Nonce(Span<byte> nonce, ulong chunk, bool last)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(nonce, chunk);
        BinaryPrimitives.WriteUInt32LittleEndian(nonce[8..], last ? 1u : 0u);
    }

    /// <summary>Collects writes into chunks and encrypts each as it fills.</summary>
    private sealed class EncryptingStream(Stream output, byte[] key) : Stream
    {
        private readonly AesGcm _aes = new(key, TagSize);
        private readonly byte[] _plain = new byte[ChunkSize];
        private readonly byte[] _cipher = new byte[4 + ChunkSize + TagSize];
        private readonly byte[] _nonce = new byte[12];
        private int _filled;
        private ulong _chunk;
        private long _position;
        private bool _closed;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => !_closed;
        public override long Length => throw new NotSupportedException();

        /// <summary>The bytes written so far; it cannot be set.</summary>
        public override long Position
        {
            get => _position;
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            while (buffer.Length > 0)
            {
                // A full chunk waits for the next byte, so the last chunk is known when it is written.
                if (_filled == ChunkSize)
                {
                    WriteChunk(last: false);
                }

                var n = Math.Min(buffer.Length, ChunkSize - _filled);
                buffer[..n].CopyTo(_plain.AsSpan(_filled));
                _filled += n;
                _position += n;
                buffer = buffer[n..];
            }
        }

        private void WriteChunk(bool last)
        {
            Nonce(_nonce, _chunk++, last);
            BinaryPrimitives.WriteInt32LittleEndian(_cipher, _filled);
            _aes.Encrypt(_nonce, _plain.AsSpan(0, _filled), _cipher.AsSpan(4, _filled), _cipher.AsSpan(4 + _filled, TagSize));
            output.Write(_cipher, 0, 4 + _filled + TagSize);
            _filled = 0;
        }

        public override void Flush() => output.Flush();

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_closed)
            {
                WriteChunk(last: true);
                output.Flush();
                _aes.Dispose();
                _closed = true;
            }

            base.Dispose(disposing);
        }
    }
}
