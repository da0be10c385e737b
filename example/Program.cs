// The example host: plays the part of the peripheral-software host that loads the module. It reads
// one command a line from standard input and shuts the module down at the end of input.
using System;
using Ixtelin.Emily.UISDK;
using Ixtelin.Storage;
using Ixtelin.WoWAddOnSyncing;

namespace Ixtelin.WoWSyncHost
{
	class HostController : IModuleController
	{
	}

	static class Program
	{
		const string Usage = "Commands: login | logout | added <pid> | removed <pid> | update <name>;<zip file>[;<launch app>]";

		static void Main()
		{
			log4net.Config.BasicConfigurator.Configure();
			WoWSyncModule module = new WoWSyncModule();
			module.Init(new HostController(), new ModuleInfo { DLLLoadPath = typeof(WoWSyncModule).Assembly.Location });

			string line;
			while (null != (line = Console.ReadLine()))
			{
				string[] words = line.Trim().Split(new[] { ' ' }, 2);
				try
				{
					switch (words[0])
					{
						case "login": MainStorage.Instance.Login(new IxtelinUser()); break;
						case "logout": MainStorage.Instance.Logout(); break;
						case "added": module.DeviceAdded(0, Convert.ToUInt32(words[1]), 0); break;
						case "removed": module.DeviceRemoved(0, Convert.ToUInt32(words[1]), 0); break;
						case "update":
							string[] parts = words[1].Split(';');
							UpdaterWorkList.Current.Add(new IxtelinUpdate { Name = parts[0].Trim(), FileName = parts[1].Trim(), CompressedLaunchApp = (2 < parts.Length) ? parts[2].Trim() : null });
							break;
						case "": break;
						default: Console.WriteLine(Usage); break;
					}
				}
				catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
				{
					Console.WriteLine(Usage);
				}
			}
			module.Shutdown();
		}
	}
}
