/*
 * Encrypts snapshot data with AES-GCM in a self-describing frame, and moves frames sealed directly
 * under a master key to envelope form. Seal and Open share one layout: a version byte, a 12-byte
 * random nonce, a 16-byte tag, then the ciphertext. The scope builders produce associated data
 * that binds each frame to its author, library and snapshot ids.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Belretor.Core.Cloud;

public static class CloudSnapshotFraming
{
    /// <summary>
    /// The snapshot and data-key scopes differ only in their prefix, so a wrapped key cannot be
    /// opened as snapshot content under the same ids, nor the reverse.
    /// </summary>
    public static byte[] SnapshotScope(Guid authorId, Guid libraryId, Guid snapshotId)
        => Encoding.UTF8.GetBytes($"Belretor.Cloud.Snapshot.v1:{authorId:D}:{libraryId:D}:{snapshotId:D}");

    public static byte[] DekScope(Guid authorId, Guid libraryId, Guid snapshotId)
        => Encoding.UTF8.GetBytes($"Belretor.Cloud.Dek.v1:{authorId:D}:{libraryId:D}:{snapshotId:D}");

    public static byte[] Seal(byte[] key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData, int version)
    {
        if (key.Length != 32 || version is not (CloudEnvelope.MasterKey or CloudEnvelope.DataKey))
            throw new CryptographicException();
        // A 100-byte plaintext gives a 129-byte frame, with the ciphertext starting at offset 29.
        var bytes = new byte[1 + 12 + 16 + plaintext.Length];
        bytes[0] = (byte)version;
        RandomNumberGenerator.Fill(bytes.AsSpan(1, 12));
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(bytes.AsSpan(1, 12), plaintext, bytes.AsSpan(29), bytes.AsSpan(13, 16), associatedData);
        return bytes;
    }

    public static byte[] Open(byte[] key, ReadOnlySpan<byte> bytes, ReadOnlySpan<byte> associatedData, int version)
    {
        // A frame whose version byte does not match is refused before decryption; a wrong key, an
        // altered byte or a mismatched scope makes Decrypt throw instead.
        if (key.Length != 32 || bytes.Length < 29 || bytes[0] != version)
            throw new CryptographicException();
        var plaintext = new byte[bytes.Length - 29];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(bytes.Slice(1, 12), bytes.Slice(29), bytes.Slice(13, 16), plaintext, associatedData);
        return plaintext;
    }

    public static bool TryRewrap(byte[] masterKey, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> snapshotScope, ReadOnlySpan<byte> dekScope, out byte[] next, out byte[] wrappedDek)
    {
        next = Array.Empty<byte>(); wrappedDek = Array.Empty<byte>();
        byte[]? plaintext = null, dek = null;
        try {
            if (ciphertext.Length < 29 || ciphertext[0] != CloudEnvelope.MasterKey) return false;
            plaintext = Open(masterKey, ciphertext, snapshotScope, CloudEnvelope.MasterKey);
            dek = RandomNumberGenerator.GetBytes(32);
            next = Seal(dek, plaintext, snapshotScope, CloudEnvelope.DataKey);
            wrappedDek = Seal(masterKey, dek, dekScope, CloudEnvelope.MasterKey);
            // Both new frames are decrypted again and compared with the inputs, so a frame that
            // does not reproduce the content or the key yields false.
            var roundtrip = Open(dek, next, snapshotScope, CloudEnvelope.DataKey);
            var key = Open(masterKey, wrappedDek, dekScope, CloudEnvelope.MasterKey);
            if (!roundtrip.AsSpan().SequenceEqual(plaintext) || !key.AsSpan().SequenceEqual(dek)) return false;
            return true;
        } catch (CryptographicException) { next = Array.Empty<byte>(); wrappedDek = Array.Empty<byte>(); return false; }
        finally {
            // The plaintext and the data key are wiped on every exit path.
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
            if (dek is not null) CryptographicOperations.ZeroMemory(dek);
        }
    }
}
