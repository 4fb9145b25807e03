/*
 * Wraps one private profile held by ProfileManager as a disposable workspace handle and turns
 * profile-layer exceptions into workspace exceptions. The constructors either create a new profile
 * of the requested kind or load an existing one by id, and both store the id through initClass.
 * Instance members check the disposed flag first, then forward to static counterparts that take an
 * id, so the statics also work without an open handle. Disposing unloads the profile, and Remove
 * keeps the id, disposes, then deletes the profile.
 */
using System;
using Agilent.B1500.Library;
using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.Workspace.ServiceInterface;

namespace Agilent.B1500.Workspace {
	public class Workspace : IDisposable {
		public Workspace() : this(WorkspaceType.LocalAccess) {
		}

		private System.Guid profileId = System.Guid.Empty;
		private bool disposed;

		public Workspace(WorkspaceType type) {
			try {
				// Each handled case overwrites this value; an unhandled WorkspaceType throws
				// InvalidOperationException before any profile is created.
				PrivateProfileType profileType = PrivateProfileType.WorkspaceProfile;
				switch (type) {
					case WorkspaceType.LocalAccess:
						profileType = PrivateProfileType.WorkspaceProfile;
						break;
					case WorkspaceType.Archived:
						profileType = PrivateProfileType.ArchivedWorkspaceProfile;
						break;
					default:
						throw new InvalidOperationException();
				}
				initClass(ProfileManager.CreatePrivateProfile(profileType));
			}
			catch(ProfileLoadException e) {
				throw new WorkspaceLoadException(e);
			}
		}

		public Workspace(Guid moduleId) {
			try {
				initClass(ProfileManager.LoadPrivateProfile(moduleId));
			}
			catch(ProfileNotFoundException e) {
				throw new WorkspaceNotFoundException(e);
			}
			catch(ProfileLoadException e) {
				throw new WorkspaceLoadException(e);
			}
		}

		private void initClass(Guid profileId) {
			this.profileId = profileId;
			disposed = false;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only the explicit Dispose path unloads the profile, while a call with disposing false
		/// just marks the instance disposed. If unloading throws, disposed stays false, so a later
		/// Dispose tries again.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if( !disposed ) {
				if( disposing ) {
					try {
						ProfileManager.UnloadPrivateProfile(profileId);
					}
					catch(ProfileLoadException e) {
						throw new WorkspaceLoadException(e);
					}
				}
				disposed = true;
			}
		}

		private void verifyInstance() {
			if( disposed ) {
				throw new ObjectDisposedException(ToString());
			}
		}

		public Guid ModuleId {
			get {
				verifyInstance();
				return profileId;
			}
		}

		static public Guid[] Workspaces {
			get {
				try {
					return ProfileManager.GetPrivateProfileIds();
				}
				catch(FunctionLibraryException e) {
					throw new WorkspaceManagementException(e);
				}
			}
		}

		public void Close() {
			Dispose();
		}

		/// <summary>
		/// The profile is unloaded before it is removed by id; calling this on a disposed instance
		/// throws ObjectDisposedException.
		/// </summary>
		public void Remove() {
			verifyInstance();
			Guid profileId = this.profileId;
			Dispose();
			Remove(profileId);
		}

		static public void Remove(Guid moduleId) {
			try {
				ProfileManager.RemovePrivateProfile(moduleId);
			}
			catch(FunctionLibraryException e) {
				throw new WorkspaceManagementException(e);
			}
		}

		/// <summary>
		/// Returns the id of the new profile produced by the copy.
		/// </summary>
		static public Guid Copy(Guid moduleId) {
			try {
				return ProfileManager.CopyPrivateProfile(moduleId);
			}
			catch(ProfileNotFoundException e) {
				throw new WorkspaceNotFoundException(e);
			}
			catch(FunctionLibraryException e) {
				throw new WorkspaceManagementException(e);
			}
		}

		public void SaveInfo(byte[] data) {
			verifyInstance();
			SaveInfo(profileId, data);
		}

		/// <summary>
		/// The ProfileNotFoundException handler is listed first, so a missing profile is matched
		/// there and surfaces as WorkspaceNotFoundException rather than
		/// WorkspaceManagementException.
		/// </summary>
		static public void SaveInfo(Guid moduleId, byte[] data) {
			try {
				ProfileManager.SaveInfo(moduleId, data);
			}
			catch(ProfileNotFoundException e) {
				throw new WorkspaceNotFoundException(e);
			}
			catch(FunctionLibraryException e) {
				throw new WorkspaceManagementException(e);
			}
		}

		public byte[] LoadInfo() {
			verifyInstance();
			return LoadInfo(profileId);
		}

		static public byte[] LoadInfo(Guid moduleId) {
			try {
				return ProfileManager.LoadInfo(moduleId);
			}
			catch(ProfileNotFoundException e) {
				throw new WorkspaceNotFoundException(e);
			}
			catch(FunctionLibraryException e) {
				throw new WorkspaceManagementException(e);
			}
		}
	}
}
