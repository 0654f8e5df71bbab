using System;
using System.IO;

namespace Solveto.IO
{
	/// <summary>
	/// A Stream over a FileStream on a temporary .TMP file.  Rollback() simply
	/// closes/deletes the temp file; Commit() uses File.Move("tmp","actual").
	/// This is suitable for batch clients (e.g. a loadmail or a cron job)
	/// where it is bad for the actual file to be open while
	/// it is being written,
	/// or left full of junk if an exception occurs.
	/// 
	/// <p>This is a "poor person's transaction" approach to files.
	/// A real transaction would insure that changes to
	/// multiple files are made atomically.  This change
	/// works atomically to allow rollback of a single file.
	/// 
	/// </summary>
	public class TransactionalFileStream : Stream
	{
		/// <summary>
		/// Null once Commit or Rollback has run; every Stream member then throws
		/// ObjectDisposedException.
		/// </summary>
		FileStream stm;
		FileInfo file;

		#region Constructors
		/// <param name="path">the complete path to the file being written by this stream.</param>
		public TransactionalFileStream(string path) : this(new FileInfo(path))
		{
		}

		/// <param name="file">the file description.</param>
		public TransactionalFileStream(FileInfo file)
		{
			this.file = file;
			// The temp file sits beside the target, e.g. "data.csv" is written as "data.tmp".
			// FileMode.Create overwrites any leftover temp file.
			string tempFilePath = TemporaryFilePath;
			// Created first so opening the temp file cannot fail on a missing folder.
			Directory.CreateDirectory(this.file.DirectoryName);
			stm = new FileStream(tempFilePath, FileMode.Create);
		}
		#endregion

		// delegate to stm
		#region Stream Implementation
		public override bool CanRead { get { return BaseStreamOrThrow.CanRead; } }
		public override bool CanSeek { get { return BaseStreamOrThrow.CanSeek; } }
		public override bool CanWrite { get { return BaseStreamOrThrow.CanWrite; } }

		public override long Length { get { return BaseStreamOrThrow.Length; } }

		public override long Position
		{
			get { return BaseStreamOrThrow.Position; }
			set { BaseStreamOrThrow.Position = value; }
		}

		/// <summary>
		/// Commits changes (using <see cref="Commit()"/>) made through this stream
		/// and then closes it, releasing any system resources.
		/// </summary>
		public override void Close()
		{
			// Closing or disposing always commits. To discard, call Rollback first; Commit then
			// finds stm null and returns.
			Commit();
			base.Close();
		}

		/// <summary>
		/// Clears buffers for this stream and causes any buffered data to be written to the underlying file.
		/// </summary>
		public override void Flush()
		{
			BaseStreamOrThrow.Flush();
		}

		/// <param name="offset">0 if origin is Begin</param>
		/// <param name="origin">Begin, Current, or End</param>
		/// <returns>new position</returns>
		public override long Seek(long offset, SeekOrigin origin)
		{
			return BaseStreamOrThrow.Seek(offset, origin);
		}
		
		/// <param name="value">length in bytes</param>
		public override void SetLength(long value)
		{
			BaseStreamOrThrow.SetLength(value);
		}
		/// <param name="buffer">see Stream.Read</param>
		/// <param name="offset">see Stream.Read</param>
		/// <param name="count">see Stream.Read</param>
		/// <returns>see Stream.Read</returns>
		public override int Read(byte[] buffer, int offset, int count)
		{
			return BaseStreamOrThrow.Read(buffer, offset, count);	
		}

		/// <param name="buffer">see Stream.Write</param>
		/// <param name="offset">see Stream.Write</param>
		/// <param name="count">see Stream.Write</param>
		public override void Write(byte[] buffer, int offset, int count)
		{
			BaseStreamOrThrow.Write(buffer, offset, count);
		}
		#endregion

		#region Operations
		FileStream BaseStreamOrThrow {get { if(stm==null) throw new ObjectDisposedException("Stream");	 return stm; } }
		
		/// <returns>the name (with path) of the final file</returns>
		public string Name { get { return file.FullName; } }

		/// <summary>
		/// Renames the final permanent file to the ".1" backup name,
		/// then moves the temp file to the final name.  This insures that
		/// either the new or the old file is in place, and it will
		/// not be empty.  This approach
		/// is OK for most batch uses, such as a loadmail or graph update.
		/// On Unix, File.Move is efficient; on Win32 it may be slow on large
		/// files that need to be copied to a remote mounted volume.
		/// 
		/// <P>If the commit encounters an exception, it will attempt
		/// to roll back automatically.
		/// </summary>
		public void Commit()
		{
			if (stm == null)
				return;
			String temp = stm.Name;
			String name = Name;
			try
			{
				// The temp file is closed first, since it cannot be moved while open.
				stm.Close();
				// Runs before the move because File.Move throws if the target name already exists.
				RotateBackup();
				File.Move(temp, name);
				// FileInfo caches Exists, so it is refreshed for the next rotation.
				file.Refresh();
				// Cleared only after success, so the Rollback below can still find and delete the
				// temp file.
				stm = null;
			}
			catch
			{
				Rollback();
				// Rethrows the original error, not anything from the cleanup.
				throw;
			}
		}

		/// <summary>
		/// Ignores changes made to the stream and aborts.
		/// Normally, Commit should be called, but if for some
		/// reason the file is to be discarded,
		/// the temp file will be closed
		/// and removed.
		/// </summary>
		public void Rollback()
		{
			if (stm == null)
				return;
			String temp = stm.Name;
			try
			{
				// Close errors are ignored so the delete is still tried; stm is cleared so
				// repeated calls do nothing.
				stm.Close();
			}
			catch
			{
				// ignore
			}
			stm = null;
			try
			{
				File.Delete(temp);
			}
			catch
			{
				// ignore
			}
		}

		/// <summary>
		/// Deletes the ".1" file, then renames the
		/// last closed file to the ".1" name, if the
		/// last closed file exists.
		/// </summary>
		void RotateBackup()
		{
			// Nothing to back up when the target did not exist.
			if (file.Exists)
			{
				string newBackupPath = BackupPath;
				
				// delete ".1" file in case it already exists (Win32 workaround)
				File.Delete(newBackupPath);
				
				// rename old file to ".1" file
				File.Move(Name, newBackupPath);
			}
		}
		#endregion

		#region Private

		string TemporaryFilePath
		{
			get
			{
				return Path.ChangeExtension(file.FullName, ".tmp");
			}
		}

		string BackupPath
		{
			get
			{
				// "data.csv" becomes "data.1.csv"; a name without an extension, "data", becomes
				// "data.1".
				return Path.ChangeExtension(file.FullName, ".1" + file.Extension);
			}
		}

		#endregion
	}
}
