/*
 * Action states; NULL is -1 and no state uses zero.
 */
namespace PrintShopServer.PrintShopWeb
{
	public enum ActionStatus : int
	{
		NULL = -1,
		Waiting = 1,
		Processing = 2,
		Cancelled = 3,
		Finished = 4,
		Error = 5,
	}
}
