/*
 * Drives the module manager end to end. A static constructor points HOME at a fresh temporary
 * folder before any test runs, so the SWORD data path lies inside it. The first test lists,
 * installs and reads a module and checks its index; the second writes .conf files into mods.d and
 * checks that GetModule rejects them.
 */
using System;
using System.IO;
using System.Linq;
using Lucene.Net.Index;
using Xunit;

namespace SharpSword.Tests
{
	/// <summary>
	/// Runs the jobs of ModuleManager.Instance against the FTP stand-in, in a SWORD folder of its own.
	/// </summary>
	public class ModuleManagerTests
	{
		static ModuleManagerTests()
		{
			Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory().FullName);
		}

		[Fact]
		public void InstallsListsAndReadsAModule()
		{
			var manager = ModuleManager.Instance;
			Assert.Equal(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".sword"), ModuleManager.GetSwordAppDataPath());
			Assert.Contains("engKJV2006eb", manager.GetDownloadableModules().Select(module => module.Name));

			manager.InstallModule("engKJV2006eb");
			Assert.Contains("engKJV2006eb", manager.InstalledModules().Select(module => module.Name));
			string index = Path.Combine(ModuleManager.GetSwordAppDataPath(), "modules", "texts", "ztext", "engKJV2006eb", "lucenenet");
			using (var reader = DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(index)))
			{
				// GenerateIndex adds one document per verse, so this count is the verse total of
				// the module's versification.
				Assert.Equal(31102, reader.NumDocs);
			}

			// Deleting the index before GetModule checks that getting a module rebuilds a missing
			// index.
			Directory.Delete(index, true);
			var bible = manager.GetModule("engKJV2006eb");
			Assert.True(Directory.Exists(index));
			Assert.Equal("In the beginning God created the heaven and the earth.", bible.GetVerse(1, 1, 1));
			Assert.Equal("The book of the generation of Jesus Christ, the son of David, the son of Abraham.", bible.GetVerse(40, 1, 1));
			Assert.Equal("And God saw the light, that it was good: and God divided the light from the darkness.", bible.GetVerse(1, 1, 4));
			Assert.Equal("The grace of our Lord Jesus Christ be with you all. Amen.", bible.GetVerse(66, 22, 21));
		}

		[Fact]
		public void GetModuleRefusesAnOutsideDataPathAndAnUnknownVersification()
		{
			var manager = ModuleManager.Instance;
			string modsDirectory = Path.Combine(ModuleManager.GetSwordAppDataPath(), "mods.d");
			// This DataPath climbs out of the SWORD folder with "..", and GetModule is expected to
			// throw InvalidDataException for it.
			File.WriteAllText(Path.Combine(modsDirectory, "outside.conf"), "[Outside]\nDataPath=./../../outside/\n");
			Assert.Throws<InvalidDataException>(() => manager.GetModule("outside"));

			// This DataPath stays inside, so the NotSupportedException is expected from the
			// versification name.
			File.WriteAllText(Path.Combine(modsDirectory, "other.conf"), "[Other]\nDataPath=./modules/other/\nVersification=NRSV\n");
			Assert.Throws<NotSupportedException>(() => manager.GetModule("other"));
		}
	}
}
