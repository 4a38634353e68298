using System.Collections.Generic;
using System.IO;

namespace SharpSword
{
	/// <summary>
	/// The directory operations that the module manager needs.
	/// </summary>
	public interface IDirectory
	{
		bool Exists(string path);
		void CreateDirectory(string path);
		IEnumerable<string> GetFiles(string path);
	}

	/// <summary>
	/// Passes directory operations on to the file system.
	/// </summary>
	public class DirectoryWrapper : IDirectory
	{
		public bool Exists(string path) => Directory.Exists(path);

		public void CreateDirectory(string path) => Directory.CreateDirectory(path);

		public IEnumerable<string> GetFiles(string path) => Directory.GetFiles(path);
	}
}
