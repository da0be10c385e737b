// Stand-in for the host's SDK (Ixtelin.Emily.UISDK): what the host hands a module it loads.
namespace Ixtelin.Emily.UISDK
{
	public interface IModuleController
	{
	}

	public class ModuleInfo
	{
		public string DLLLoadPath { get; set; }
	}

	public abstract class ModuleBase
	{
		public abstract void Init(IModuleController controller, ModuleInfo moduleInfo);
		public abstract void Shutdown();
		public abstract void DeviceAdded(uint vid, uint pid, int handle);
		public abstract void DeviceRemoved(uint vid, uint pid, int handle);
	}
}
