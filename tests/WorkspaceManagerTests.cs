/*
 * Checks the manager's workspace rules through IWorkspaceManagement. It covers opening and closing
 * with their state events, refusals for a second open workspace, unknown ids and accounts shut out
 * by access control, and catalogs split by creator and access. It also covers lasting information
 * changes, per-creator name uniqueness, and copying and removing profile folders. Each test starts
 * signed in as Owner on an empty profile root and switches Certification.CurrentAccount to act as
 * Other or as nobody.
 */
using System;
using System.IO;
using System.Linq;
using Agilent.B1500.Library;
using Agilent.B1500.Security;
using Agilent.B1500.Workspace.ServiceInterface;
using Xunit;

namespace Agilent.B1500.Workspace.Tests {
	public class WorkspaceManagerTests : WorkspaceTestBase {
		[Fact]
		public void CreateWorkspace_OpensStoresAndCatalogsBothTypes() {
			// Both types must give the same visible result: an open workspace, one Opened event, a
			// stored information file and a catalog entry.
			foreach( WorkspaceType type in new[] { WorkspaceType.LocalAccess, WorkspaceType.Archived } ) {
				Events.Clear();
				WorkspaceInfo info = Management.CreateWorkspace(type);
				Assert.Equal(info.ModuleId, Management.CurrentWorkspace.ModuleId);
				Assert.Equal(Owner, info.Creator);
				WorkspaceStateEventArgs opened = Assert.Single(Events);
				Assert.Equal(WorkspaceState.Opened, opened.WorkspaceState);
				Assert.Equal(info.ModuleId, opened.WorkspaceInfo.ModuleId);
				Assert.True(File.Exists(Path.Combine(Management.GetPrivateProfilePath(info.ModuleId), Profile.InformationFileName)));
				// The new entry appears at once, with no RefreshWorkspaceCatalog call.
				Assert.Contains(Management.GetWorkspaceCatalog(), entry => entry.ModuleId == info.ModuleId);
				Management.CloseCurrentWorkspace();
			}
		}

		[Fact]
		public void CreateWorkspace_RefusesSecondOneAndNobodySignedIn() {
			Management.CreateWorkspace();
			// Only one workspace may be open, so a second create fails until the first is closed.
			Assert.Throws<TooManyWorkspacesException>(() => Management.CreateWorkspace());
			Management.CloseCurrentWorkspace();
			Certification.CurrentAccount = null;
			// With nobody signed in there is no creator, so creation is refused.
			Assert.Throws<UnauthorizedAccessException>(() => Management.CreateWorkspace());
			Management.RefreshWorkspaceCatalog();
			// After a refresh the catalog holds only the first workspace, which shows that neither
			// refused call left a profile behind.
			Assert.Single(Management.GetWorkspaceCatalog());
		}

		[Fact]
		public void CloseCurrentWorkspace_RaisesClosingThenClosedAndUnloads() {
			WorkspaceInfo info = Management.CreateWorkspace();
			Events.Clear();
			Management.CloseCurrentWorkspace();
			Assert.Equal(new[] { WorkspaceState.Closing, WorkspaceState.Closed }, Events.Select(e => e.WorkspaceState).ToArray());
			// Closing must also unload the profile; otherwise the removal below would fail.
			Assert.Null(Management.CurrentWorkspace);
			// A loaded profile cannot be removed.
			Management.RemoveWorkspace(info.ModuleId);
		}

		[Fact]
		public void OpenWorkspace_OpensStoredOneAndReturnsItAgain() {
			WorkspaceInfo info = CreateClosed("A");
			Events.Clear();
			Assert.Equal(info.ModuleId, Management.OpenWorkspace(info.ModuleId).ModuleId);
			Assert.Equal(WorkspaceState.Opened, Assert.Single(Events).WorkspaceState);
			// Opening the workspace that is already open returns it again without a second Opened
			// event, which the next line checks.
			Assert.Equal("A", Management.OpenWorkspace(info.ModuleId).Name);
			Assert.Single(Events);
		}

		[Fact]
		public void OpenWorkspace_RefusesUnknownIdAndAccountsOutsideAccessControl() {
			Assert.Throws<WorkspaceNotFoundException>(() => Management.OpenWorkspace(Guid.NewGuid()));
			// With access control on and no members, only the creator Owner may open it.
			WorkspaceInfo info = CreateClosed("A", true);
			Certification.CurrentAccount = Other;
			// The refusal must not leave the workspace half open.
			Assert.Throws<UnauthorizedAccessException>(() => Management.OpenWorkspace(info.ModuleId));
			Assert.Null(Management.CurrentWorkspace);
			Certification.CurrentAccount = Owner;
			info.AddMember(Other);
			Management.ChangeWorkspaceInfo(info);
			Certification.CurrentAccount = Other;
			Assert.Equal(info.ModuleId, Management.OpenWorkspace(info.ModuleId).ModuleId);
		}

		[Fact]
		public void Catalogs_ListAllOwnedAndShared() {
			WorkspaceInfo open = CreateClosed("open");
			CreateClosed("closed", true);
			WorkspaceInfo member = CreateClosed("member", true, Other);
			Certification.CurrentAccount = Other;
			WorkspaceInfo own = CreateClosed("own");
			// The full catalog lists all four workspaces, even the one Other may not use.
			Assert.Equal(4, Management.GetWorkspaceCatalog().Length);
			// Only workspaces whose creator is the signed-in account Other count as its own.
			Assert.Equal(new[] { own.ModuleId }, Management.GetOwnerWorkspaceCatalog().Select(info => info.ModuleId));
			// Shared means created by someone else and usable by Other: "open" has no access
			// control and "member" lists Other, while "closed" is left out. Both sides are sorted
			// because catalog order is not fixed.
			Assert.Equal(new[] { open.ModuleId, member.ModuleId }.OrderBy(id => id), Management.GetSharedWorkspaceCatalog().Select(info => info.ModuleId).OrderBy(id => id));
			// Entries are copies: changing one leaves the catalog alone.
			WorkspaceInfo entry = Management.GetOwnerWorkspaceCatalog()[0];
			entry.AddMember(Owner);
			Assert.Empty(Management.GetOwnerWorkspaceCatalog()[0].Members);
		}

		[Fact]
		public void RefreshWorkspaceCatalog_RereadsStoredProfiles() {
			WorkspaceInfo info = CreateClosed("A");
			// Deleting the folder behind the manager's back shows that the catalog is cached: one
			// entry stays until the refresh.
			Directory.Delete(Management.GetPrivateProfilePath(info.ModuleId), true);
			Assert.Single(Management.GetWorkspaceCatalog());
			Management.RefreshWorkspaceCatalog();
			Assert.Empty(Management.GetWorkspaceCatalog());
		}

		[Fact]
		public void ChangeWorkspaceInfo_ChangesOpenAndClosedOnesDurably() {
			WorkspaceInfo closed = CreateClosed("closed");
			WorkspaceInfo open = Management.CreateWorkspace();
			foreach( WorkspaceInfo info in new[] { closed, open } ) {
				// The name is padded with spaces on purpose; the checks below expect it stored
				// trimmed, as the bare id text.
				info.Name = "  " + info.ModuleId + " ";
				info.Description = "description";
				info.Password = "password";
				info.AccessControl = true;
				info.AddMember(Other);
				Management.ChangeWorkspaceInfo(info);
			}
			// The open workspace's current information reflects the change at once.
			Assert.Equal(open.ModuleId.ToString(), Management.CurrentWorkspace.Name);
			Management.RefreshWorkspaceCatalog();
			foreach( WorkspaceInfo info in Management.GetWorkspaceCatalog() ) {
				Assert.Equal(info.ModuleId.ToString(), info.Name);
				Assert.Equal("description", info.Description);
				Assert.Equal("password", info.Password);
				Assert.True(info.AccessControl);
				Assert.Equal(new[] { Other }, info.Members);
			}
		}

		[Fact]
		public void ChangeWorkspaceInfo_RefusesNameInUseAndNull() {
			CreateClosed("A");
			WorkspaceInfo info = CreateClosed("B");
			// " A " clashes with "A" because names are compared after trimming.
			info.Name = " A ";
			Assert.Throws<WorkspaceNameConflictException>(() => Management.ChangeWorkspaceInfo(info));
			Assert.Throws<WorkspaceNameConflictException>(() => Management.AssertNamingUniqueness(info));
			// A null argument is refused with ArgumentNullException rather than a conflict.
			Assert.Throws<ArgumentNullException>(() => Management.ChangeWorkspaceInfo(null));
			// The same name is free for another creator.
			Management.AssertNamingUniqueness(new WorkspaceInfo(Guid.NewGuid(), Other) { Name = "A" });
		}

		[Fact]
		public void CopyWorkspace_CopiesFolderAndInformationForSignedInAccount() {
			WorkspaceInfo source = CreateClosed("A", true, Other);
			source.Description = "description";
			source.Password = "password";
			Management.ChangeWorkspaceInfo(source);
			// A record is written straight into the database file so that the check below can show
			// the whole folder was copied.
			File.WriteAllText(DatabaseFile(source), "record");
			Certification.CurrentAccount = Other;
			// Other may copy it because it is a member, and the copy gets a new id with Other as
			// creator, while name, description, password, access control and members come from the
			// source.
			WorkspaceInfo copy = Management.CopyWorkspace(source.ModuleId);
			Assert.NotEqual(source.ModuleId, copy.ModuleId);
			Assert.Equal(Other, copy.Creator);
			Assert.Equal("A", copy.Name);
			Assert.Equal("description", copy.Description);
			Assert.Equal("password", copy.Password);
			Assert.True(copy.AccessControl);
			Assert.Equal(new[] { Other }, copy.Members);
			Assert.Equal("record", File.ReadAllText(DatabaseFile(copy)));
			Assert.Contains(Management.GetOwnerWorkspaceCatalog(), info => info.ModuleId == copy.ModuleId);
		}

		[Fact]
		public void CopyWorkspace_RefusesOpenOneAndUnauthorizedAccount() {
			WorkspaceInfo closed = CreateClosed("A", true);
			WorkspaceInfo open = Management.CreateWorkspace();
			// The open workspace cannot be copied.
			Assert.Throws<WorkspaceInUseException>(() => Management.CopyWorkspace(open.ModuleId));
			Certification.CurrentAccount = Other;
			// Other is shut out of "A" by access control with no members.
			Assert.Throws<UnauthorizedAccessException>(() => Management.CopyWorkspace(closed.ModuleId));
			// Only the two created profiles exist, so neither refused copy left a folder.
			Assert.Equal(2, ProfileManager.GetPrivateProfileIds().Length);
		}

		[Fact]
		public void RemoveWorkspace_DeletesFolderAndEntryOnceAndRefusesOpenOne() {
			WorkspaceInfo info = CreateClosed("A");
			string path = Management.GetPrivateProfilePath(info.ModuleId);
			// Removal deletes the profile folder and the catalog entry together.
			Management.RemoveWorkspace(info.ModuleId);
			Assert.False(Directory.Exists(path));
			Assert.Empty(Management.GetWorkspaceCatalog());
			// Removing an id that is already gone must pass silently.
			Management.RemoveWorkspace(info.ModuleId);
			WorkspaceInfo open = Management.CreateWorkspace();
			// The open workspace cannot be removed.
			Assert.Throws<WorkspaceInUseException>(() => Management.RemoveWorkspace(open.ModuleId));
		}
	}
}
