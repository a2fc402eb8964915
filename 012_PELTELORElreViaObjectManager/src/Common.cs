/*
 * Static helpers for the object manager. They guess whether a stream holds XML, create old- or
 * new-format binary archive readers, and resolve an object's full name for messages without
 * letting a lookup error escape.
 */
using PELTELOR.ElreVia.Core.Objects;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace PELTELOR.ElreVia.ObjectManager
{
	abstract class Common
	{
		#region helpers

		/// <summary>
		/// Shared scratch buffer that caps the sniffing in CheckStreamForXml at 256 bytes; every
		/// call overwrites it.
		/// </summary>
		private static readonly byte[] s_smallBuffer = new Byte[256];

		/// <summary>
		/// Guess content by reading BOM from stream.
		/// </summary>
		public static bool CheckStreamForXml(Stream stream)
		{
			Debug.Assert(stream != null);

			bool bResult = false;
			// Reads once from the current position and does not seek back, so the stream has
			// advanced by nRead bytes afterwards; an empty stream gives nRead 0, no characters,
			// and false.
			int nRead = stream.Read(s_smallBuffer, 0, s_smallBuffer.Length);
			// First pass reads the bytes as UTF-8, skips whitespace and the BOM character U+FEFF,
			// and lets the first other character decide: only '<' counts as XML.
			foreach (char c in Encoding.UTF8.GetChars(s_smallBuffer, 0, nRead))
			{
				// UTF-8 preamble
				if (!Char.IsWhiteSpace(c) && c != 0xFEFF)
				{			
					bResult = (c == '<');
					break;
				}
			}

			if (!bResult)
			{
				// Second pass reads the same bytes as UTF-16 little-endian. Example: bytes FF FE
				// 3C 00 fail the UTF-8 pass, because FF decodes to a replacement character, but
				// here they become U+FEFF then '<', so the result is true.
				foreach (char c in Encoding.Unicode.GetChars(s_smallBuffer, 0, nRead))
				{
					// Unicode and Unicode-BigEndian preamble
					if (!Char.IsWhiteSpace(c) && c != 0xFFFE && c != 0xFEFF)
					{			
						bResult = (c == '<');
						break;
					}
				}
			}

			return bResult;
		}

		public static 
			ISharedDataStorage CreateSharedDataStorage()
		{
			return APEnvironment.CreateNewBinaryArchiveReader().CreateSharedDataStorage();
		}

		public static IArchiveReader CreateArchiveReader(
			Stream stream, bool bNewBinary, bool bThrowIfTypeIsMissing)
		{
			IArchiveReader reader;

			// Without bNewBinary the older binary reader is created; with it the new-format reader
			// is used, the same one CreateSharedDataStorage uses.
			if (!bNewBinary)
			{
				reader = APEnvironment.CreateBinaryArchiveReader();
			}
			else
			{
				reader = APEnvironment.CreateNewBinaryArchiveReader();
			}
			Debug.Assert(reader != null);
			// The missing-type flag is set before Initialize, so it is already in effect while the
			// stream is taken over.
			reader.ThrowIfTypeIsMissing = bThrowIfTypeIsMissing;
			reader.Initialize(stream);
			return reader;
		}

		public static string SafeGetFullName(int projectHandle, Guid objectGuid)
		{
			try
			{
				// Guid.Empty stands for the root and gives "<root>"; any exception from the name
				// lookup gives "?", so this can be called safely while building exception
				// messages.
				if (objectGuid != Guid.Empty)
				{
					return APEnvironment.ObjectMgr.GetFullName(projectHandle, objectGuid);
				}
				return "<root>";
			}
			catch
			{
				return "?";
			}
		}
		#endregion
	}
}
