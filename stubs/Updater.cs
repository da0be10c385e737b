// Stand-in for the host's updater (Ixtelin.Storage): the work list of updates that the host has
// downloaded into the ProductUpdates storage folder. Nothing is downloaded here; the host adds entries.
using System.Collections.Generic;

namespace Ixtelin.Storage
{
	public class IxtelinUpdate
	{
		public string Name { get; set; }
		public string DisplayName { get; set; }
		public string DownloadURL { get; set; }
		public string FileName { get; set; }
		public string CompressedLaunchApp { get; set; }
	}

	public class UpdaterWorkItem
	{
		public IxtelinUpdate UpdateItem { get; set; }
	}

	public class UpdaterWorkList
	{
		private readonly List<UpdaterWorkItem> items = new List<UpdaterWorkItem>();

		public static UpdaterWorkList Current { get; } = new UpdaterWorkList();

		/// <summary>
		/// The host's registration of a downloaded update; it replaces an entry of the same Name.
		/// </summary>
		public void Add(IxtelinUpdate update)
		{
			lock (items)
			{
				items.RemoveAll(w => w.UpdateItem.Name == update.Name);
				items.Add(new UpdaterWorkItem { UpdateItem = update });
			}
		}

		/// <summary>
		/// The entry whose Name matches; one with no UpdateItem when there is none.
		/// </summary>
		public UpdaterWorkItem FindItem(IxtelinUpdate item)
		{
			lock (items)
			{
				return items.Find(w => w.UpdateItem.Name == item.Name) ?? new UpdaterWorkItem();
			}
		}
	}
}
