using System.Runtime.InteropServices;

namespace PrintShopServer.PrintShopWeb
{
	/// <summary>
	/// A template of a Publication.
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class Template
	{
	}
}
