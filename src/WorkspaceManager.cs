/*
 * Keeps at most one open workspace module plus an in-memory catalog of WorkspaceInfo entries built
 * from the stored profiles. It serves catalog queries and create, open, copy, remove, rename and
 * close requests. initWorkspaceCatalog builds the catalog lazily on first use, and only
 * RefreshWorkspaceCatalog rebuilds it; changing operations save the module first and then update
 * its catalog entry. Modules created for a single operation are disposed in finally blocks, while
 * currentWorkspace lives until CloseCurrentWorkspace. State changes are reported through
 * WorkspaceStateEvent, and exceptions thrown by its handlers are swallowed.
 */
using System;
using System.Collections;
using System.Security.Principal;
using Agilent.B1500.Library;
using Agilent.B1500.Library.ServiceInterface;
using Agilent.B1500.Security;
using Agilent.B1500.Workspace.ServiceInterface;
using System.Threading;

namespace Agilent.B1500.Workspace {
	public class WorkspaceManager : MarshalByRefObject, IWorkspaceManagement {
		static WorkspaceManager() {
			instance = null;
		}
		static private WorkspaceManager instance;
		static private object syncRoot = new object();

		/// <summary>
		/// Creates the shared instance lazily under syncRoot. The constructor is public, so other
		/// instances can still be made, each with its own catalog and current workspace.
		/// </summary>
		static public WorkspaceManager Instance {
			get {
				lock( syncRoot ) {
					if( instance == null ) {
						instance = new WorkspaceManager();
					}
					return instance;
				}
			}
		}

		public event WorkspaceStateEventHandler WorkspaceStateEvent;
		
		public WorkspaceManager() {
			// These wait handles start unsignalled and are only exposed by properties; nothing in
			// this class sets or waits on them.
			displayRequested = new AutoResetEvent(false);
			destroyRequested = new AutoResetEvent(false);
			workspaceReady = new ManualResetEvent(false);
			currentWorkspace = null;
			workspaceCatalog = null;
			transporter = new WorkspaceTransporter();
			WorkspaceStateEvent = null;
		}

		public AutoResetEvent DisplayWorkspaceRequested {
			get {
				return displayRequested;
			}
		}

		public AutoResetEvent DestroyWorkspaceRequested {
			get {
				return destroyRequested;
			}
		}

		public ManualResetEvent WorkspaceReady {
			get {
				return workspaceReady;
			}
		}

		/// <summary>
		/// Returns the open module's Information object itself, without Copy, or null when nothing
		/// is open.
		/// </summary>
		public WorkspaceInfo CurrentWorkspace {
			get {
				if( currentWorkspace != null ) {
					return currentWorkspace.Information;
				}
				return null;
			}
		}

		public IWorkspaceTransportation Transportation {
			get {
				return transporter;
			}
		}

		public string GetPrivateProfilePath(Guid id) {
			return ProfileManager.GetPrivateProfilePath(id);
		}

		/// <summary>
		/// Each entry is passed through Copy. WorkspaceInfoCollection.Add skips items already
		/// present by Equals, so equal entries appear once.
		/// </summary>
		public WorkspaceInfo[] GetWorkspaceCatalog() {
			initWorkspaceCatalog();
			WorkspaceInfoCollection targetWorkspaces = new WorkspaceInfoCollection();
			WorkspaceInfoCollection workspaces = workspaceCatalog.GetWorkspaceInfos();
			foreach( WorkspaceInfo info in workspaces ) {
				targetWorkspaces.Add(info.Copy());
			}
			WorkspaceInfo[] catalog = new WorkspaceInfo[targetWorkspaces.Count];
			targetWorkspaces.CopyTo(catalog);
			return catalog;
		}

		/// <summary>
		/// Returns an empty array when Certification has no current account; otherwise it returns
		/// only entries whose Creator equals that account.
		/// </summary>
		public WorkspaceInfo[] GetOwnerWorkspaceCatalog() {
			initWorkspaceCatalog();
			WorkspaceInfoCollection targetWorkspaces = new WorkspaceInfoCollection();
			if( Certification.CurrentAccount != null ) {
				WorkspaceInfoCollection workspaces = workspaceCatalog.GetWorkspaceInfos();
				foreach( WorkspaceInfo info in workspaces ) {
					if( checkOwnership(info) ) {
						targetWorkspaces.Add(info.Copy());
					}
				}
			}
			WorkspaceInfo[] catalog = new WorkspaceInfo[targetWorkspaces.Count];
			targetWorkspaces.CopyTo(catalog);
			return catalog;
		}

		/// <summary>
		/// Complements the owner view: for the current account it keeps entries created by someone
		/// else or by nobody, where access control is off or the account is among Members.
		/// </summary>
		public WorkspaceInfo[] GetSharedWorkspaceCatalog() {
			initWorkspaceCatalog();
			WorkspaceInfoCollection targetWorkspaces = new WorkspaceInfoCollection();
			if( Certification.CurrentAccount != null ) {
				WorkspaceInfoCollection workspaces = workspaceCatalog.GetWorkspaceInfos();
				foreach( WorkspaceInfo info in workspaces ) {
					if( checkMembership(info) ) {
						targetWorkspaces.Add(info.Copy());
					}
				}
			}
			WorkspaceInfo[] catalog = new WorkspaceInfo[targetWorkspaces.Count];
			targetWorkspaces.CopyTo(catalog);
			return catalog;
		}

		public void RefreshWorkspaceCatalog() {
			workspaceCatalog = null;
			initWorkspaceCatalog();
		}

		private bool checkOwnership(WorkspaceInfo info) {
			bool membership = false;
			if( info != null ) {
				WindowsAccount account = Certification.CurrentAccount;
				if( account != null && info.Creator != null ) {
					membership = info.Creator.Equals(account);
				}
			}
			return membership;
		}

		/// <summary>
		/// With access control on, the loop stops at the first matching member; an empty Members
		/// list leaves the result false.
		/// </summary>
		private bool checkMembership(WorkspaceInfo info) {
			bool membership = false;
			if( info != null ) {
				WindowsAccount account = Certification.CurrentAccount;
				if( account != null ) {
					if( info.Creator == null || !info.Creator.Equals(account) ) {
						if( info.AccessControl ) {
							foreach( WindowsAccount member in info.Members ) {
								membership = member.Equals(account);
								if( membership ) {
									break;
								}
							}
						}
						else {
							membership = true;
						}
					}
				}
			}
			return membership;
		}

		/// <summary>
		/// A null argument is accepted silently. Trimming is applied to the result of Copy, so only
		/// the conflict check affects the caller.
		/// </summary>
		public void AssertNamingUniqueness(WorkspaceInfo workspaceInfo) {
			if(workspaceInfo == null) {
				return;
			}
			initWorkspaceCatalog();
			workspaceInfo = workspaceInfo.Copy();
			regulateWorkspaceName(workspaceInfo);
		}

		/// <summary>
		/// Reuses the open module when the ids match, so its in-memory information is the one
		/// updated; otherwise it loads a temporary module that the finally disposes. The catalog
		/// entry is replaced only after Save succeeds, and a null argument throws
		/// ArgumentNullException.
		/// </summary>
		public void ChangeWorkspaceInfo(WorkspaceInfo workspaceInfo) {
			if( workspaceInfo != null ) {
				initWorkspaceCatalog();
				workspaceInfo = workspaceInfo.Copy();
				regulateWorkspaceName(workspaceInfo);
				IWorkspaceModule module = null;
				if( currentWorkspace != null && currentWorkspace.Information.ModuleId == workspaceInfo.ModuleId ) {
					module = currentWorkspace;
				}
				else {
					module = createModuleInstance(workspaceInfo.ModuleId);
				}
				try {
					module.Information = workspaceInfo;
					module.Save();
					workspaceCatalog.SetCatalogEntry(module);
				}
				finally {
					if( module != currentWorkspace ) {
						disposeModule(module);
					}
				}
			}
			else {
				throw new ArgumentNullException();
			}
		}

		/// <summary>
		/// Trims the name and throws WorkspaceNameConflictException when another id with an equal
		/// Creator already has exactly that name. For example, " Lab " conflicts with an existing
		/// "Lab" of another id by the same creator, while the same name under a different creator
		/// is allowed. Null or empty names are left alone, and a whitespace-only name becomes empty
		/// without any check.
		/// </summary>
		private void regulateWorkspaceName(WorkspaceInfo workspaceInfo) {
			if( workspaceInfo != null ) {
				string workspaceName = workspaceInfo.Name;
				if( workspaceName != null && workspaceName.Length > 0 ) {
					workspaceName = workspaceName.Trim();
					if( workspaceName.Length > 0 ) {
						WorkspaceInfoCollection workspaces = workspaceCatalog.GetWorkspaceInfos();
						foreach( WorkspaceInfo info in workspaces ) {
							if( info.Name == workspaceName && info.ModuleId != workspaceInfo.ModuleId && object.Equals(info.Creator, workspaceInfo.Creator) ) {
								throw new WorkspaceNameConflictException();
							}
						}
					}
					workspaceInfo.Name = workspaceName;
				}
			}
		}

		public WorkspaceInfo CreateWorkspace() {
			return CreateWorkspace(WorkspaceType.LocalAccess);
		}

		/// <summary>
		/// Any open workspace causes TooManyWorkspacesException. The inner catch deletes the new
		/// profile when Save or a later step fails, and the outer catch disposes the module on
		/// every failure, including a failed CreateWorkspace.
		/// </summary>
		public WorkspaceInfo CreateWorkspace(WorkspaceType type) {
			WorkspaceInfo targetInfo = null;
			if( currentWorkspace == null ) {
				initWorkspaceCatalog();
				IWorkspaceModule module = new WorkspaceModule();
				try {
					module.CreateWorkspace(type);
					try {
						module.Save();
						// currentWorkspace is set before the catalog add. If the add or a later
						// step throws, it is cleared before the module is removed and disposed.
						currentWorkspace = module;
						targetInfo = module.Information;
						workspaceCatalog.AddCatalogEntry(module);
						// invokeWorkspaceStateEvent swallows handler exceptions, so a failing
						// handler cannot trigger the rollback in the catch.
						invokeWorkspaceStateEvent(new WorkspaceStateEventArgs(WorkspaceState.Opened, targetInfo.Copy()));
					}
					catch {
						currentWorkspace = null;
						module.Remove();
						throw;
					}
				}
				catch {
					disposeModule(module);
					throw;
				}
			}
			else {
				throw new TooManyWorkspacesException();
			}
			return targetInfo.Copy();
		}

		/// <summary>
		/// Opening the id that is already open returns a copy of its information without reopening;
		/// any other id while one is open throws. A module that fails to open is disposed and never
		/// becomes current.
		/// </summary>
		public WorkspaceInfo OpenWorkspace(Guid workspaceModuleId) {
			WorkspaceInfo targetInfo = null;
			if( currentWorkspace == null ) {
				initWorkspaceCatalog();
				IWorkspaceModule module = createModuleInstance(workspaceModuleId);
				try {
					module.OpenWorkspace();
					currentWorkspace = module;
					targetInfo = module.Information;
					invokeWorkspaceStateEvent(new WorkspaceStateEventArgs(WorkspaceState.Opened, targetInfo.Copy()));
				}
				catch {
					disposeModule(module);
					throw;
				}
			}
			else if( currentWorkspace.Information.ModuleId == workspaceModuleId ) {
				targetInfo = currentWorkspace.Information;
			}
			else {
				throw new TooManyWorkspacesException();
			}
			return targetInfo.Copy();
		}

		/// <summary>
		/// Refuses the open workspace. A WorkspaceNotFoundException from loading or removing is
		/// swallowed, so an unknown id causes no error, and the catalog entry is then left as is.
		/// </summary>
		public void RemoveWorkspace(Guid workspaceModuleId) {
			if( currentWorkspace == null || currentWorkspace.Information.ModuleId != workspaceModuleId ) {
				initWorkspaceCatalog();
				try {
					IWorkspaceModule module = createModuleInstance(workspaceModuleId);
					try {
						module.Remove();
					}
					finally {
						disposeModule(module);
					}
					workspaceCatalog.RemoveCatalogEntry(workspaceModuleId);
				}
				catch(WorkspaceNotFoundException) {
				}
			}
			else {
				throw new WorkspaceInUseException();
			}
		}

		/// <summary>
		/// The source must be in the catalog, or GetWorkspaceInfo throws
		/// WorkspaceNotFoundException, and its module must report Authorized. The copy gets a new
		/// WorkspaceInfo created by the current account that carries over name, description,
		/// password, access control and members.
		/// </summary>
		public WorkspaceInfo CopyWorkspace(Guid workspaceModuleId) {
			WorkspaceInfo targetInfo = null;
			if( currentWorkspace == null || currentWorkspace.Information.ModuleId != workspaceModuleId ) {
				initWorkspaceCatalog();
				WorkspaceInfo sourceInfo = workspaceCatalog.GetWorkspaceInfo(workspaceModuleId);
				IWorkspaceModule sourceModule = new WorkspaceModule(sourceInfo);
				try {
					if( sourceModule.Authorized ) {
						Guid profileId = Workspace.Copy(workspaceModuleId);
						IWorkspaceModule targetModule = null;
						try {
							targetInfo = new WorkspaceInfo(profileId, Certification.CurrentAccount);
							targetInfo.Name = sourceInfo.Name;
							targetInfo.Description = sourceInfo.Description;
							targetInfo.Password = sourceInfo.Password;
							targetInfo.AccessControl = sourceInfo.AccessControl;
							foreach( WindowsAccount member in sourceInfo.Members ) {
								targetInfo.AddMember(member);
							}
							targetModule = new WorkspaceModule(targetInfo);
							targetModule.Save();
							targetInfo = targetModule.Information;
							workspaceCatalog.AddCatalogEntry(targetModule);
						}
						catch {
							if( targetModule != null ) {
								targetModule.Remove();
							}
							else {
								Workspace.Remove(profileId);
							}
							throw;
						}
						finally {
							disposeModule(targetModule);
						}
					}
					else {
						throw new UnauthorizedAccessException();
					}
				}
				finally {
					disposeModule(sourceModule);
				}
			}
			else {
				throw new WorkspaceInUseException();
			}
			return targetInfo.Copy();
		}

		/// <summary>
		/// Closing and Closed events both receive copies of information captured before disposal;
		/// when nothing is open, no event is raised.
		/// </summary>
		public void CloseCurrentWorkspace() {
			if( currentWorkspace != null ) {
				WorkspaceInfo info = currentWorkspace.Information;
				invokeWorkspaceStateEvent(new WorkspaceStateEventArgs(WorkspaceState.Closing, info.Copy()));
				closeCurrentWorkspaceIndirectly();
				invokeWorkspaceStateEvent(new WorkspaceStateEventArgs(WorkspaceState.Closed, info.Copy()));
			}
		}

		/// <summary>
		/// BeginInvoke runs the disposal on a thread-pool thread while EndInvoke blocks this one.
		/// An exception from Dispose is rethrown by EndInvoke, and currentWorkspace then stays set.
		/// </summary>
		private void closeCurrentWorkspaceIndirectly() {
			disposeDelegate disposeModule = new disposeDelegate(this.disposeModule);
			IAsyncResult result = disposeModule.BeginInvoke(currentWorkspace, null, null);
			disposeModule.EndInvoke(result);
			currentWorkspace = null;
		}

		private delegate void disposeDelegate(IWorkspaceModule module);

		/// <summary>
		/// Builds the catalog only when none exists; RefreshWorkspaceCatalog sets it to null to
		/// force a rebuild.
		/// </summary>
		private void initWorkspaceCatalog() {
			if( workspaceCatalog == null ) {
				workspaceCatalog = new WorkspaceCatalog();
			}
		}

		/// <summary>
		/// Turns a null module into WorkspaceLoadException, unlike the catalog's helper, which
		/// passes null through.
		/// </summary>
		private IWorkspaceModule createModuleInstance(Guid moduleId) {
			IWorkspaceModule module = WorkspaceModule.CreateModuleInstance(moduleId);
			if( module == null ) {
				throw new WorkspaceLoadException();
			}
			return module;
		}

		private void disposeModule(IWorkspaceModule module) {
			if( module != null && module is IDisposable ) {
				((IDisposable)module).Dispose();
			}
		}

		/// <summary>
		/// Handlers receive a null sender. An exception in one handler is swallowed but also stops
		/// later handlers in the invocation list.
		/// </summary>
		private void invokeWorkspaceStateEvent(WorkspaceStateEventArgs args) {
			if( WorkspaceStateEvent != null ) {
				try {
					WorkspaceStateEvent(null, args);
				}
				catch {}
			}
		}

		private AutoResetEvent displayRequested;
		private AutoResetEvent destroyRequested;
		private ManualResetEvent workspaceReady;
		private IWorkspaceModule currentWorkspace;
		private WorkspaceCatalog workspaceCatalog;
		private WorkspaceTransporter transporter;

		/// <summary>
		/// Add and Insert skip items already present by Equals, and Add then returns the existing
		/// index. AddRange does not check for duplicates, and CopyTo needs an array at least Count
		/// long.
		/// </summary>
		class WorkspaceInfoCollection : CollectionBase {
			public WorkspaceInfoCollection() {
			}

			public virtual int Add(WorkspaceInfo info) {
				int index = IndexOf(info);
				if( index < 0 ) {
					index = List.Add(info);
				}
				return index;
			}

			public virtual void AddRange(WorkspaceInfoCollection infos) {
				InnerList.AddRange(infos);
			}

			public virtual void AddRange(WorkspaceInfo[] infos) {
				InnerList.AddRange(infos);
			}

			public virtual bool Contains(WorkspaceInfo info) {
				return List.Contains(info);
			}

			public virtual int IndexOf(WorkspaceInfo info) {
				return List.IndexOf(info);
			}

			public virtual void Insert(int index, WorkspaceInfo info) {
				if( !Contains(info) ) {
					List.Insert(index, info);
				}
			}

			public virtual void Remove(WorkspaceInfo info) {
				if( Contains(info) ) {
					List.Remove(info);
				}
			}

			public virtual WorkspaceInfo this[int index] {
				get {
					return (WorkspaceInfo) List[index];
				}
				set {
					List[index] = value;
				}
			}

			public virtual void CopyTo(WorkspaceInfo[] infos) {
				InnerList.CopyTo(infos);
			}
		}

		/// <summary>
		/// Maps module id to WorkspaceInfo and is filled from every stored profile when
		/// constructed.
		/// </summary>
		class WorkspaceCatalog {
			public WorkspaceCatalog() {
				initWorkspaceCatalog();
			}

			public int Count {
				get {
					return workspaceMap.Count;
				}
			}

			public WorkspaceInfo GetWorkspaceInfo(Guid workspaceId) {
				WorkspaceInfo info = null;
				if( workspaceMap.ContainsKey(workspaceId) ) {
					info = (WorkspaceInfo) workspaceMap[workspaceId];
				}
				else {
					throw new WorkspaceNotFoundException();
				}
				return info;
			}

			public WorkspaceInfoCollection GetWorkspaceInfos() {
				WorkspaceInfoCollection infos = new WorkspaceInfoCollection();
				foreach( DictionaryEntry entry in workspaceMap ) {
					infos.Add((WorkspaceInfo) entry.Value);
				}
				return infos;
			}

			/// <summary>
			/// Hashtable.Add throws ArgumentException when the id is already present, while
			/// SetCatalogEntry overwrites the entry.
			/// </summary>
			public void AddCatalogEntry(IWorkspaceModule wsModule) {
				if( wsModule != null ) {
					Guid workspaceId = wsModule.Information.ModuleId;
					workspaceMap.Add(workspaceId, wsModule.Information);
				}
				else {
					throw new ArgumentNullException();
				}
			}

			/// <summary>
			/// Removing an id that is absent does nothing.
			/// </summary>
			public void RemoveCatalogEntry(Guid workspaceId) {
				workspaceMap.Remove(workspaceId);
			}

			public void SetCatalogEntry(IWorkspaceModule wsModule) {
				if( wsModule != null ) {
					Guid workspaceId = wsModule.Information.ModuleId;
					workspaceMap[workspaceId] = wsModule.Information;
				}
				else {
					throw new ArgumentNullException();
				}
			}

			/// <summary>
			/// Skips profiles whose module is null or has null Information. Each module is disposed
			/// right after being read, but the map keeps its Information object. A failure to list
			/// profiles comes through Workspace.Workspaces as WorkspaceManagementException.
			/// </summary>
			private void initWorkspaceCatalog() {
				workspaceMap = new Hashtable();
				Guid[] profileIds = Workspace.Workspaces;
				IWorkspaceModule module;
				WorkspaceInfo info;
				foreach( Guid profileId in profileIds ) {
					module = createModuleInstance(profileId);
					try {
						if( module != null && module.Information != null ) {
							info = module.Information;
							workspaceMap.Add(profileId, info);
						}
					}
					finally {
						disposeModule(module);
					}
				}
			}

			private IWorkspaceModule createModuleInstance(Guid moduleId) {
				return WorkspaceModule.CreateModuleInstance(moduleId);
			}

			private void disposeModule(IWorkspaceModule module) {
				if( module != null && module is IDisposable ) {
					((IDisposable)module).Dispose();
				}
			}

			private Hashtable workspaceMap;
		}
	}
}
