// Stand-in for the application's profile database access, which is not part of this library. A
// profile database is a text file, one record a line; a folder without the file has no records.
using System;
using System.Collections.Generic;
using System.IO;

namespace Agilent.B1500.Library {
	public static class ProfilesStor {
		/// <summary>
		/// The running version, taken from the assembly's version.
		/// </summary>
		static public string GetWorkingProductVersion() {
			return typeof(ProfilesStor).Assembly.GetName().Version.ToString();
		}
	}

	/// <summary>
	/// Reads the database in a profile folder and writes it back when disposed.
	/// </summary>
	public class ProfileOperator : IDisposable {
		private readonly string file;
		internal readonly List<string> Records = new List<string>();

		public ProfileOperator(string path) {
			file = Path.Combine(path, Profile.DatabaseFileName);
			if( File.Exists(file) ) {
				Records.AddRange(File.ReadAllLines(file));
			}
		}

		public void Dispose() {
			File.WriteAllLines(file, Records);
		}
	}

	public static class ProfileConsolidator {
		/// <summary>
		/// Adds to 'to' each record of 'from' that 'to' lacks, asking 'continuing' before each
		/// record and stopping when it answers false.
		/// </summary>
		static public void Consolidate(ProfileOperator from, ProfileOperator to, Func<bool> continuing) {
			foreach( string record in from.Records ) {
				if( !continuing() ) {
					break;
				}
				if( !to.Records.Contains(record) ) {
					to.Records.Add(record);
				}
			}
		}
	}
}
