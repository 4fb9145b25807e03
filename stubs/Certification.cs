// Stand-in for the application's sign-in service, which is not part of this library. It holds the
// account signed in now, process-wide; a test sets it to act as another account or as nobody.
using System;

namespace Agilent.B1500.Security {
	public static class Certification {
		static private WindowsAccount currentAccount = new WindowsAccount(Environment.UserDomainName, Environment.UserName);

		/// <summary>
		/// The operating-system account that runs the process until set; null when nobody is
		/// signed in.
		/// </summary>
		static public WindowsAccount CurrentAccount {
			get {
				return currentAccount;
			}
			set {
				currentAccount = value;
			}
		}
	}

	/// <summary>
	/// A domain and a user name; accounts with the same names, ignoring case, are equal.
	/// </summary>
	[Serializable]
	public class WindowsAccount {
		public WindowsAccount() {
		}

		public WindowsAccount(string domain, string userName) {
			Domain = domain;
			UserName = userName;
		}

		public string Domain {
			get;
			set;
		}

		public string UserName {
			get;
			set;
		}

		public override bool Equals(object obj) {
			WindowsAccount account = obj as WindowsAccount;
			return account != null
				&& string.Equals(Domain, account.Domain, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(UserName, account.UserName, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode() {
			return StringComparer.OrdinalIgnoreCase.GetHashCode(Domain ?? "") ^ StringComparer.OrdinalIgnoreCase.GetHashCode(UserName ?? "");
		}
	}
}
