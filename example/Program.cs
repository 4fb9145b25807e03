using System;
using Agilent.B1500.Workspace.ServiceInterface;

namespace Agilent.B1500.Workspace.Example {
	/// <summary>
	/// Does the host's part: creates a workspace named by the first argument, exports it to the
	/// archive that the second names, imports that archive again and lists the workspaces.
	/// </summary>
	class Program {
		static int Main(string[] args) {
			try {
				IWorkspaceManagement management = ((IWorkspaceServiceProvider) new WorkspaceServiceProvider()).WorkspaceManagement;
				WorkspaceInfo info = management.CreateWorkspace();
				info.Name = args[0];
				management.ChangeWorkspaceInfo(info);
				management.CloseCurrentWorkspace();
				management.Transportation.Export(args[1], info.ModuleId);
				management.Transportation.Import(args[1], args[0] + " (imported)");
				management.RefreshWorkspaceCatalog();
				foreach( WorkspaceInfo workspace in management.GetWorkspaceCatalog() ) {
					Console.WriteLine("{0} {1}", workspace.ModuleId, workspace.Name);
				}
				return 0;
			}
			catch( Exception e ) {
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
