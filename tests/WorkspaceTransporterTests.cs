/*
 * Checks moving workspaces through tar.gz archives. exportSample stores a workspace whose database
 * shares the record "shared" with the common profile, then exports it. The tests unpack archives
 * with TarProcessor to inspect or tamper with them, and repack them to feed altered archives to
 * scan and import. Import is expected to create a closed workspace for the signed-in account with
 * the consolidated database, and to leave nothing behind when it fails or is aborted.
 */
using System;
using System.IO;
using Agilent.B1500.Archive.Tar;
using Agilent.B1500.Library;
using Agilent.B1500.Security;
using Agilent.B1500.Workspace.ServiceInterface;
using Xunit;

namespace Agilent.B1500.Workspace.Tests {
	public class WorkspaceTransporterTests : WorkspaceTestBase {
		private IWorkspaceTransportation Transportation {
			get {
				return Management.Transportation;
			}
		}

		/// <summary>
		/// The archive lives under Root, so Dispose deletes it with everything else.
		/// </summary>
		private string Archive {
			get {
				return Path.Combine(Root, "workspace.tar.gz");
			}
		}

		/// <summary>
		/// Exports a closed workspace "A" of Owner whose database and the common profile share one
		/// record.
		/// </summary>
		private WorkspaceInfo exportSample() {
			// Access control is on, so the import test can check that the setting survives.
			WorkspaceInfo info = CreateClosed("A", true);
			info.Description = "description";
			info.Password = "password";
			Management.ChangeWorkspaceInfo(info);
			// "shared" appears in both this database and the common one, which exercises the
			// skipping of duplicates during consolidation.
			File.WriteAllLines(DatabaseFile(info), new[] { "own", "shared" });
			// GetCommonProfilePath creates the common folder if needed, so the write always has a
			// folder to go into.
			File.WriteAllLines(Path.Combine(ProfileManager.GetCommonProfilePath(), Profile.DatabaseFileName), new[] { "shared", "common" });
			Transportation.Export(Archive, info.ModuleId);
			return info;
		}

		private string extract(string archive) {
			string directory = Path.Combine(Root, Path.GetRandomFileName());
			// The callback never sets Abort, so every entry is extracted.
			new TarProcessor(archive, directory, args => { }).ExtractTarGZipArchive();
			return directory;
		}

		private string pack(string directory) {
			string archive = Path.Combine(Root, Path.GetRandomFileName());
			new TarProcessor(archive, directory, args => { }).CreateTarGZipArchive();
			return archive;
		}

		[Fact]
		public void Export_WritesWorkspaceWithConsolidatedDatabase() {
			WorkspaceInfo info = exportSample();
			// The archive's .consolidation entries must not be left in the stored profile folder.
			Assert.False(Directory.Exists(Path.Combine(Management.GetPrivateProfilePath(info.ModuleId), ".consolidation")));
			string directory = extract(Archive);
			Assert.True(File.Exists(Path.Combine(directory, Profile.InformationFileName)));
			Assert.Equal(new[] { "own", "shared" }, File.ReadAllLines(Path.Combine(directory, Profile.DatabaseFileName)));
			// The first line of the version log holds the running version.
			Assert.Equal(ProfilesStor.GetWorkingProductVersion(), File.ReadAllLines(Path.Combine(directory, ".consolidation/.version.log"))[0]);
			// The consolidated database is the workspace's records followed by common records it
			// lacks: "own" and "shared", then "common", with the second "shared" dropped.
			Assert.Equal(new[] { "own", "shared", "common" }, File.ReadAllLines(Path.Combine(directory, ".consolidation/" + Profile.DatabaseFileName)));
		}

		[Fact]
		public void ScanWorkspaceInfo_ReadsExportedInformation() {
			WorkspaceInfo info = exportSample();
			// Scanning reads the stored information without creating a workspace.
			WorkspaceInfo scanned = Transportation.ScanWorkspaceInfo(Archive);
			Assert.Equal(info.ModuleId, scanned.ModuleId);
			Assert.Equal("A", scanned.Name);
		}

		[Fact]
		public void ScanWorkspaceInfo_RefusesLaterVersionAndFilesThatAreNoWorkspace() {
			exportSample();
			string directory = extract(Archive);
			string version = Path.Combine(directory, ".consolidation/.version.log");
			// A version above the running one must be refused before anything else is read.
			File.WriteAllText(version, "9.0.0.0");
			Assert.Throws<LaterVersionWorkspaceFileException>(() => Transportation.ScanWorkspaceInfo(pack(directory)));
			// Without a version log the archive no longer counts as a workspace file.
			File.Delete(version);
			Assert.Throws<CorruptWorkspaceFileException>(() => Transportation.ScanWorkspaceInfo(pack(directory)));
			File.WriteAllText(version, ProfilesStor.GetWorkingProductVersion());
			// With the version restored, a missing information file also makes the archive
			// corrupt.
			File.Delete(Path.Combine(directory, Profile.InformationFileName));
			Assert.Throws<CorruptWorkspaceFileException>(() => Transportation.ScanWorkspaceInfo(pack(directory)));
			// A file that is not a tar.gz archive is reported as corrupt, not as a raw archive
			// error.
			File.WriteAllText(Archive, "not an archive");
			Assert.Throws<CorruptWorkspaceFileException>(() => Transportation.ScanWorkspaceInfo(Archive));
		}

		[Fact]
		public void Import_CreatesNewWorkspaceOfSignedInAccount() {
			WorkspaceInfo source = exportSample();
			Certification.CurrentAccount = Other;
			Transportation.Import(Archive, "B");
			// Import leaves the new workspace closed.
			Assert.Null(Management.CurrentWorkspace);
			// The imported workspace belongs to Other, who signed in for the import, so it is the
			// only one in Other's own catalog.
			WorkspaceInfo imported = Assert.Single(Management.GetOwnerWorkspaceCatalog());
			Assert.NotEqual(source.ModuleId, imported.ModuleId);
			Assert.Equal("B", imported.Name);
			Assert.Equal("description", imported.Description);
			Assert.Equal("password", imported.Password);
			Assert.True(imported.AccessControl);
			string directory = Management.GetPrivateProfilePath(imported.ModuleId);
			// The imported database is the consolidated one from the archive, with the common
			// records merged in.
			Assert.Equal(new[] { "own", "shared", "common" }, File.ReadAllLines(Path.Combine(directory, Profile.DatabaseFileName)));
			// Neither of the working folders used during import may remain in the new profile.
			Assert.False(Directory.Exists(Path.Combine(directory, ".consolidation")));
			Assert.False(Directory.Exists(Path.Combine(directory, ".evasion")));
		}

		[Fact]
		public void Import_RefusesNameInUseAndNonArchiveLeavingNoFolder() {
			exportSample();
			// Owner is still signed in and already has "A", so the import name clashes.
			Assert.Throws<WorkspaceNameConflictException>(() => Transportation.Import(Archive, "A"));
			string file = Path.Combine(Root, "file.tar.gz");
			File.WriteAllText(file, "not an archive");
			// The same non-archive file that a scan reports as corrupt makes an import fail with
			// WorkspaceImportFailureException.
			Assert.Throws<WorkspaceImportFailureException>(() => Transportation.Import(file, "C"));
			// Only the exported sample's profile exists, so the failed import removed the folder
			// it had made.
			Assert.Single(ProfileManager.GetPrivateProfileIds());
		}

		[Fact]
		public void Abort_DuringImportDeletesNewWorkspaceAndResets() {
			exportSample();
			// Import opens the new workspace and raises Opened, so Abort here lands in the middle
			// of the import.
			WorkspaceStateEventHandler abort = (sender, e) => {
				if( e.WorkspaceState == WorkspaceState.Opened ) {
					Transportation.Abort();
				}
			};
			Provider.WorkspaceManager.WorkspaceStateEvent += abort;
			try {
				// The abort surfaces as WorkspaceTransportationAbortedException from Import.
				Assert.Throws<WorkspaceTransportationAbortedException>(() => Transportation.Import(Archive, "B"));
			}
			finally {
				// The handler is removed even if the assertion fails, so that the next import runs
				// to the end.
				Provider.WorkspaceManager.WorkspaceStateEvent -= abort;
			}
			// The aborted import's new profile was deleted.
			Assert.Single(ProfileManager.GetPrivateProfileIds());
			// A second import succeeds, which shows that the abort request does not linger.
			Transportation.Import(Archive, "B");
			Assert.Equal(2, ProfileManager.GetPrivateProfileIds().Length);
		}
	}
}
