using System.IO;

using Melbetro;

namespace RpgMakerPatcher
{
/// <summary>
/// Content-addressed blob storage. A blob's hash is Hasher.Hash of its bytes.
/// </summary>
public abstract class HashedDataStore
{
	public abstract string AddBlobToStore(byte[] data);
	public abstract byte[] GetBlob(string hash);
}

/// <summary>
/// Blobs as files named by their hash in folder/DataStore.
/// </summary>
public class HashedDataStore_Directory : HashedDataStore
{
	private readonly string blobFolder;
	
	public HashedDataStore_Directory(string folder)
	{
		blobFolder = Path.Combine(folder, "DataStore");
	}
	
	public override string AddBlobToStore(byte[] data)
	{
		string hash = Hasher.Hash(data);
		string path = Path.Combine(blobFolder, hash);
		if (!File.Exists(path))
		{
			Directory.CreateDirectory(blobFolder);
			File.WriteAllBytes(path, data);
		}
		return hash;
	}
	
	public override byte[] GetBlob(string hash)
	{
		return File.ReadAllBytes(Path.Combine(blobFolder, hash));
	}
}

/// <summary>
/// A file name as given, and folded so that `game.ini` meets `Game.ini` and `/` meets `\`.
/// </summary>
public struct Q_Filename
{
	public readonly string OriginalFilename;
	public readonly string InvariantFilename;
	
	public Q_Filename(string filename)
	{
		OriginalFilename = filename;
		InvariantFilename = filename.ToLowerInvariant().Replace('/', '\\');
	}
}
}
