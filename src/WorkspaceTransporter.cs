/*
 * Moves workspace profiles in and out of gzip-compressed tar archives. Export writes a version
 * file and a consolidated copy of the common profile into a temporary folder inside the profile,
 * then archives the whole profile directory. Import extracts such an archive into a newly created
 * workspace. ScanWorkspaceInfo extracts only the version and information entries to check an
 * archive first. One aborting flag, raised by Abort and reset when each public operation ends, is
 * polled by the tar callbacks and by loop steps.
 */
using System;
using System.IO;
using System.Threading;
using Agilent.B1500.Library;
using Agilent.B1500.Archive.Tar;
using Agilent.B1500.Workspace.ServiceInterface;

namespace Agilent.B1500.Workspace
{
	public class WorkspaceTransporter : MarshalByRefObject, IWorkspaceTransportation
	{		
     // Constants
		
		const string consolidation = ".consolidation";
		/// <summary>
		/// Its first line holds the product version that wrote the archive.
		/// </summary>
		const string version = ".version.log";
		const string evasion = ".evasion";
		
		
	 // Fields
	
		bool aborting;
		
		
	 // Constructors
	 
		public WorkspaceTransporter(){
			aborting = false;
		}
		
		
	 // Methods
	 
		WorkspaceInfo IWorkspaceTransportation.ScanWorkspaceInfo(string path){
			if(path == null) throw new ArgumentNullException();
			try{
				string version = ExtractVersion(path);
				// Versions are compared as strings, and an archive whose version sorts after the
				// running product's is refused, for example "2.1" when the product reports "2.0".
				if(string.Compare(ProfilesStor.GetWorkingProductVersion(), version) < 0) throw new LaterVersionWorkspaceFileException(version, path);
				return ExtractWorkspaceModule(path).Information;
			}
			finally{
				// The flag is reset so an abort meant for this call does not cancel the next one.
				aborting = false;
			}
		}
		
		void IWorkspaceTransportation.Import(string path, string name){
			if(path == null || name == null) throw new ArgumentNullException();
			try{
				ImportWorkspace(path, name);
			}
			finally{
				aborting = false;
				// The import writes or deletes the new profile behind the catalog's back.
				WorkspaceManager.Instance.RefreshWorkspaceCatalog();
			}
		}
		
		void IWorkspaceTransportation.Export(string path, Guid id){
			if(path == null) throw new ArgumentNullException();
			try{
				ExportWorkspace(path, id);
			}
			catch(WorkspaceTransportationAbortedException){
				if(File.Exists(path)) File.Delete(path);
				throw;
			}
			finally{
				aborting = false;
			}
		}
		
		void IWorkspaceTransportation.Abort(){
			// Only raises the flag; work in progress notices it at its next poll.
			aborting = true;
		}
		
		void ImportWorkspace(string path, string name){
			// The archive goes into a brand-new workspace that gets the requested name; the
			// current workspace is closed before the profile files are replaced.
			WorkspaceInfo workspaceInfo = WorkspaceManager.Instance.CreateWorkspace();
			try{
				workspaceInfo.Name = name;
				WorkspaceManager.Instance.CloseCurrentWorkspace();
				WorkspaceManager.Instance.ChangeWorkspaceInfo(workspaceInfo);
				string profileDirectory = ProfileManager.GetPrivateProfilePath(workspaceInfo.ModuleId);
				// The new workspace's information file is parked here so that extraction can write
				// the archived one into profileDirectory.
				using(AutoDirectory evasionDirectory = new AutoDirectory(Path.Combine(profileDirectory, evasion), () => { return aborting; })){
					MoveFile(Path.Combine(profileDirectory, Profile.InformationFileName), Path.Combine(evasionDirectory.Path, Profile.InformationFileName));
					using(AutoDirectory consolidationDirectory = new AutoDirectory(Path.Combine(profileDirectory, consolidation), () => { return aborting; })){
						try{
							// The archive holds the exported profile with its consolidation
							// folder, so extraction fills profileDirectory and the empty folder
							// created just above.
							using(new PivotDirectory())
								new TarProcessor(path, profileDirectory, args => { args.Abort = aborting; }).ExtractTarGZipArchive();
							// Tar processing stops quietly when its callback sets Abort, so the
							// flag is checked again to raise an abort.
							if(aborting) throw new WorkspaceTransportationAbortedException();
						}
						catch(TarProcessException exception){
							throw new WorkspaceImportFailureException(path, new SystemException(exception.ToString()));
						}
						// These two files are not carried into the profile; the rest of the
						// consolidation folder is merged over profileDirectory, replacing files
						// with the same names.
						File.Delete(Path.Combine(consolidationDirectory.Path, version));
						File.Delete(Path.Combine(consolidationDirectory.Path, ".consolidation.log"));
						PrepareDirectories(consolidationDirectory.Path, profileDirectory);
						MoveFiles(consolidationDirectory.Path, profileDirectory);
					}
					// Password, access control and description are read from the archived
					// information file. The new workspace's own file is then moved back and given
					// those three values, so it keeps its own module id, creator and name.
					WorkspaceModule workspace = ReadWorkspaceModule(profileDirectory);
					WorkspaceInfo storedInfo = workspace.Information;
					string password = storedInfo.Password;
					bool accessControl = storedInfo.AccessControl;
					string description = storedInfo.Description;
					MoveFile(Path.Combine(evasionDirectory.Path, Profile.InformationFileName), Path.Combine(profileDirectory, Profile.InformationFileName));
					workspace = ReadWorkspaceModule(profileDirectory);
					storedInfo = workspace.Information;
					storedInfo.Password = password;
					storedInfo.AccessControl = accessControl;
					storedInfo.Description = description;
					// The setter accepts this only if the module id is unchanged and the account
					// passes checkAccount under the copied access control.
					workspace.Information = storedInfo;
					workspace.Save();
				}
			}
			catch(Exception){
				// Any failure, an abort included, deletes the whole new profile directory;
				// Import's finally block then refreshes the catalog.
				Directory.Delete(ProfileManager.GetPrivateProfilePath(workspaceInfo.ModuleId), true);
				throw;
			}
		}
		
		void ExportWorkspace(string path, Guid id){
			string profileDirectory = ProfileManager.GetPrivateProfilePath(id);
			// Consolidation folder inside the profile, so it is included when the tar.gz is made
			// from profileDirectory, and it is always deleted afterwards.
			using(AutoDirectory consolidationDirectory = new AutoDirectory(Path.Combine(profileDirectory, consolidation), () => { return aborting; })){
				// Written first, so ScanWorkspaceInfo can read the product version back out of the
				// archive.
				using(StreamWriter writer = File.CreateText(Path.Combine(consolidationDirectory.Path, version)))
					writer.WriteLine(ProfilesStor.GetWorkingProductVersion());
				// The database file and a consolidation of the common profile go into the same
				// folder; Consolidate's delegate returns false once aborting is raised.
				File.Copy(Path.Combine(profileDirectory, Profile.DatabaseFileName), Path.Combine(consolidationDirectory.Path, Profile.DatabaseFileName));
				using(ProfileOperator from = new ProfileOperator(ProfileManager.GetCommonProfilePath()), to = new ProfileOperator(consolidationDirectory.Path))
					ProfileConsolidator.Consolidate(from, to, () => { return !aborting; });
				try{
					// Whatever current directory the tar call leaves is restored when this scope
					// ends.
					using(new PivotDirectory())
						new TarProcessor(path, profileDirectory, args => { args.Abort = aborting; }).CreateTarGZipArchive();
					if(aborting) throw new WorkspaceTransportationAbortedException();
				}
				catch(TarProcessException exception){
					throw new WorkspaceExportFailureException(path, new SystemException(exception.ToString()));
				}
			}
		}
		
		WorkspaceModule ExtractWorkspaceModule(string path){
			// Only the information file is extracted into a random temporary folder, which is
			// deleted on return.
			using(AutoDirectory directory = new AutoDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), () => { return aborting; })){
				try{
					ExtractEntry(path, directory.Path, ScanEntryOfInformationFile(path, directory.Path));
					return ReadWorkspaceModule(directory.Path);
				}
				catch(TarProcessException exception){
					throw new CorruptWorkspaceFileException(path, new SystemException(exception.ToString()));
				}
			}
		}
		
		/// <summary>
		/// The scan stops at the first entry whose file name is the information file name, and that
		/// entry's full path is returned for extraction.
		/// </summary>
		string ScanEntryOfInformationFile(string path, string directory){
			TarProcessor.ProcessEventArgs found = null;
			try{
				new TarProcessor(path, directory, args => {
				    if(Path.GetFileName(args.Entry) == Profile.InformationFileName){
				        found = args;
				        args.Abort = true;
				    }
				    else
				        args.Abort = aborting;
				}).ScanTarGZipArchive();
			}
			catch(TarProcessException exception){
				throw new CorruptWorkspaceFileException(path, new SystemException(exception.ToString()));
			}
			// An abort is reported before a missing-file error, because an aborted scan may have
			// stopped before reaching the entry.
			if(aborting) throw new WorkspaceTransportationAbortedException();
			if(found == null) throw new CorruptWorkspaceFileException(path, new SystemException(string.Format("{0} is missing.", Profile.InformationFileName)));
			return found.Entry;
		}
		
		string[] ScanEntryOfVersionFile(string path, string directory){
			TarProcessor.ProcessEventArgs consolidationFound = null;
			TarProcessor.ProcessEventArgs versionFound = null;
			try{
				new TarProcessor(path, directory, args => {
				    // The entry is rebuilt from its directory and file name so it compares with
				    // suffixes built by Path.Combine.
				    string branch = Path.Combine(Path.GetDirectoryName(args.Entry), Path.GetFileName(args.Entry));
				    // The scan stops once both the folder entry and its version file have been
				    // seen, in either order.
				    if(branch.EndsWith(consolidation)){
				        consolidationFound = args;
				        args.Abort = aborting || versionFound != null;
				    }
				    else if(branch.EndsWith(Path.Combine(consolidation, version))){
				        versionFound = args;
				        args.Abort = aborting || consolidationFound != null;
				    }
				    else
				        args.Abort = aborting;
				}).ScanTarGZipArchive();
				if(aborting) throw new WorkspaceTransportationAbortedException();
			}
			catch(TarProcessException exception){
				throw new CorruptWorkspaceFileException(path, new SystemException(exception.ToString()));
			}
			if(consolidationFound == null) throw new CorruptWorkspaceFileException(path, new SystemException(string.Format("{0} is missing.", consolidation)));
			if(versionFound == null) throw new CorruptWorkspaceFileException(path, new SystemException(string.Format("{0} is missing.", Path.Combine(consolidation, version))));
			return new string[]{consolidationFound.Entry, versionFound.Entry};
		}
		
		/// <summary>
		/// Extracts the folder and version entries into a random temporary folder and returns the
		/// version file's first line.
		/// </summary>
		string ExtractVersion(string path){
			using(AutoDirectory directory = new AutoDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), () => { return aborting; })){
				ExtractEntries(path, directory.Path, ScanEntryOfVersionFile(path, directory.Path));
				return ReadVersion(directory.Path);
			}
		}
		
		void ExtractEntry(string path, string directory, string entry){
			ExtractEntries(path, directory, new string[]{ entry });
		}
		
		void ExtractEntries(string path, string directory, string[] entries){
			try{
				TarProcessor processor = new TarProcessor(path, directory, args => { args.Abort = aborting; });
				for(int index = 0; index < entries.Length; index++){
					using(new PivotDirectory())
						processor.ExtractTarGZipArchiveEntry(entries[index]);
					if(aborting) throw new WorkspaceTransportationAbortedException();
				}
			}
			catch(TarProcessException processorException){
				throw new CorruptWorkspaceFileException(path, new SystemException(processorException.ToString()));
			}
		}
		
		void PrepareDirectories(string source, string destination){
			// Recreates the subfolder tree under destination before files move there. Example:
			// source C:\p\.consolidation with subfolder C:\p\.consolidation\data gives \data,
			// which CombinePath turns into C:\p\data.
			string[] directories = Directory.GetDirectories(source, "*", SearchOption.AllDirectories);
			for(int index = 0; index < directories.Length; index++){
				if(aborting) throw new WorkspaceTransportationAbortedException();
				Directory.CreateDirectory(CombinePath(destination, directories[index].Substring(source.Length)));
			}
		}
		
		void MoveFiles(string source, string destination){
			string[] files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
			for(int index = 0; index < files.Length; index++){
				if(aborting) throw new WorkspaceTransportationAbortedException();
				string file = files[index];
				MoveFile(file, CombinePath(destination, file.Substring(source.Length)));
			}
		}
		
		static WorkspaceModule ReadWorkspaceModule(string directory){
			using(FileStream stream = File.OpenRead(Path.Combine(directory, Profile.InformationFileName))){
				byte[] image = new byte[stream.Length];
				stream.Read(image, 0, image.Length);
				WorkspaceModule workspace = WorkspaceModule.CreateModuleInstance(image);
				if(workspace == null) throw new CorruptWorkspaceFileException(stream.Name, new SystemException("Deserialization failed."));
				return workspace;
			}
		}
		
		static string ReadVersion(string directory){
			using(StreamReader reader = File.OpenText(Path.Combine(directory, Path.Combine(consolidation, version)))){
				return reader.ReadLine();
			}
		}
		
		static string CombinePath(string trunk, string branch){
			// Path.Combine ignores the trunk when the branch is rooted, so the root, such as the
			// separator left by Substring, is stripped first.
			return Path.Combine(trunk, Path.IsPathRooted(branch) ? branch.Substring(Path.GetPathRoot(branch).Length) : branch);
		}
		
		static void MoveFile(string moving, string moved){
			// File.Move fails if the target exists, so the target is deleted first.
			if(File.Exists(moved)) File.Delete(moved);
			File.Move(moving, moved);
		}
		
		
	 // Nested classess/structures
	 
		class AutoDirectory: IDisposable{
			readonly Testing aborting;
			public readonly string Path;
			
			public AutoDirectory(string path): this(path, null){
			}
			
			/// <summary>
			/// An existing folder at path is deleted first, so the directory starts empty. Without
			/// a delegate, aborting always reports true and a failed delete throws at once.
			/// </summary>
			public AutoDirectory(string path, Testing aborting){
				this.aborting = aborting != null ? aborting : () => { return true; };
				if(Directory.Exists(Path = path)) Delete(Path, this.aborting);
				Directory.CreateDirectory(Path);
			}
			
			void IDisposable.Dispose(){
				Delete(Path, aborting);
			}
			
			/// <summary>
			/// A failed recursive delete is retried once a second while aborting reports false, and
			/// the IO or access error is rethrown once it reports true.
			/// </summary>
			private static void Delete(string path, Testing aborting){
				while(true){
					try{
						Directory.Delete(path, true);
					}
					catch(IOException exception){
						if(aborting()) throw exception;
						Thread.Sleep(TimeSpan.FromSeconds(1.0));
						continue;
					}
					catch(UnauthorizedAccessException exception){
						if(aborting()) throw exception;
						Thread.Sleep(TimeSpan.FromSeconds(1.0));
						continue;
					}
					break;
				}
			}
			
			public delegate bool Testing();
		}
		
		class PivotDirectory: IDisposable{
			private readonly string path;
			
			public PivotDirectory(){
				path = Environment.CurrentDirectory;
			}
			
			void IDisposable.Dispose(){
				Environment.CurrentDirectory = path;
			}
		}
	}
}
