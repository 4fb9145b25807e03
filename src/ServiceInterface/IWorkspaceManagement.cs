/*
 * Declares what a host can do with workspaces: create, open, copy, remove and close them, edit
 * their stored information, and read the catalog of stored ones. It also reaches the archive
 * transport through Transportation. The tests show a few rules: at most one workspace is open at a
 * time, and the catalog is re-read from storage only on RefreshWorkspaceCatalog.
 */
using System;
using System.Threading;

namespace Agilent.B1500.Workspace.ServiceInterface {
	/// <summary>
	/// The workspace operations that WorkspaceManager offers to callers.
	/// </summary>
	public interface IWorkspaceManagement {
		AutoResetEvent DisplayWorkspaceRequested {
			get;
		}

		AutoResetEvent DestroyWorkspaceRequested {
			get;
		}

		ManualResetEvent WorkspaceReady {
			get;
		}

		/// <summary>
		/// Null while no workspace is open, as the close test expects.
		/// </summary>
		WorkspaceInfo CurrentWorkspace {
			get;
		}

		IWorkspaceTransportation Transportation {
			get;
		}

		string GetPrivateProfilePath(Guid id);

		WorkspaceInfo[] GetWorkspaceCatalog();

		WorkspaceInfo[] GetOwnerWorkspaceCatalog();

		WorkspaceInfo[] GetSharedWorkspaceCatalog();

		void RefreshWorkspaceCatalog();

		/// <summary>
		/// Throws WorkspaceNameConflictException when the signed-in creator already has a workspace
		/// of the same name, after surrounding spaces are trimmed.
		/// </summary>
		void AssertNamingUniqueness(WorkspaceInfo workspaceInfo);

		void ChangeWorkspaceInfo(WorkspaceInfo workspaceInfo);

		WorkspaceInfo CreateWorkspace();

		WorkspaceInfo CreateWorkspace(WorkspaceType type);

		WorkspaceInfo OpenWorkspace(Guid workspaceModuleId);

		void RemoveWorkspace(Guid workspaceModuleId);

		WorkspaceInfo CopyWorkspace(Guid workspaceModuleId);

		void CloseCurrentWorkspace();
	}
}
