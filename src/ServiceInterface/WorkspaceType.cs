/*
 * Names the two kinds of workspace that CreateWorkspace(WorkspaceType) makes.
 */
using System;

namespace Agilent.B1500.Workspace.ServiceInterface {
	[Serializable]
	public enum WorkspaceType {
		LocalAccess,
		Archived
	}
}
