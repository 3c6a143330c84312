/*
 * Declares an internal delegate type taking nothing and returning nothing.
 */
namespace PrintShopServer.PrintShopWeb
{
	internal delegate void DoWorkSimulated();
}
