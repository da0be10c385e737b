using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Ionic.Zip;
using Ixtelin.Emily.UISDK;
using Ixtelin.Storage;
using Ixtelin.WoWAddOnSyncing;
using Ixtelin.WoWAddOnSyncing.Properties;
using Xunit;

namespace Ixtelin.WoWAddOnSyncing.Tests
{
	// The storage root, MainStorage, the work list and the chosen device are static: one collection.
	[CollectionDefinition("module", DisableParallelization = true)]
	public class ModuleCollection
	{
	}

	class HostController : IModuleController
	{
	}

	/// <summary>
	/// A temporary game folder and storage root, with the four Orbweaver settings files, and the
	/// module started and signed in as the host does it.
	/// </summary>
	sealed class Sandbox : IDisposable
	{
		public const string Account = "ACCT";
		public readonly string Root = Path.Combine(Path.GetTempPath(), "wowsync-" + Guid.NewGuid().ToString("N"));
		public WoWSyncModule Module;

		public string Game { get { return Path.Combine(Root, "game"); } }
		public string SavedVariables { get { return Path.Combine(Game, WoWUtilities.kWoWAccountSubPath, Account, "SavedVariables"); } }
		public string AddOns { get { return Path.Combine(Game, @"Interface\AddOns\"); } }
		public string Settings { get { return WoWSyncAddOnOrbweaver.WoWSyncSpec.FolderName; } }

		public Sandbox(bool withSettings = true)
		{
			Environment.SetEnvironmentVariable(StorageSpecification.RootVariable, Path.Combine(Root, "store"));
			Directory.CreateDirectory(SavedVariables);
			Directory.CreateDirectory(AddOns);
			if (withSettings)
			{
				Set(Resources.kWoWInstallationLocation, Game);
				Set(Resources.kShouldSaveWoWOrbweaverAddOnSettings, "1");
				Set(Resources.kAllowWoWOrbweaverAddOnUpdates, "1");
				Set(Resources.kAccounts, Account);
			}
		}

		public void Set(string key, string value, string folder = null)
		{
			folder = folder ?? Settings;
			Directory.CreateDirectory(folder);
			Retry(() => File.WriteAllText(Path.Combine(folder, key), value));
		}

		public string Saved(string name)
		{
			return Path.Combine(SavedVariables, name);
		}

		/// <summary>
		/// Lets the module write while it reads: under Mono a write that meets an open reader fails
		/// and leaves the file empty.
		/// </summary>
		public static string Read(string path)
		{
			if (!File.Exists(path))
			{
				return null;
			}
			using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
			{
				return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// A zip holding addOn/addOn.toc in the ProductUpdates folder of the project, registered
		/// under name in the work list.
		/// </summary>
		public void AddUpdate(string name, Storage_Project project, string addOn)
		{
			string folder = new StorageSpecification { Project = project, ProjectFolder = "ProductUpdates" }.FolderName;
			Directory.CreateDirectory(folder);
			using (ZipFile zip = new ZipFile())
			{
				zip.AddEntry(addOn + "/" + addOn + ".toc", "## Title: " + addOn);
				zip.Save(Path.Combine(folder, addOn + ".zip"));
			}
			UpdaterWorkList.Current.Add(new IxtelinUpdate { Name = name, FileName = addOn + ".zip" });
		}

		/// <summary>
		/// Signs in before Init: a sign-in while the module thread sets up its watcher is lost.
		/// </summary>
		public WoWSyncModule Start(bool login = true)
		{
			if (login)
			{
				MainStorage.Instance.Login(new IxtelinUser());
			}
			Module = new WoWSyncModule();
			Module.Init(new HostController(), new ModuleInfo { DLLLoadPath = typeof(WoWSyncModule).Assembly.Location });
			return Module;
		}

		/// <summary>
		/// Waits for the module's settings check to end: no check is pending and the settings
		/// folder watcher, off during a check, is on again.
		/// </summary>
		public void AfterCheck()
		{
			PropertyInfo pending = typeof(WoWSyncModule).GetProperty("checkUserSettingsChange", BindingFlags.NonPublic | BindingFlags.Instance);
			FieldInfo watcher = typeof(WoWSyncModule).GetField("userSettingsWatcher", BindingFlags.NonPublic | BindingFlags.Instance);
			Assert.True(Eventually(() => !(bool)pending.GetValue(Module) && ((FileSystemWatcher)watcher.GetValue(Module)).EnableRaisingEvents), "the check did not end");
		}

		/// <summary>
		/// Does act again while the module holds the file open (Mono keeps Windows' sharing rules).
		/// </summary>
		public static void Retry(Action act)
		{
			Assert.True(Eventually(() => { act(); return true; }), "the file stayed in use");
		}

		/// <summary>
		/// Makes a change until its outcome shows, up to five times: a change made while the module
		/// syncs the same folder is lost.
		/// </summary>
		public static bool Until(Action change, Func<bool> outcome)
		{
			for (int i = 0; i < 5; i++)
			{
				Retry(change);
				if (Eventually(outcome, 3000))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Deletes a file; when an earlier deletion was lost, writes the file back first.
		/// </summary>
		public static void Delete(string path, string text)
		{
			if (!File.Exists(path))
			{
				File.WriteAllText(path, text);
				Thread.Sleep(500);
			}
			File.Delete(path);
		}

		public static bool Eventually(Func<bool> condition, int milliseconds = 15000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (!Try(condition))
			{
				if (DateTime.Now > end)
				{
					return false;
				}
				Thread.Sleep(50);
			}
			return true;
		}

		static bool Try(Func<bool> condition)
		{
			try
			{
				return condition();
			}
			catch (Exception)
			{
				// A storage file read while the module writes it.
				return false;
			}
		}

		public void Dispose()
		{
			if (null != MainStorage.Instance.CurrentUser)
			{
				// A check still running at logout could start a sync again after it.
				if (null != Module)
				{
					AfterCheck();
				}
				MainStorage.Instance.Logout();
			}
			if (null != Module)
			{
				Module.Shutdown();
			}
			try
			{
				Directory.Delete(Root, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
