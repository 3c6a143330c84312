using System.Windows.Forms;
using System.Timers;

using PrintShopServer.Xml;
using PrintShopServer.Monitoring;
using PrintShopServer.Monitoring.Remoting;
using PrintShopServer.Diagnostics;
using PrintShopServer.Threading;
using PrintShopServer.PrintShopMail;
using PrintShopServer.PrintShopWeb;

namespace PrintShopServer.PrintShopWeb_Action
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.3053")]
	public delegate void finishActionCompletedEventHandler(object sender, finishActionCompletedEventArgs e);
}
