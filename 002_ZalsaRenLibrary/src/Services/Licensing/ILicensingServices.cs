/*
 * The contracts behind offline licensing: payload encryption, envelope signing, turning a payload
 * into a key and back, and the check that the system clock has not been turned back.
 */
using ZalsaRen.Library.Models.Licensing;

namespace ZalsaRen.Library.Services.Licensing;

public interface IEncryptionService
{
    (byte[] Ciphertext, byte[] Iv, byte[] Tag, byte[] Salt) Encrypt(byte[] plaintext);
    byte[] Decrypt(byte[] cipher, byte[] iv, byte[] tag, byte[] salt);
}

public interface IDigitalSignatureService
{
    /// <summary>SHA-256 of the public key, used as the envelope's KeyId.</summary>
    string PublicKeyFingerprint { get; }

    /// <summary>Signs with the private key; refused for a public-key-only service.</summary>
    byte[] Sign(byte[] data);

    bool Verify(byte[] data, byte[] signature);
}

public interface IActivationKeyService
{
    ActivationKeyInfo DecodeAndVerify(string keyOrEnvelope);
}

public interface ISystemTimeValidationService
{
    Task<bool> IsBackdatedAsync();
    Task RecordHeartbeatAsync();
}
