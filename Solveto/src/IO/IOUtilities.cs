/*
 * Static path helpers: check and add trailing separators, test whether one path contains another,
 * replace characters not allowed in a name, and create temporary files. Temporary names come
 * either from Win32 GetTempFileName into a MAX_PATH buffer or from probing numbered names beside a
 * given file until CreateNew succeeds.
 */
using System;
using System.IO;
using System.Text;

namespace Solveto.IO
{
	public class IOUtilities
	{
		public const int MAX_PATH = 260;

		public static string EnsureEndsWithDirectorySeparator(string path)
		{
			return EnsureEndsWithDirectorySeparator(path, Path.DirectorySeparatorChar);
		}

		/// <summary>
		/// Either separator counts, so "a/" is returned unchanged even when ch is '\\'; a null path
		/// yields just ch.
		/// </summary>
		public static string EnsureEndsWithDirectorySeparator(string path, char ch)
		{
			if (IsEndWithDirectorySeparator(path))
				return path;

			return path + ch;
		}

		public static bool IsEndWithDirectorySeparator(string path)
		{
			if (path == null)
				return false;

			int length = path.Length;
			if (length == 0)
				return false;

			char ch = path[length - 1];
			return ch == Path.DirectorySeparatorChar
				|| ch == Path.AltDirectorySeparatorChar;
		}

		/// <summary>
		/// Case-insensitive prefix test in which equal paths count. E.g. "C:\a" is a parent of
		/// "C:\a\b" because the next character is a separator, but not of "C:\ab". Null arguments
		/// throw.
		/// </summary>
		public static bool IsParentOf(string path1, string path2)
		{
			int length1 = path1.Length;
			int length2 = path2.Length;

			// does path1 fit inside path2?
			if (length1 > length2)
				return false;

			// are the first parts present in both?
			if (string.Compare(path1, 0, path2, 0, length1, true) != 0)
				return false;

			// are the paths otherwise identical?
			if (length1 == length2)
				return true;

			// does the first one increment one directory down?
			if (IsEndWithDirectorySeparator(path1))
				return true;

			// does the second one increment one directory down?
			char ch = path2[length1]; // note that length2 > length1
			if (ch == Path.DirectorySeparatorChar
				|| ch == Path.AltDirectorySeparatorChar)
				return true;

			return false;
		}

		public static string GetRemotePath(string path)
		{
			return NetResourceInfoCollection.LocalMachine.GetRemotePath(path);
		}

		/// <summary>
		/// Keeps the length, replacing each rejected character with '_', e.g. "a/b:c" becomes
		/// "a_b_c" on Windows.
		/// </summary>
		public static string ReplaceInvalidPathChars(string name)
		{
			char[] chars = new char[name.Length];

			for (int i = 0; i < name.Length; i++)
			{
				char ch = name[i];
				if (IsInvalidPathChar(ch)) ch = '_';

				chars[i] = ch;
			}

			return new string(chars);
		}

		public static bool IsInvalidPathChar(char ch)
		{
			return ch == Path.DirectorySeparatorChar
				|| ch == Path.AltDirectorySeparatorChar
				|| ch == Path.VolumeSeparatorChar
				|| ch == '?'
				|| ch == '*'
				|| Array.IndexOf(Path.InvalidPathChars, ch) >= 0;
		}

		/// <summary>
		/// With a unique value of 0 the Win32 call creates the file itself; a zero return is turned
		/// into an IOException.
		/// </summary>
		public static string GetTempFileName(string directory)
		{
			StringBuilder sb = new StringBuilder(MAX_PATH);

			if (0 == Solveto.Win32.WinKernel.GetTempFileName(directory, "tmp", 0, sb))
				Solveto.Win32.Win32Error.ThrowIOError();

			return sb.ToString();
		}

		public static FileStream CreateTemporaryFileStream(string path)
		{
			return CreateTemporaryFileStream(new FileInfo(path));
		}

		/// <summary>
		/// Tries name.0.ext, name.1.ext and so on, e.g. "report.txt" becomes "report.txt.0.txt".
		/// Only ERROR_FILE_EXISTS moves on to the next number; any other IOException is rethrown.
		/// </summary>
		public static FileStream CreateTemporaryFileStream(FileInfo file)
		{
			int number = 0;
			for (;;)
			{
				string temporaryFileName = Path.Combine(file.DirectoryName,
					file.Name + "." + number + file.Extension);

				try
				{
					return new FileStream(temporaryFileName, FileMode.CreateNew);
				}
				catch (IOException e)
				{
					if (Solveto.Win32.Win32Error.GetErrorCode(e)
						!= Solveto.Win32.Win32Error.Code.ERROR_FILE_EXISTS)
						throw;
				}

				number++;
			}
		}

		public IOUtilities()
		{
		}
	}
}
