/*
 * Base class with a lock-guarded version counter that subclasses bump through MarkChanged. At
 * int.MaxValue the counter wraps to 1, skipping zero and negatives.
 */
namespace DorviLia.Appliance.Core.Library.Config.Models
{
	public class VersionIncrementionBase
	{
		private readonly object _versionnumberLock = new object();
		private int _versionnumber;
		public int VersionNumber { get { lock (_versionnumberLock) { return _versionnumber; } } private set { lock(_versionnumberLock) { _versionnumber = value; } }  }
		protected void MarkChanged()
		{
			lock(_versionnumberLock)
			{
				if(_versionnumber == int.MaxValue) { _versionnumber = 1; }
				else { _versionnumber++; }
			}
		}
	}
}
