/*
 * Tests that drive a WoWSyncModule as the host does it, through a Sandbox that signs in and calls
 * Init, then logs out and shuts the module down on Dispose. The module works on its own thread and
 * reacts to file changes. For that reason the assertions poll with Sandbox.Eventually, repeat
 * changes with Sandbox.Until, and call AfterCheck to wait for the settings check to end before the
 * next change. The tests cover the module thread, the active device written to the loader files,
 * when syncing starts and stops, and the upload and restore of settings for both add-ons. They
 * also cover add-on installs from registered updates.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Ixtelin.Storage;
using Ixtelin.WoWAddOnSyncing.Properties;
using Xunit;

namespace Ixtelin.WoWAddOnSyncing.Tests
{
	[Collection("module")]
	public class ModuleTests
	{
		[Fact]
		public void InitStartsTheThreadAndShutdownEndsIt()
		{
			// No settings files are written and no user signs in. The settings folder appearing
			// shows that Init's thread has run.
			using (Sandbox box = new Sandbox(false))
			{
				WoWSyncModule module = box.Start(false);
				Assert.True(Sandbox.Eventually(() => Directory.Exists(box.Settings)));
				// Shutdown runs on its own thread, so a hang fails the ten-second Join instead of
				// blocking the test. Module is cleared so that Dispose does not shut down a second
				// time.
				Thread shutdown = new Thread(module.Shutdown);
				shutdown.Start();
				Assert.True(shutdown.Join(10000), "Shutdown did not join the module thread");
				box.Module = null;
			}
		}

		[Fact]
		public void TheActiveKeypadIsWrittenIntoBothDeviceLoaderFiles()
		{
			using (Sandbox box = new Sandbox())
			{
				string loader = Path.Combine(box.AddOns, "IxtelinOrbweaver_Loader", Resources.kWowSyncOrbweaverDeviceLoader);
				string account = box.Saved(Resources.kWowSyncOrbweaverDeviceLoader);
				Directory.CreateDirectory(Path.GetDirectoryName(loader));
				File.WriteAllText(loader, "x = 1\nDeviceActive = 0\n");
				File.WriteAllText(account, "DeviceActive = 0\n");
				uint orbweaver = Convert.ToUInt32(Resources.kOrbweaverPid);
				uint tartarus = Convert.ToUInt32(Resources.kTartarusPid);
				// True only when both files set DeviceActive to the given value, and the loader
				// file keeps its "x = 1" line.
				Func<string, bool> both = device => "x = 1\nDeviceActive = " + device + "\n" == Sandbox.Read(loader) && "DeviceActive = " + device + "\n" == Sandbox.Read(account);

				WoWSyncModule module = box.Start();
				Assert.True(Sandbox.Eventually(() => both("1")), "Orbweaver at sign-in");
				// The check and a device event write the files without a lock.
				box.AfterCheck();
				module.DeviceAdded(0, tartarus, 0);
				// The kTartarusPid device alone gives 2. Adding kOrbweaverPid then gives 1, and
				// the unknown pid 99 leaves it at 1.
				Assert.True(Sandbox.Eventually(() => both("2")), "Tartarus alone");
				module.DeviceAdded(0, orbweaver, 0);
				module.DeviceAdded(0, 99, 0);
				Assert.True(Sandbox.Eventually(() => both("1")), "the Orbweaver wins");
				module.DeviceRemoved(0, orbweaver, 0);
				// This is asserted without waiting, so the removal has already rewritten both
				// files when DeviceRemoved returns. Removing the last device keeps 2.
				Assert.True(both("2"), "Tartarus left");
				module.DeviceRemoved(0, tartarus, 0);
				Assert.True(both("2"), "removing the last keeps the last value");
			}
		}

		/// <summary>
		/// The sync has stopped watching: a change to the settings file leaves its version as it was.
		/// </summary>
		static void AssertAChangeIsNotSynced(string local)
		{
			Sandbox.Retry(() => File.WriteAllText(local, "a = 2"));
			Thread.Sleep(1000);
			Assert.Equal("0.0.0.0", Sandbox.Read(local + ".ver"));
		}

		[Fact]
		public void TheCheckWaitsForAllFourSettingsFilesAndLogoutStopsTheSync()
		{
			using (Sandbox box = new Sandbox())
			{
				string allow = Path.Combine(box.Settings, Resources.kAllowWoWOrbweaverAddOnUpdates);
				// With one of the four settings files gone, the local file gets no ".ver" within a
				// second.
				File.Delete(allow);
				string local = box.Saved(Resources.kWoWOrbweaverAddOnSettingsFilenameNew);
				File.WriteAllText(local, "a = 1");
				box.Start();
				Thread.Sleep(1000);
				Assert.False(File.Exists(local + ".ver"), "synced with a settings file missing");
				// A change in the settings folder starts the check.
				File.WriteAllText(allow, "1");
				Assert.True(Sandbox.Eventually(() => File.Exists(local + ".ver")), "not synced");
				box.AfterCheck();
				// Logout is made only after the check ends, so the check cannot start a sync
				// again.
				MainStorage.Instance.Logout();
				AssertAChangeIsNotSynced(local);
			}
		}

		[Fact]
		public void WithNoAccountNamedTheSyncStopsWatching()
		{
			using (Sandbox box = new Sandbox())
			{
				string local = box.Saved(Resources.kWoWOrbweaverAddOnSettingsFilenameNew);
				File.WriteAllText(local, "a = 1");
				box.Start();
				Assert.True(Sandbox.Eventually(() => File.Exists(local + ".ver")), "not synced");
				box.AfterCheck();
				// An empty kAccounts stops the watching. The second AfterCheck waits for the check
				// started by that change.
				box.Set(Resources.kAccounts, "");
				Thread.Sleep(2000);
				box.AfterCheck();
				AssertAChangeIsNotSynced(local);
			}
		}

		[Fact]
		public void OrbweaverSettingsAreUploadedBumpedOnChangeAndRestoredWhenDeleted()
		{
			using (Sandbox box = new Sandbox())
			{
				string local = box.Saved(Resources.kWoWOrbweaverAddOnSettingsFilenameNew);
				File.WriteAllText(local, "a = 1");
				box.Start();
				string key = WoWUtilities.GetRelativePath(local);
				// The cloud entry must hold the given text with the same version as the local
				// ".ver", so upload and version stay in step.
				Func<string, bool> cloud = data => data == Encoding.UTF8.GetString(OrbweaverSettings.LoadLatest()[key].data) && OrbweaverSettings.LoadLatest()[key].version.ToString() == Sandbox.Read(local + ".ver");
				Assert.True(Sandbox.Eventually(() => cloud("a = 1")), "not uploaded");
				Assert.Equal("0.0.0.0", Sandbox.Read(local + ".ver"));
				box.AfterCheck();
				Assert.True(Sandbox.Until(() => File.WriteAllText(local, "a = 2"), () => cloud("a = 2")), "change not uploaded");
				Assert.NotEqual("0.0.0.0", Sandbox.Read(local + ".ver"));
				// Deleting the local file makes the module write the cloud copy back.
				Assert.True(Sandbox.Until(() => Sandbox.Delete(local, "a = 2"), () => "a = 2" == Sandbox.Read(local)), "not restored");
			}
		}

		[Fact]
		public void TheOrbweaverAddOnIsInstalledAndInstalledAgainAfterDeletion()
		{
			using (Sandbox box = new Sandbox())
			{
				// The update name is matched in the work list; here the zip sits under
				// ProjectNone, and the Naga update sits under IxtelinWoWSync.
				box.AddUpdate("Orbweaver WoW AddOn", Storage_Project.ProjectNone, "IxtelinOrbweaver");
				box.Start();
				string addOn = Path.Combine(box.AddOns, "IxtelinOrbweaver");
				string toc = Path.Combine(addOn, "IxtelinOrbweaver.toc");
				Assert.True(Sandbox.Eventually(() => File.Exists(toc)), "not installed");
				box.AfterCheck();
				// The folder is created before it is deleted, so each retry has something to
				// delete.
				Assert.True(Sandbox.Until(() => { Directory.CreateDirectory(addOn); Directory.Delete(addOn, true); }, () => File.Exists(toc)), "not installed again");
			}
		}

		[Fact]
		public void AnOldKeypadSettingsFileIsCopiedToTheNewName()
		{
			using (Sandbox box = new Sandbox())
			{
				File.WriteAllText(box.Saved(Resources.kWoWOrbweaverAddOnSettingsFilenameOld), "old = 1");
				box.Start();
				Assert.True(Sandbox.Eventually(() => "old = 1" == Sandbox.Read(box.Saved(Resources.kWoWOrbweaverAddOnSettingsFilenameNew))));
			}
		}

		static void NagaOn(Sandbox box)
		{
			// NagaOn writes Naga's switch and account into WoWSyncAddOnNaga's own storage folder,
			// not into the Orbweaver one.
			string folder = WoWSyncAddOnNaga.WoWSyncSpec.FolderName;
			box.Set(Resources.kShouldSaveWoWNagaAddOnSettings, "1", folder);
			box.Set(Resources.kAccounts, Sandbox.Account, folder);
		}

		[Fact]
		public void NagaSettingsAreUploadedAtSignInAndWrittenBackWhenDeleted()
		{
			using (Sandbox box = new Sandbox())
			{
				NagaOn(box);
				string local = box.Saved(Resources.kWoWNagaAddOnSettingsFilename);
				File.WriteAllText(local, "naga = 1");
				box.Start();
				string key = WoWUtilities.GetRelativePath(local);
				Assert.True(Sandbox.Eventually(() => "naga = 1" == Encoding.UTF8.GetString(NagaSettings.LoadLatest()[key].data)), "not uploaded");
				box.AfterCheck();
				Assert.True(Sandbox.Until(() => Sandbox.Delete(local, "naga = 1"), () => "naga = 1" == Sandbox.Read(local)), "not written back");
			}
		}

		[Fact]
		public void NagaSettingsCreatedAfterSignInAreUploaded()
		{
			using (Sandbox box = new Sandbox())
			{
				NagaOn(box);
				string local = box.Saved(Resources.kWoWNagaAddOnSettingsFilename);
				box.Start();
				string key = WoWUtilities.GetRelativePath(local);
				box.AfterCheck();
				// Until repeats the write, since a write made while the module syncs the same
				// folder can be lost.
				Assert.True(Sandbox.Until(() => File.WriteAllText(local, "naga = 1"), () => "naga = 1" == Encoding.UTF8.GetString(NagaSettings.LoadLatest()[key].data)), "not uploaded");
			}
		}

		[Fact]
		public void TheNagaAddOnIsInstalledFromItsUpdate()
		{
			using (Sandbox box = new Sandbox())
			{
				NagaOn(box);
				box.AddUpdate("Naga WoW AddOn", Storage_Project.IxtelinWoWSync, "Naga");
				box.Start();
				Assert.True(Sandbox.Eventually(() => File.Exists(Path.Combine(box.AddOns, "Naga", "Naga.toc"))));
			}
		}
	}
}
