using System.Windows.Forms;
using System.Timers;

using PrintShopServer.Monitoring;
using PrintShopServer.Monitoring.Remoting;
using PrintShopServer.Diagnostics;
using PrintShopServer.Threading;
using PrintShopServer.PrintShopMail;
using PrintShopServer.PrintShopWeb;

namespace PrintShopServer.PrintShopWeb_System
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.1433")]
	public delegate void updatePrinterListCompletedEventHandler(object sender, updatePrinterListCompletedEventArgs e);
}
