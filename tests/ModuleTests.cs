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
			using (Sandbox box = new Sandbox(false))
			{
				WoWSyncModule module = box.Start(false);
				Assert.True(Sandbox.Eventually(() => Directory.Exists(box.Settings)));
				Thread shutdown = new Thread(module.Shutdown);
				shutdown.Start();
				Assert.True(shutdown.Join(10000), "Shutdown did not join the module thread");
				box.Module = null;
			}
		}

		[Fact]
		public void TheOrbweaverAddOnIsInstalledAndInstalledAgainAfterDeletion()
		{
			using (Sandbox box = new Sandbox())
			{
				box.AddUpdate("Orbweaver WoW AddOn", Storage_Project.ProjectNone, "IxtelinOrbweaver");
				box.Start();
				string addOn = Path.Combine(box.AddOns, "IxtelinOrbweaver");
				Assert.True(Sandbox.Eventually(() => File.Exists(Path.Combine(addOn, "IxtelinOrbweaver.toc"))), "not installed");
				Directory.Delete(addOn, true);
				Assert.True(Sandbox.Eventually(() => File.Exists(Path.Combine(addOn, "IxtelinOrbweaver.toc"))), "not installed again");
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
				// The check replaces the watchers after the upload.
				Thread.Sleep(1000);
				File.Delete(local);
				Assert.True(Sandbox.Eventually(() => "naga = 1" == Sandbox.Read(local)), "not written back");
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
