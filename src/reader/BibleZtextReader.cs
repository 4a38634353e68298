/*
 * Reads one verse of a compressed SWORD text module. It counts the verse's slot in the testament's
 * .bzv index, reads the block number, offset and size there, decompresses that block from .bzz at
 * the place .bzs gives, decodes the bytes and strips markup. Index files are read once and kept;
 * only the last decompressed block is kept, so verses from the same block skip decompression.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SharpSword.versification;

namespace SharpSword.reader
{
	/// <summary>
	/// A Bible module whose verses can be read.
	/// </summary>
	public interface IBibleModule
	{
		/// <summary>
		/// Gives a verse as plain text; book 1 is Genesis, 40 Matthew, 66 Revelation.
		/// </summary>
		string GetVerse(int book, int chapter, int verse);
	}

	/// <summary>
	/// Reads the verses of a zText module.
	/// </summary>
	public class BibleZtextReader : IBibleModule
	{
		/// <summary>
		/// Removes note elements together with their content first, then any other tag; Singleline
		/// lets a note span lines.
		/// </summary>
		private static readonly Regex MARKUP = new Regex("<note.*?</note>|<[^>]*>", RegexOptions.Singleline);

		private readonly string _path;
		private readonly Encoding _encoding;
		private readonly IVersificationInternal _versification;
		private readonly Dictionary<string, byte[]> _files = new();
		private string _blockName;
		private byte[] _block;

		public BibleZtextReader(string path, string language, bool isUtf8, string versification)
		{
			_path = path;
			_encoding = isUtf8 ? Encoding.UTF8 : Encoding.Latin1;
			_versification = VersificationManager.Instance.GetVersification(versification);
		}

		public string GetVerse(int book, int chapter, int verse)
		{
			bool oldTestament = book <= _versification.OldTestamentBooks;
			string testament = oldTestament ? "ot" : "nt";

			//two headings for the testament, then one for each book and each chapter before its verses
			int index = 1 + verse;
			for (int b = oldTestament ? 1 : _versification.OldTestamentBooks + 1; b <= book; b++)
			{
				int[] chapters = _versification.Books[b - 1];
				// For Genesis 1:1, index starts at 2 and the single pass adds 1 for the book
				// heading plus 1 for the chapter and 0 earlier verses, giving 4; each earlier book
				// adds its heading, one per chapter and all its verses.
				index += 1 + (b < book ? chapters.Length + chapters.Sum() : chapter + chapters.Take(chapter - 1).Sum());
			}

			byte[] verseIndex = ReadFile(testament + ".bzv");
			// Each .bzv entry is 10 bytes: block number, offset in the decompressed block and a
			// two-byte verse size, all little-endian.
			int blockNumber = ReadInt(verseIndex, index * 10);
			int offset = ReadInt(verseIndex, index * 10 + 4);
			int size = BinaryPrimitives.ReadUInt16LittleEndian(verseIndex.AsSpan(index * 10 + 8));

			string blockName = testament + blockNumber;
			if (blockName != _blockName)
			{
				byte[] blockIndex = ReadFile(testament + ".bzs");
				// A .bzs entry is 12 bytes; its first two ints give where the compressed block
				// starts in .bzz and how long it is.
				var compressed = new MemoryStream(ReadFile(testament + ".bzz"), ReadInt(blockIndex, blockNumber * 12), ReadInt(blockIndex, blockNumber * 12 + 4));
				using (var zlib = new ZLibStream(compressed, CompressionMode.Decompress))
				using (var block = new MemoryStream())
				{
					zlib.CopyTo(block);
					_block = block.ToArray();
				}
				_blockName = blockName;
			}
			return MARKUP.Replace(_encoding.GetString(_block, offset, size), "").Trim();
		}

		private byte[] ReadFile(string name)
		{
			if (!_files.TryGetValue(name, out byte[] data))
			{
				data = _files[name] = File.ReadAllBytes(Path.Combine(_path, name));
			}
			return data;
		}

		private static int ReadInt(byte[] data, int position)
		{
			return (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position));
		}
	}
}
