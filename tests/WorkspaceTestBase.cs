/*
 * Gives every workspace test a clean, isolated start. Tests run one at a time, and each instance
 * gets its own random temporary root that profile storage is pointed at through
 * WORKSPACE_PROFILE_ROOT. The base signs in as Owner, reloads the catalog, and records each state
 * event. Dispose then closes any open workspace and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Agilent.B1500.Security;
using Agilent.B1500.Workspace.ServiceInterface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agilent.B1500.Workspace.Tests {
	/// <summary>
	/// WorkspaceManager is a process-wide singleton, so each test runs alone on a fresh profile
	/// root, signed in as Owner, and records the state events.
	/// </summary>
	public abstract class WorkspaceTestBase : IDisposable {
		protected static readonly WindowsAccount Owner = new WindowsAccount("LAB", "owner");
		protected static readonly WindowsAccount Other = new WindowsAccount("LAB", "other");
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets a fresh random folder.
		/// </summary>
		protected readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		protected readonly WorkspaceServiceProvider Provider = new WorkspaceServiceProvider();
		protected readonly IWorkspaceManagement Management;
		protected readonly List<WorkspaceStateEventArgs> Events = new List<WorkspaceStateEventArgs>();

		protected WorkspaceTestBase() {
			// Profile storage reads this variable on each call, so it must be set before the
			// manager is touched.
			Environment.SetEnvironmentVariable("WORKSPACE_PROFILE_ROOT", Root);
			Certification.CurrentAccount = Owner;
			Management = ((IWorkspaceServiceProvider) Provider).WorkspaceManagement;
			// Reloads the catalog from the new empty root, dropping entries cached by an earlier
			// test.
			Management.RefreshWorkspaceCatalog();
			// Subscribes after the refresh so that only events raised by the test itself are
			// recorded.
			Provider.WorkspaceManager.WorkspaceStateEvent += record;
		}

		public void Dispose() {
			// Unsubscribes so that this instance's list stops collecting events from later tests.
			Provider.WorkspaceManager.WorkspaceStateEvent -= record;
			Certification.CurrentAccount = Owner;
			// Closes any open workspace before the root is deleted; otherwise the next test's
			// CreateWorkspace would meet TooManyWorkspacesException.
			Management.CloseCurrentWorkspace();
			// A test may never create the root, so the check avoids a DirectoryNotFoundException.
			if( Directory.Exists(Root) ) {
				Directory.Delete(Root, true);
			}
		}

		private void record(object sender, WorkspaceStateEventArgs e) {
			Events.Add(e);
		}

		/// <summary>
		/// Creates a workspace for the signed-in account, closes it and stores the given information.
		/// </summary>
		protected WorkspaceInfo CreateClosed(string name, bool accessControl = false, params WindowsAccount[] members) {
			// Closes before changing the information, so it is stored through the closed-workspace
			// path.
			WorkspaceInfo info = Management.CreateWorkspace();
			Management.CloseCurrentWorkspace();
			info.Name = name;
			info.AccessControl = accessControl;
			foreach( WindowsAccount member in members ) {
				info.AddMember(member);
			}
			// The returned object is the caller's to change and pass to ChangeWorkspaceInfo again.
			Management.ChangeWorkspaceInfo(info);
			return info;
		}

		protected string DatabaseFile(WorkspaceInfo info) {
			return Path.Combine(Management.GetPrivateProfilePath(info.ModuleId), Agilent.B1500.Library.Profile.DatabaseFileName);
		}
	}
}
