using System.IO;
using System.Threading;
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
	}
}
