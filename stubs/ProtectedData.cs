// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into IxviVex.AI
// only where the OS is not Windows, where the real class throws PlatformNotSupportedException.
// It really encrypts: AES-GCM under a random 256-bit key kept in a file only the current user can
// read. Data that does not decrypt throws CryptographicException, as DPAPI does.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
	CurrentUser = 0,
	LocalMachine = 1,
}

public static class ProtectedData
{
	private const int NonceSize = 12;
	private const int TagSize = 16;
	private static readonly object _keyLock = new();

	public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
	{
		ArgumentNullException.ThrowIfNull(userData);
		byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
		byte[] cipher = new byte[userData.Length];
		byte[] tag = new byte[TagSize];
		using (var aes = new AesGcm(GetKey(), TagSize))
			aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
		return [.. nonce, .. tag, .. cipher];
	}

	public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
	{
		ArgumentNullException.ThrowIfNull(encryptedData);
		if (encryptedData.Length < NonceSize + TagSize)
			throw new CryptographicException("The data is invalid.");
		byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
		using (var aes = new AesGcm(GetKey(), TagSize))
		{
			// AuthenticationTagMismatchException derives from CryptographicException.
			aes.Decrypt(
				encryptedData.AsSpan(0, NonceSize),
				encryptedData.AsSpan(NonceSize + TagSize),
				encryptedData.AsSpan(NonceSize, TagSize),
				plain,
				optionalEntropy);
		}
		return plain;
	}

	private static byte[] GetKey()
	{
		string folder = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
			"IxviVex.ProtectedData");
		string path = Path.Combine(folder, "user.key");
		lock (_keyLock)
		{
			if (File.Exists(path))
				return File.ReadAllBytes(path);

			Directory.CreateDirectory(folder);
			byte[] key = RandomNumberGenerator.GetBytes(32);
			using (var stream = new FileStream(path, new FileStreamOptions
			{
				Mode = FileMode.CreateNew,
				Access = FileAccess.Write,
				UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
			}))
			{
				stream.Write(key);
			}
			return key;
		}
	}
}
