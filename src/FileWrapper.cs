using System.Formats.Tar;
using System.IO;
using System.IO.Compression;

namespace SharpSword
{
	/// <summary>
	/// The file operations that the module manager needs.
	/// </summary>
	public interface IFile
	{
		void ExtractGZip(string archivePath, string directory);
		void Move(string from, string to);
	}

	/// <summary>
	/// Passes file operations on to the file system.
	/// </summary>
	public class FileWrapper : IFile
	{
		/// <summary>
		/// Extracts a .tar.gz archive into a directory, overwriting older files.
		/// </summary>
		public void ExtractGZip(string archivePath, string directory)
		{
			using (var gzip = new GZipStream(File.OpenRead(archivePath), CompressionMode.Decompress))
			{
				TarFile.ExtractToDirectory(gzip, directory, true);
			}
		}

		public void Move(string from, string to) => File.Move(from, to, true);
	}
}
