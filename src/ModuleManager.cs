using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.IO;
using SharpSword.reader;
using SharpSword.versification;

namespace SharpSword
{
	/// <summary>
	/// Handles installation of modules from the Crosswire Repository.
	/// Provides info on modules stored in the local repository.
	/// </summary>
	public class ModuleManager
	{
		private Func<string, IVersificationInternal, ILuceneIndex> _luceneIndexFactory;
		private Func<IFtp> _ftpFactory;
		private Func<string, IModuleConfig> _moduleConfigFactory;
		private IDirectory _directory;
		private Func<string, IBibleModule> _moduleFactory;
		private IFile _file;

		private static ModuleManager _instance;

		/// <summary>
		/// CROSSWIRE_FTP replaces the default repository. It is read once, when the type
		/// initializes, and needs a trailing '/' for CombineUris and Path.Combine to append to it.
		/// </summary>
		private static readonly string CROSSWIRE_FTP = Environment.GetEnvironmentVariable("CROSSWIRE_FTP") ?? @"ftp://ftp.crosswire.org/pub/sword/raw/";
		private static readonly string SWORD_APPDATA = GetSwordAppDataPath();
		private static readonly string SWORD_MODD = Path.Combine(SWORD_APPDATA, "mods.d");

		/// <summary>
		/// Gives the location of the Sword directory stated in the Sword specification.
		/// </summary>
		public static string GetSwordAppDataPath()
		{
			if (Environment.OSVersion.Platform == PlatformID.Unix)
			{
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".sword");
			}
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sword");
		}

        /// <summary>
        /// Creates a new instance of the module manager.
		/// Must inject all dependant classes. Or you will die!
        /// </summary>
		internal ModuleManager(Func<string, IVersificationInternal, ILuceneIndex> luceneIndexFactory,
			Func<IFtp> ftpfactory, 
			Func<string, IModuleConfig> moduleConfigFactory,
			IDirectory directory,
			Func<string, IBibleModule> moduleFactory,
			IFile file)
		{
			// Both directories exist before any method runs, so the .tmp download and
			// InstalledModules can rely on mods.d.
			if (!directory.Exists(SWORD_APPDATA))
			{
				directory.CreateDirectory(SWORD_APPDATA);
			}
			if (!directory.Exists(SWORD_MODD))
			{
				directory.CreateDirectory(SWORD_MODD);
			}

			_luceneIndexFactory = luceneIndexFactory;
			_ftpFactory = ftpfactory;
			_moduleConfigFactory = moduleConfigFactory;
			_directory = directory;
			_moduleFactory = moduleFactory;
			_file = file;
		}

		/// <summary>
		/// Retrieves a singleton instance of the module manager.
		/// Use this for production purposes.
		/// This instance uses real classes for all the dependant classes
		/// that the ModuleManager needs to run.
		/// </summary>
		public static ModuleManager Instance
		{
			get 
			{
				if (_instance == null)
				{
					_instance = new ModuleManager(
						(modulePath, versification) => new LuceneIndex(modulePath, versification),
						() => new Ftp(),
						(string path) => new ModuleConfig(path),
						new DirectoryWrapper(), 
						(string path) => new BibleZtextReader(path, "en", true, "kjv"),
						new FileWrapper()
					);
				}
				return _instance;
			}
		}

		/// <summary>
		/// Retrieves a list of modules that can be installed.
		/// </summary>
		/// <returns></returns>
		public IEnumerable<IModuleConfig> GetDownloadableModules()
		{
			//Crosswires conf store
			string modsFile = "mods.d.tar.gz";
			string ftpModsFile = Path.Combine(CROSSWIRE_FTP, modsFile);
			string downloadDir = Path.GetTempPath();
			string downloadLocation = Path.Combine(downloadDir, modsFile);

			IFtp ftp = _ftpFactory();
			ftp.DownloadFile(ftpModsFile, downloadLocation);
			_file.ExtractGZip(downloadLocation, downloadDir);

			//extract the folder mods.d which should be in the download directory now.
			string modsDirectory = Path.Combine(downloadDir, "mods.d");
			// GetFiles runs now, but each config is created only when the result is enumerated,
			// and again on every enumeration.
			return from file in _directory.GetFiles(modsDirectory)
				   select _moduleConfigFactory(file);
		}

		/// <summary>
		/// The name is used as the file name, so its case must match on case-sensitive file
		/// systems.
		/// </summary>
		private IModuleConfig GetModuleConfig(string moduleName)
		{
			string modulePath = Path.Combine(SWORD_MODD, moduleName + ".conf");
			return _moduleConfigFactory(modulePath);
		}

		private string GetModulePath(string moduleName)
		{
			IModuleConfig conf = GetModuleConfig(moduleName);

			//make path compatible with Path.Combine()
			var modulePath = conf.DataPath;
			if (modulePath[0] == '.')
			{
				// Drops the leading "./", then rebuilds the path with platform separators, so
				// "./modules/texts/ztext/kjv/" becomes modules, texts, ztext and kjv joined by the
				// local separator.
				modulePath = modulePath.Substring(2, modulePath.Length - 2);
				modulePath = Path.Combine(modulePath.Split(new string[] {@"/"}, StringSplitOptions.RemoveEmptyEntries));
			}
			return EnsureWithinDirectory(SWORD_APPDATA, Path.Combine(SWORD_APPDATA, modulePath));
		}

		private static string EnsureWithinDirectory(string baseDirectory, string path)
		{
			// A separator is appended so that a sibling such as "/home/u/.sword2" cannot pass the
			// prefix test for "/home/u/.sword". The comparison ignores case.
			string fullBase = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidDataException("Path lies outside of the directory " + baseDirectory + ": " + path);
			}
			// The caller's path is returned unchanged, not the normalized full path.
			return path;
		}

		private string CombineUris(params string[] uriParts)
		{
			Uri uri = new Uri(uriParts[0]);
			for(int i=1; i<uriParts.Length; i++)
			{
				uri = new Uri(uri, uriParts[i]);
			}
			return uri.ToString();
		}

        /// <summary>
        /// Downloads a module to be installed on the users machine for later reading.
        /// </summary>
        /// <param name="moduleName">full name of the module which can be found by
        /// using the GetDownloadableModules function. Name case is very important!</param>
		public void InstallModule(string moduleName)
		{
			//given module name download module conf files and module zips files into directories
			IFtp ftp = _ftpFactory();
			
			string crosswireConfFileName = CombineUris(CROSSWIRE_FTP, "mods.d/", moduleName + ".conf");
			// The .tmp suffix keeps a half-installed module out of InstalledModules, whose filter
			// sees the extension ".tmp". The file is renamed to .conf only after every data file
			// has downloaded and the index is built, so a failure leaves the .tmp behind.
			string swordConfFileName = Path.Combine(SWORD_MODD, moduleName + ".conf.tmp");

			ftp.DownloadFile(crosswireConfFileName, swordConfFileName);

			IModuleConfig config = _moduleConfigFactory(swordConfFileName);

			string modulePath = config.DataPath;
			if (modulePath[0] == '.')
			{
				//cut off the ./ at the start. So "./modules/texts/ztext/kjv" becomes "modules/texts/ztext/kjv"
				modulePath = modulePath.Substring(2, modulePath.Length - 2);
			}

			string crosswireModulePath = CombineUris(CROSSWIRE_FTP, modulePath);
			string swordModulePath = Path.Combine(SWORD_APPDATA, Path.Combine(modulePath.Split(new char[]{'/'})));
			EnsureWithinDirectory(SWORD_APPDATA, swordModulePath);
			if (!_directory.Exists(swordModulePath))
			{
				_directory.CreateDirectory(swordModulePath);
			}

			//download the module data files into the module directory
			var files = ftp.GetFiles(crosswireModulePath).ToArray(); //ToArray() so that Paralell.ForEach doesn't throw an exception

			// If any download throws, Parallel.ForEach rethrows it wrapped in an
			// AggregateException, and InstallModule stops before indexing and the rename.
			Parallel.ForEach(files, ftpFileName =>
			{
                string ftpFilePath = CombineUris(crosswireModulePath, ftpFileName);
                // Checks that every file name from the FTP listing resolves inside the module
                // directory.
                string destFilePath = EnsureWithinDirectory(swordModulePath, Path.Combine(swordModulePath, ftpFileName));

				bool fileDownloaded = false;
				int timeouts = 0;
                while (!fileDownloaded)
                {
                    try
                    {
						ftp.DownloadFile(ftpFilePath, destFilePath);
                        fileDownloaded = true;
                    }
					catch (WebException e)
					{
						//if the timeout exception happens we'll try again, three attempts in all.
						if (e.Status != WebExceptionStatus.Timeout || ++timeouts == 3)
						{
							throw;
						}
					}
                }
            });


			//Use Lucene.net to generate searchable index files.
			//The bulk of the time in install module is spent generating an index file.
			GenerateIndex(config, swordModulePath);

			//if we get the no exception, then we assume we are good. Move .tmp to .conf
			_file.Move(swordConfFileName, swordConfFileName.Remove(swordConfFileName.Length - ".tmp".Length));
		}

		private void GenerateIndex(IModuleConfig config, string swordModulePath)
		{
			IVersificationInternal vers = VersificationManager.Instance.GetVersification(config.Versification);
			// The index is disposed once generation ends, including when it fails.
			using(var luceneIndex = _luceneIndexFactory(swordModulePath, vers))
			{
				IBibleModule module = _moduleFactory(swordModulePath);
				luceneIndex.GenerateIndex(module, vers);
			}
		}

		/// <summary>
		/// Gets the info for all modules that are installed on the user's machine.
		/// </summary>
        /// <returns>List of installed modules.</returns>
		public IEnumerable<IModuleConfig> InstalledModules()
		{
			// The comparison is case-sensitive, so only the exact ".conf" extension counts.
			return from file in _directory.GetFiles(SWORD_MODD)
				   where Path.GetExtension(file) == ".conf"
				   select _moduleConfigFactory(file);
		}

        /// <summary>
        /// Gets a particular installed bible module for reading.
        /// </summary>
        /// <param name="moduleName">The name of the module. ie. kjv</param>
        /// <returns>IBibleModule.</returns>
		public IBibleModule GetModule(string moduleName)
		{
			var moduleConfig = GetModuleConfig(moduleName);
			string modulePath = GetModulePath(moduleName);

			//generate module search index if it doesn't exist.
			if (!_directory.Exists(Path.Combine(modulePath, "lucenenet")))
			{
				GenerateIndex(moduleConfig, modulePath);
			}

			return _moduleFactory(modulePath);
		}
	}
}
