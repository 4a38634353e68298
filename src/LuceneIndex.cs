/*
 * Builds a Lucene.Net full-text index of a Bible module. The constructor opens the module's index
 * folder and a writer that starts from an empty index. GenerateIndex then adds one document per
 * verse that the versification lists and commits once, and Dispose closes the writer before the
 * folder it writes to.
 */
using System;
using System.IO;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;
using SharpSword.reader;
using SharpSword.versification;

namespace SharpSword
{
	/// <summary>
	/// A search index of a module's verses.
	/// </summary>
	public interface ILuceneIndex : IDisposable
	{
		void GenerateIndex(IBibleModule module, IVersificationInternal versification);
	}

	/// <summary>
	/// Writes a Lucene.Net index in the module's lucenenet folder.
	/// </summary>
	public class LuceneIndex : ILuceneIndex
	{
		private readonly FSDirectory _indexDirectory;
		private readonly IndexWriter _writer;

		public LuceneIndex(string modulePath, IVersificationInternal versification)
		{
			_indexDirectory = FSDirectory.Open(Path.Combine(modulePath, "lucenenet"));
			var analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48);
			// OpenMode.CREATE discards any index already in the folder, so running it again
			// replaces the documents instead of adding to them.
			_writer = new IndexWriter(_indexDirectory, new IndexWriterConfig(LuceneVersion.LUCENE_48, analyzer) { OpenMode = OpenMode.CREATE });
		}

		public void GenerateIndex(IBibleModule module, IVersificationInternal versification)
		{
			for (int book = 1; book <= versification.Books.Count; book++)
			{
				int[] chapters = versification.Books[book - 1];
				for (int chapter = 1; chapter <= chapters.Length; chapter++)
				{
					for (int verse = 1; verse <= chapters[chapter - 1]; verse++)
					{
						// The reference, such as "1:1:4", is stored whole and not tokenized, so it
						// can be matched exactly; the verse text is tokenized for search but not
						// stored.
						_writer.AddDocument(new Document
						{
							new StringField("reference", book + ":" + chapter + ":" + verse, Field.Store.YES),
							new TextField("text", module.GetVerse(book, chapter, verse), Field.Store.NO)
						});
					}
				}
			}
			_writer.Commit();
		}

		public void Dispose()
		{
			_writer.Dispose();
			_indexDirectory.Dispose();
		}
	}
}
