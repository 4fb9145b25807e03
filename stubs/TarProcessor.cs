// Stand-in for the application's archive component, which is not part of this library. It hands
// the tar and gzip work on to SharpZipLib.
using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

namespace Agilent.B1500.Archive.Tar {
	/// <summary>
	/// Works on the tar.gz archive at archivePath and the folder directory. The callback runs once
	/// per entry; processing stops when it sets Abort.
	/// </summary>
	public class TarProcessor {
		public class ProcessEventArgs : EventArgs {
			public ProcessEventArgs(string entry) {
				Entry = entry;
			}

			/// <summary>
			/// The entry's path relative to the directory.
			/// </summary>
			public string Entry {
				get;
				private set;
			}

			public bool Abort {
				get;
				set;
			}
		}

		private readonly string archivePath;
		private readonly string directory;
		private readonly Action<ProcessEventArgs> callback;

		public TarProcessor(string archivePath, string directory, Action<ProcessEventArgs> callback) {
			this.archivePath = archivePath;
			this.directory = directory;
			this.callback = callback;
		}

		/// <summary>
		/// Writes every folder and file under the directory, folders as entries of their own.
		/// </summary>
		public void CreateTarGZipArchive() {
			try {
				using( TarOutputStream tar = new TarOutputStream(new GZipOutputStream(File.Create(archivePath)), Encoding.UTF8) ) {
					string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
					foreach( string path in Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories) ) {
						string name = path.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
						if( notify(name) ) {
							return;
						}
						bool folder = Directory.Exists(path);
						TarEntry entry = TarEntry.CreateTarEntry(folder ? name + "/" : name);
						if( folder ) {
							entry.TarHeader.TypeFlag = TarHeader.LF_DIR;
						}
						else {
							entry.Size = new FileInfo(path).Length;
						}
						tar.PutNextEntry(entry);
						if( !folder ) {
							using( FileStream input = File.OpenRead(path) ) {
								input.CopyTo(tar);
							}
						}
						tar.CloseEntry();
					}
				}
			}
			catch( Exception e ) when( e is IOException || e is SharpZipBaseException ) {
				throw new TarProcessException(archivePath, e);
			}
		}

		public void ExtractTarGZipArchive() {
			read(null, true);
		}

		/// <summary>
		/// Runs the callback for each entry and extracts nothing.
		/// </summary>
		public void ScanTarGZipArchive() {
			read(null, false);
		}

		public void ExtractTarGZipArchiveEntry(string entry) {
			read(entry, true);
		}

		private bool notify(string name) {
			ProcessEventArgs args = new ProcessEventArgs(name);
			callback(args);
			return args.Abort;
		}

		/// <summary>
		/// Visits the entries, or only the one named 'only', and extracts them under the directory
		/// when 'extract' is set.
		/// </summary>
		private void read(string only, bool extract) {
			try {
				using( TarInputStream tar = new TarInputStream(new GZipInputStream(File.OpenRead(archivePath)), Encoding.UTF8) ) {
					TarEntry entry;
					while( (entry = tar.GetNextEntry()) != null ) {
						string name = entry.Name.TrimEnd('/');
						if( only != null && name != only ) {
							continue;
						}
						if( notify(name) ) {
							return;
						}
						if( extract ) {
							string path = Path.Combine(directory, name);
							if( entry.IsDirectory ) {
								Directory.CreateDirectory(path);
							}
							else {
								Directory.CreateDirectory(Path.GetDirectoryName(path));
								using( FileStream output = File.Create(path) ) {
									tar.CopyEntryContents(output);
								}
							}
						}
						if( only != null ) {
							return;
						}
					}
				}
			}
			catch( Exception e ) when( e is IOException || e is SharpZipBaseException ) {
				throw new TarProcessException(archivePath, e);
			}
		}
	}

	/// <summary>
	/// Any failure to read or write the archive.
	/// </summary>
	public class TarProcessException : Exception {
		public TarProcessException(string archivePath, Exception innerException) : base(string.Format("{0}: {1}", archivePath, innerException.Message), innerException) {
		}
	}
}
