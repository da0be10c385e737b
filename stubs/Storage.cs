// Stand-in for the host's storage service (Ixtelin.Storage). The local storage and the "cloud" are
// both folders under one root: the IXTELIN_STORAGE_ROOT environment variable, or Ixtelin/Storage in
// the user's local application data. Each setting is one file, named by its key, holding its value.
using System;
using System.IO;
using System.Runtime.Serialization;
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage
{
	public enum Storage_UserPreference { AllUsers, UserOnly, UserShared, UserWide, UserSpecific }
	public enum Storage_Project { ProjectNone, Synapse10, IxtelinWoWSync }
	public enum Storage_LoadPreference { LoadLocal, MachineSharedUser, NoBackup, AllowFromDefaultBackup }
	public enum Storage_SavePreference { SaveToGlobal, SaveNowhere, MachineSharedUser, AllowBackup, NoBackup }

	public class StorageSpecification
	{
		public const string RootVariable = "IXTELIN_STORAGE_ROOT";

		public Storage_UserPreference UserPreference { get; set; }
		public Storage_Project Project { get; set; }
		public string ProjectFolder { get; set; }
		public Storage_LoadPreference LoadPreference { get; set; }
		public Storage_SavePreference SavePreference { get; set; }

		/// <summary>
		/// root/Project/ProjectFolder, where a \ in ProjectFolder is a subfolder.
		/// </summary>
		public string FolderName
		{
			get
			{
				string root = Environment.GetEnvironmentVariable(RootVariable);
				if (string.IsNullOrEmpty(root))
				{
					root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixtelin", "Storage");
				}
				return Path.Combine(root, Project.ToString(), ProjectFolder.Replace('\\', Path.DirectorySeparatorChar));
			}
		}
	}

	public class IxtelinUser
	{
	}

	public delegate void LoginComplete(IxtelinUser currentUser);
	public delegate void LogoutBegin(IxtelinUser currentUser);
	public delegate void LogoutComplete();

	public class MainStorage
	{
		public static MainStorage Instance
		{
			get { return Singleton<MainStorage>.Instance; }
		}

		public IxtelinUser CurrentUser { get; private set; }

		public event LoginComplete LoginComplete;
		public event LogoutBegin LogoutBegin;
		public event LogoutComplete LogoutComplete;

		/// <summary>
		/// The host's sign-in: sets CurrentUser, then raises LoginComplete.
		/// </summary>
		public void Login(IxtelinUser user)
		{
			CurrentUser = user;
			LoginComplete?.Invoke(user);
		}

		/// <summary>
		/// The host's sign-out: raises LogoutBegin, clears CurrentUser, then raises LogoutComplete.
		/// </summary>
		public void Logout()
		{
			LogoutBegin?.Invoke(CurrentUser);
			CurrentUser = null;
			LogoutComplete?.Invoke();
		}

		/// <summary>
		/// A setting with no file reads as the type's default.
		/// </summary>
		public void ReadSetting<T>(StorageSpecification spec, string key, out T value)
		{
			string path = Path.Combine(spec.FolderName, key);
			value = File.Exists(path) ? (T)Convert.ChangeType(File.ReadAllText(path).TrimEnd('\r', '\n'), typeof(T)) : default(T);
		}

		public void WriteSetting<T>(StorageSpecification spec, string key, T value)
		{
			Directory.CreateDirectory(spec.FolderName);
			File.WriteAllText(Path.Combine(spec.FolderName, key), Convert.ToString(value));
		}
	}

	/// <summary>
	/// An object kept in storage as a file in its specification's folder, written with
	/// DataContractSerializer. One save or load at a time, as the host's storage service does it:
	/// under Mono a write that meets an open reader fails and leaves the file empty.
	/// </summary>
	[DataContract]
	public class IxtelinStorable
	{
		private static readonly object fileLock = new object();

		public void SaveStorage(StorageSpecification spec, string settingName)
		{
			Directory.CreateDirectory(spec.FolderName);
			lock (fileLock)
			{
				using (FileStream stream = File.Create(Path.Combine(spec.FolderName, settingName)))
				{
					new DataContractSerializer(GetType()).WriteObject(stream, this);
				}
			}
		}

		/// <summary>
		/// Null when nothing is saved under that name.
		/// </summary>
		public static object LoadObject(Type type, StorageSpecification spec, string settingName)
		{
			string path = Path.Combine(spec.FolderName, settingName);
			lock (fileLock)
			{
				if (!File.Exists(path))
				{
					return null;
				}
				using (FileStream stream = File.OpenRead(path))
				{
					return new DataContractSerializer(type).ReadObject(stream);
				}
			}
		}
	}
}
