/*
 * Loads the key=value lines of a SWORD .conf file when constructed; Name is the file name up to
 * its first dot, so "outside.conf" gives "outside".
 */
using System.Collections.Generic;
using System.IO;

namespace SharpSword
{
	/// <summary>
	/// The settings of a module.
	/// </summary>
	public interface IModuleConfig
	{
		string Name { get; }
		string DataPath { get; }
		string Versification { get; }
	}

	/// <summary>
	/// Reads a module's SWORD .conf file.
	/// </summary>
	public class ModuleConfig : IModuleConfig
	{
		private readonly Dictionary<string, string> _values = new();

		public ModuleConfig(string path)
		{
			Name = Path.GetFileName(path).Split('.')[0];
			foreach (string line in File.ReadLines(path))
			{
				int equals = line.IndexOf('=');
				// Lines with no '=', an empty key or a leading '#' are skipped, which also drops
				// section headers like "[Outside]"; a repeated key keeps its last value, and
				// absent keys read as null.
				if (equals > 0 && !line.StartsWith("#"))
				{
					_values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
				}
			}
		}

		public string Name { get; }

		public string DataPath => _values.GetValueOrDefault("DataPath");

		public string Versification => _values.GetValueOrDefault("Versification");
	}
}
