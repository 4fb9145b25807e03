using System;
using System.Collections.Generic;
using Agilent.B1500.Security;

namespace Agilent.B1500.Workspace.ServiceInterface {
	/// <summary>
	/// Identity, description and access list of one workspace. It is written as part of
	/// WorkspaceModule's XML image, so every public read/write property is saved with it.
	/// </summary>
	[Serializable]
	public class WorkspaceInfo {
		public WorkspaceInfo() {
		}

		public WorkspaceInfo(Guid moduleId, WindowsAccount creator) {
			this.moduleId = moduleId;
			this.creator = creator;
		}

		public Guid ModuleId {
			get {
				return moduleId;
			}
			set {
				moduleId = value;
			}
		}

		public WindowsAccount Creator {
			get {
				return creator;
			}
			set {
				creator = value;
			}
		}

		public string Name {
			get {
				return name;
			}
			set {
				name = value;
			}
		}

		public string Description {
			get {
				return description;
			}
			set {
				description = value;
			}
		}

		public string Password {
			get {
				return password;
			}
			set {
				password = value;
			}
		}

		/// <summary>
		/// When on, only the creator and the members may use the workspace.
		/// </summary>
		public bool AccessControl {
			get {
				return accessControl;
			}
			set {
				accessControl = value;
			}
		}

		public List<WindowsAccount> Members {
			get {
				return members;
			}
		}

		public void AddMember(WindowsAccount account) {
			members.Add(account);
		}

		/// <summary>
		/// The copy has a member list of its own.
		/// </summary>
		public WorkspaceInfo Copy() {
			WorkspaceInfo info = (WorkspaceInfo) MemberwiseClone();
			info.members = new List<WindowsAccount>(members);
			return info;
		}

		private Guid moduleId;
		private WindowsAccount creator;
		private string name;
		private string description;
		private string password;
		private bool accessControl;
		private List<WindowsAccount> members = new List<WindowsAccount>();
	}
}
