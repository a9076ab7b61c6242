using System;
using System.Security.Cryptography;

namespace Melbetro
{
	/// <summary>
	/// The one content hash that the store and the compile cache share.
	/// </summary>
	public static class Hasher
	{
		public static string Hash(byte[] bytes)
		{
			return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
		}
	}
}
