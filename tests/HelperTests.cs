/*
 * Unit tests for the sync helpers, most of them inside a Sandbox that points the storage root at a
 * fresh temporary folder and lays out a game folder with one account. They cover the game-folder
 * lookups in WoWUtilities, byte reads and writes of WoWSyncFile, parsing, bumping and ordering of
 * WoWSyncVersion, the plain and zipped file storage with its ".ver" side file, and the two
 * settings maps kept in storage. The last theory checks the choice made between an account's
 * settings file and its cloud entry when WoWSyncAddOnOrbweaver is constructed. The "module"
 * collection keeps these tests from running alongside ModuleTests, since the storage root and
 * MainStorage are process-wide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ixtelin.Emily.Common;
using Ixtelin.WoWAddOnSyncing.Properties;
using Xunit;

namespace Ixtelin.WoWAddOnSyncing.Tests
{
	[Collection("module")]
	public class HelperTests
	{
		[Fact]
		public void UtilitiesFindTheGameFolders()
		{
			using (Sandbox box = new Sandbox())
			{
				// The account path is the game folder joined with kWoWAccountSubPath, found
				// through the installation location that Sandbox set to box.Game.
				Assert.Equal(Path.Combine(box.Game, WoWUtilities.kWoWAccountSubPath), WoWUtilities.GetWoWAccountPath());
				// A Naga folder under AddOns is enough for isWoWNagaAddOnInstalled; no Orbweaver
				// folder exists, so that check stays false.
				Directory.CreateDirectory(Path.Combine(box.AddOns, "Naga"));
				Assert.True(WoWUtilities.isWoWNagaAddOnInstalled);
				Assert.False(WoWUtilities.isWoWOrbweaverAddOnInstalled);
				// GetRelativePath drops the game-folder prefix: box.Game + "/x/y.lua" gives
				// "/x/y.lua". The storage keys in the later tests are built this way.
				Assert.Equal("/x/y.lua", WoWUtilities.GetRelativePath(box.Game + "/x/y.lua"));
				// Each byte becomes two uppercase hex digits with no separator: 0x1A, 0x2B gives
				// "1A2B".
				Assert.Equal("1A2B", WoWUtilities.HexDump(new byte[] { 0x1A, 0x2B }));
				Assert.False(WoWUtilities.isWoWRunning);
				// The test expects isWoWRunning to turn true once the installation location is the
				// folder of this process's own executable.
				box.Set(Resources.kWoWInstallationLocation, Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName));
				Assert.True(WoWUtilities.isWoWRunning);
				// An empty installation location gives not installed, not running, and an empty
				// add-on path rather than an exception.
				box.Set(Resources.kWoWInstallationLocation, "");
				Assert.False(WoWUtilities.isWoWInstalled);
				Assert.False(WoWUtilities.isWoWRunning);
				Assert.Equal("", WoWUtilities.GetWoWAddOnInstallPath());
			}
		}

		[Fact]
		public void AFileReadsAndWritesItsBytesAndAFailedReadKeepsThem()
		{
			using (Sandbox box = new Sandbox())
			{
				WoWSyncFile file = new WoWSyncFile(box.SavedVariables + "/", "f.lua") { data = new byte[] { 1, 2 } };
				Assert.True(file.writeData());
				file.data = null;
				Assert.True(file.readData());
				Assert.Equal(new byte[] { 1, 2 }, file.data);
				// A read of a file that does not exist returns false and keeps the bytes already
				// held.
				file.Name = "missing.lua";
				Assert.False(file.readData());
				Assert.Equal(new byte[] { 1, 2 }, file.data);
			}
		}

		[Fact]
		public void VersionsParseShortAndBadStrings()
		{
			// Missing parts and parts that do not parse become 0: in "x.7..3", both "x" and the
			// empty part between the dots give 0, so the result is 0.7.0.3.
			Assert.Equal("1.2.0.0", new WoWSyncVersion("1.2").ToString());
			Assert.Equal("0.7.0.3", new WoWSyncVersion("x.7..3").ToString());
		}

		/// <summary>
		/// bump adds one to the last part and carries into the part above when a part would pass
		/// 9999. For example, 1.2.9999.9999 becomes 1.3.0.0.
		/// </summary>
		[Theory]
		[InlineData("1.2.3.4", "1.2.3.5")]
		[InlineData("1.2.3.9999", "1.2.4.0")]
		[InlineData("1.2.9999.9999", "1.3.0.0")]
		[InlineData("1.9999.9999.9999", "2.0.0.0")]
		public void BumpCarriesAt9999(string before, string after)
		{
			WoWSyncVersion version = new WoWSyncVersion(before);
			version.bump();
			Assert.Equal(after, version.ToString());
		}

		[Fact]
		public void ComparisonOperatorsAgreeWithCompareAndNullRanksBelow()
		{
			string[] versions = { "1.2.3.4", "1.2.3.4", "1.2.4.0", "2.0.0.0", "1.10.0.0" };
			foreach (string l in versions)
			{
				foreach (string r in versions)
				{
					WoWSyncVersion a = new WoWSyncVersion(l), b = new WoWSyncVersion(r);
					int c = a.Compare(b);
					Assert.Equal(c < 0, a < b);
					Assert.Equal(c > 0, a > b);
					Assert.Equal(c <= 0, a <= b);
					Assert.Equal(c >= 0, a >= b);
					Assert.Equal(c == 0, a == b);
					Assert.Equal(c != 0, a != b);
					Assert.Equal(c == 0, a.Equals(b));
					Assert.True(c != 0 || a.GetHashCode() == b.GetHashCode());
				}
			}
			// A null right-hand side ranks below every version, even 0.0.0.0. Compare returns 1, >
			// is true and == is false, with no exception.
			WoWSyncVersion v = new WoWSyncVersion(0, 0, 0, 0);
			Assert.Equal(1, v.Compare(null));
			Assert.True(v > null);
			Assert.False(v == null);
		}

		[Fact]
		public void PlainAndZipStorageRoundTripAndWriteTheVersionAfterTheData()
		{
			using (Sandbox box = new Sandbox())
			{
				string local = box.Saved("a.lua");
				File.WriteAllText(local, "a = 1");
				foreach (WoWSyncFileStorageType type in new[] { WoWSyncFileStorageType.WoWFileStorageType_Plain, WoWSyncFileStorageType.WoWFileStorageType_Zip })
				{
					// The same local file is read with both storage types, and the type is set
					// before readData.
					WoWSyncFileStorage storage = new WoWSyncFileStorage(WoWUtilities.GetRelativePath(local)) { type = type };
					Assert.True(storage.readData());
					// The stored data starts with 0x1F 0x8B only for the Zip type, so data holds
					// the compressed form while Plain holds the raw text.
					Assert.Equal(type == WoWSyncFileStorageType.WoWFileStorageType_Zip, 0x1F == storage.data[0] && 0x8B == storage.data[1]);
					File.WriteAllText(local, "changed");
					storage.version = new WoWSyncVersion(1, 2, 3, 4);
					// writeData puts the read data back over "changed" and writes the version as
					// dotted text to the file's path plus ".ver".
					Assert.True(storage.writeData());
					Assert.Equal("a = 1", File.ReadAllText(local));
					Assert.Equal("1.2.3.4", File.ReadAllText(local + ".ver"));
					File.Delete(local);
					// writeData also recreates a local file that has been deleted.
					Assert.True(storage.writeData());
					Assert.Equal("a = 1", File.ReadAllText(local));
				}
				// A storage that never read anything fails to write and leaves no ".ver", so the
				// version file follows only a successful data write.
				WoWSyncFileStorage failing = new WoWSyncFileStorage(WoWUtilities.GetRelativePath(box.Saved("b.lua")));
				Assert.False(failing.writeData());
				Assert.False(File.Exists(box.Saved("b.lua.ver")));
			}
		}

		[Fact]
		public void GetCurrentVersionAndAFailedRead()
		{
			using (Sandbox box = new Sandbox())
			{
				WoWSyncFileStorage storage = new WoWSyncFileStorage(WoWUtilities.GetRelativePath(box.Saved("a.lua")));
				File.WriteAllText(box.Saved("a.lua.ver"), "3.0.0.0");
				// With no settings file, GetCurrentVersion is null even though a ".ver" exists.
				Assert.Null(storage.GetCurrentVersion());
				storage.data = new byte[] { 7 };
				Assert.False(storage.readData());
				Assert.Equal(new byte[] { 7 }, storage.data);
				Assert.Equal("0.0.0.1", storage.version.ToString());
				File.WriteAllText(box.Saved("a.lua"), "a = 1");
				Assert.Equal("3.0.0.0", storage.GetCurrentVersion().ToString());
				File.Delete(box.Saved("a.lua.ver"));
				Assert.Equal("0.0.0.0", storage.GetCurrentVersion().ToString());
				Assert.Equal("0.0.0.0", File.ReadAllText(box.Saved("a.lua.ver")));
			}
		}

		/// <summary>
		/// Keeps each formatted Debug line so the test can search what Dump wrote.
		/// </summary>
		class Recorder : ILogger
		{
			public List<string> Lines = new List<string>();

			public void Debug(string format, params object[] args)
			{
				Lines.Add(string.Format(format, args));
			}
		}

		[Fact]
		public void OrbweaverSettingsKeepTheirEntries()
		{
			using (new Sandbox())
			{
				OrbweaverSettings settings = new OrbweaverSettings();
				// An absent key reads as null here, while NagaSettings throws KeyNotFoundException
				// for one.
				Assert.Null(settings["missing"]);
				Assert.Throws<InvalidOperationException>(() => settings[""] = new WoWSyncFileStorage("/k.lua"));
				// Setting an entry saves at once: LoadLatest reads storage afresh and already sees
				// "k".
				settings["k"] = new WoWSyncFileStorage("/k.lua");
				Assert.Equal("/k.lua", OrbweaverSettings.LoadLatest()["k"].relativePath);
				Recorder recorder = new Recorder();
				settings.Dump(recorder);
				// Dump writes each entry as "key => relativePath".
				Assert.Contains("k => /k.lua", recorder.Lines);
				// SaveAs writes a copy under another name. Clearing "k" afterwards removes it only
				// from the default save, not from the copy.
				settings.SaveAs("other.xml");
				settings["k"] = null;
				Assert.Null(OrbweaverSettings.LoadLatest()["k"]);
				Assert.Equal("/k.lua", OrbweaverSettings.LoadLatest("other.xml")["k"].relativePath);
			}
		}

		[Fact]
		public void NagaSettingsKeepTheirEntries()
		{
			using (new Sandbox())
			{
				NagaSettings settings = new NagaSettings();
				Assert.Throws<KeyNotFoundException>(() => settings["missing"]);
				Assert.Throws<InvalidOperationException>(() => settings[""] = new WoWSyncFileStorage("/k.lua"));
				settings["k"] = new WoWSyncFileStorage("/k.lua");
				Assert.Equal("/k.lua", NagaSettings.LoadLatest()["k"].relativePath);
				// Setting null removes the entry; doing so for a key that is absent does not
				// throw.
				settings["k"] = null;
				Assert.Empty(NagaSettings.LoadLatest().SettingData);
				settings["missing"] = null;
			}
		}

		/// <summary>
		/// The sync's decisions at the start of watching, between the account's settings file and
		/// the cloud entry; null is a missing side.
		/// </summary>
		[Theory]
		[InlineData("local", "0.0.0.4", null, null, "local", "0.0.0.4", "local", "0.0.0.4")]
		[InlineData(null, null, "cloud", "0.0.0.3", "cloud", "0.0.0.3", "cloud", "0.0.0.3")]
		[InlineData("local", "0.0.0.5", "cloud", "0.0.0.2", "local", "0.0.0.5", "local", "0.0.0.5")]
		[InlineData("local", "0.0.0.2", "cloud", "0.0.0.5", "cloud", "0.0.0.5", "cloud", "0.0.0.5")]
		[InlineData("local", "0.0.0.2", "cloud", "0.0.0.2", "local", "0.0.0.2", "cloud", "0.0.0.2")]
		public void SyncAddonSettingTakesTheNewerSide(string local, string localVersion, string cloud, string cloudVersion,
			string localAfter, string localVersionAfter, string cloudAfter, string cloudVersionAfter)
		{
			using (Sandbox box = new Sandbox())
			{
				string path = box.Saved(Resources.kWoWOrbweaverAddOnSettingsFilenameNew);
				string key = WoWUtilities.GetRelativePath(path);
				if (null != local)
				{
					File.WriteAllText(path, local);
					File.WriteAllText(path + ".ver", localVersion);
				}
				if (null != cloud)
				{
					// The cloud side is an OrbweaverSettings entry under the key relative to the
					// game folder.
					new OrbweaverSettings()[key] = new WoWSyncFileStorage(key) { data = Encoding.UTF8.GetBytes(cloud), version = new WoWSyncVersion(cloudVersion) };
				}

				new WoWSyncAddOnOrbweaver(null, null);

				Assert.Equal(localAfter, Sandbox.Read(path));
				Assert.Equal(localVersionAfter, Sandbox.Read(path + ".ver"));
				WoWSyncFileStorage entry = OrbweaverSettings.LoadLatest()[key];
				Assert.Equal(cloudAfter, Encoding.UTF8.GetString(entry.data));
				Assert.Equal(cloudVersionAfter, entry.version.ToString());
			}
		}
	}
}
