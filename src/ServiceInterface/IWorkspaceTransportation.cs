using System;

namespace Agilent.B1500.Workspace.ServiceInterface {
	/// <summary>
	/// Moves a workspace to and from a tar.gz archive.
	/// </summary>
	public interface IWorkspaceTransportation {
		WorkspaceInfo ScanWorkspaceInfo(string path);

		void Import(string path, string name);

		void Export(string path, Guid id);

		void Abort();
	}
}
