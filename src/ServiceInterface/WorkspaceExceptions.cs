/*
 * Defines the errors that the workspace operations throw. Each carries a fixed English message,
 * and some also carry a path, a version or the error that caused it. Callers tell failures apart
 * by exception type. The transport tests, for example, expect CorruptWorkspaceFileException from a
 * scan but WorkspaceImportFailureException from an import of the same non-archive file.
 */
using System;

namespace Agilent.B1500.Workspace.ServiceInterface {
	public class WorkspaceLoadException : Exception {
		public WorkspaceLoadException() : base("The workspace could not be loaded.") {
		}

		public WorkspaceLoadException(Exception innerException) : base("The workspace could not be loaded.", innerException) {
		}
	}

	public class WorkspaceNotFoundException : Exception {
		public WorkspaceNotFoundException() : base("The workspace does not exist.") {
		}

		public WorkspaceNotFoundException(Exception innerException) : base("The workspace does not exist.", innerException) {
		}
	}

	public class WorkspaceManagementException : Exception {
		/// <summary>
		/// innerException must not be null, because its Message is read while building this
		/// message.
		/// </summary>
		public WorkspaceManagementException(Exception innerException) : base("The workspace storage failed: " + innerException.Message, innerException) {
		}
	}

	public class WorkspaceNameConflictException : Exception {
		public WorkspaceNameConflictException() : base("The workspace name is already in use.") {
		}
	}

	/// <summary>
	/// Thrown by CreateWorkspace while another workspace is still open.
	/// </summary>
	public class TooManyWorkspacesException : Exception {
		public TooManyWorkspacesException() : base("Another workspace is open.") {
		}
	}

	/// <summary>
	/// Thrown when copying or removing the workspace that is open now.
	/// </summary>
	public class WorkspaceInUseException : Exception {
		public WorkspaceInUseException() : base("The workspace is open.") {
		}
	}

	public class LaterVersionWorkspaceFileException : Exception {
		public LaterVersionWorkspaceFileException(string version, string path) : base(string.Format("{0} was written by the later version {1}.", path, version)) {
		}
	}

	/// <summary>
	/// Wraps whatever stopped an import, such as a file that is not a tar.gz archive.
	/// </summary>
	public class WorkspaceImportFailureException : Exception {
		public WorkspaceImportFailureException(string path, Exception innerException) : base(string.Format("{0} could not be imported.", path), innerException) {
		}
	}

	public class WorkspaceExportFailureException : Exception {
		public WorkspaceExportFailureException(string path, Exception innerException) : base(string.Format("{0} could not be exported.", path), innerException) {
		}
	}

	public class WorkspaceTransportationAbortedException : Exception {
		public WorkspaceTransportationAbortedException() : base("The workspace transportation was aborted.") {
		}
	}

	/// <summary>
	/// The scan tests expect this for a file that is not an archive, and for an archive lacking its
	/// version log or its information file.
	/// </summary>
	public class CorruptWorkspaceFileException : Exception {
		public CorruptWorkspaceFileException(string path, Exception innerException) : base(string.Format("{0} is not a workspace file.", path), innerException) {
		}
	}
}
