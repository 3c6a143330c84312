/*
 * Abstract holder for shared delegates; CountChanged handlers get the current count.
 */
namespace PrintShopServer
{
	public abstract class GLOBALS
	{
		protected GLOBALS()
		{
		}

		public delegate void CountChangedEventHandler(
			int count);
	}
}
