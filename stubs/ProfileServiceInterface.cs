// Stand-in for the service interface of the application's profile storage (see ProfileManager.cs).
using System;

namespace Agilent.B1500.Library.ServiceInterface {
	public enum PrivateProfileType {
		WorkspaceProfile,
		ArchivedWorkspaceProfile
	}

	public class FunctionLibraryException : Exception {
		public FunctionLibraryException(string message) : base(message) {
		}
	}

	public class ProfileNotFoundException : FunctionLibraryException {
		public ProfileNotFoundException(Guid id) : base(string.Format("The profile {0} does not exist.", id)) {
		}
	}

	public class ProfileLoadException : FunctionLibraryException {
		public ProfileLoadException(Guid id) : base(string.Format("The profile {0} is loaded.", id)) {
		}
	}
}
