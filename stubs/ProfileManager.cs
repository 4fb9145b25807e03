// Stand-in for the application's profile storage, which is not part of this library. Each private
// profile is a folder named by its id, kept apart by type, under the folder that the environment
// variable WORKSPACE_PROFILE_ROOT names, else one under the user's local application data.
using System;
using System.Collections.Generic;
using System.IO;
using Agilent.B1500.Library.ServiceInterface;

namespace Agilent.B1500.Library {
	public static class Profile {
		public const string InformationFileName = "profile.info";
		public const string DatabaseFileName = "profile.db";
	}

	public static class ProfileManager {
		static private readonly HashSet<Guid> loaded = new HashSet<Guid>();

		static private string Root {
			get {
				string root = Environment.GetEnvironmentVariable("WORKSPACE_PROFILE_ROOT");
				if( string.IsNullOrEmpty(root) ) {
					root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WorkspaceProfiles");
				}
				return root;
			}
		}

		static private string typeFolder(PrivateProfileType type) {
			return Path.Combine(Root, type.ToString());
		}

		static public Guid CreatePrivateProfile(PrivateProfileType type) {
			Guid id = Guid.NewGuid();
			string path = Path.Combine(typeFolder(type), id.ToString());
			Directory.CreateDirectory(path);
			File.WriteAllText(Path.Combine(path, Profile.DatabaseFileName), "");
			lock( loaded ) {
				loaded.Add(id);
			}
			return id;
		}

		static public Guid LoadPrivateProfile(Guid id) {
			GetPrivateProfilePath(id);
			lock( loaded ) {
				loaded.Add(id);
			}
			return id;
		}

		static public void UnloadPrivateProfile(Guid id) {
			lock( loaded ) {
				loaded.Remove(id);
			}
		}

		static public Guid[] GetPrivateProfileIds() {
			List<Guid> ids = new List<Guid>();
			foreach( PrivateProfileType type in Enum.GetValues(typeof(PrivateProfileType)) ) {
				string folder = typeFolder(type);
				if( Directory.Exists(folder) ) {
					foreach( string path in Directory.GetDirectories(folder) ) {
						ids.Add(new Guid(Path.GetFileName(path)));
					}
				}
			}
			return ids.ToArray();
		}

		static public void RemovePrivateProfile(Guid id) {
			string path = GetPrivateProfilePath(id);
			lock( loaded ) {
				if( loaded.Contains(id) ) {
					throw new ProfileLoadException(id);
				}
			}
			Directory.Delete(path, true);
		}

		static public Guid CopyPrivateProfile(Guid id) {
			string source = GetPrivateProfilePath(id);
			Guid copy = Guid.NewGuid();
			string target = Path.Combine(Path.GetDirectoryName(source), copy.ToString());
			Directory.CreateDirectory(target);
			foreach( string folder in Directory.GetDirectories(source, "*", SearchOption.AllDirectories) ) {
				Directory.CreateDirectory(target + folder.Substring(source.Length));
			}
			foreach( string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories) ) {
				File.Copy(file, target + file.Substring(source.Length));
			}
			return copy;
		}

		static public void SaveInfo(Guid id, byte[] data) {
			File.WriteAllBytes(Path.Combine(GetPrivateProfilePath(id), Profile.InformationFileName), data);
		}

		/// <summary>
		/// Null for a profile that has no information file yet.
		/// </summary>
		static public byte[] LoadInfo(Guid id) {
			string file = Path.Combine(GetPrivateProfilePath(id), Profile.InformationFileName);
			return File.Exists(file) ? File.ReadAllBytes(file) : null;
		}

		static public string GetPrivateProfilePath(Guid id) {
			foreach( PrivateProfileType type in Enum.GetValues(typeof(PrivateProfileType)) ) {
				string path = Path.Combine(typeFolder(type), id.ToString());
				if( Directory.Exists(path) ) {
					return path;
				}
			}
			throw new ProfileNotFoundException(id);
		}

		static public string GetCommonProfilePath() {
			return Directory.CreateDirectory(Path.Combine(Root, "Common")).FullName;
		}
	}
}
