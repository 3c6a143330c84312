// STAND-IN: not the web portal. The portal is a web application that commands print servers; it
// can't be had here. This program answers what the print server (005) and the publishing library
// (004) call, on http://127.0.0.1:PORT, keeping its state in plain files in the folder it is given:
//   queue/ID.action        an action to hand out, dropped by a tester: the first line is its type id,
//                          the rest its cActionData; ID is the action id
//   cancel/ID              a tester's cancel of action ID: updateAction then answers Cancel
//   actions/ID.request     the action once handed out by getAction
//   actions/ID.log         one line for each updateAction and finishAction of that action
//   actions/ID.result      the cActionData of its finishAction
//   uploads/NAME           each uploaded file (uploads.log lists them)
//   system/printerlist-N.xml   each updatePrinterList
//   users.txt              "user:password" lines that the template service and the upload page accept
//   templates.log, documents/N.json   what the template service did
// Any other file of the folder is served by GET at its path, so template and database URIs can point
// here. Usage: mono Portal.exe PORT FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

static class Portal
{
	static string s_folder;
	static readonly object s_lock = new object();
	static int s_counter;

	static void Main(string[] args)
	{
		int port = int.Parse(args[0]);
		s_folder = Path.GetFullPath(args[1]);
		foreach (string dir in new[] { "queue", "cancel", "actions", "uploads", "system", "documents" })
			Directory.CreateDirectory(Path.Combine(s_folder, dir));
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Prefixes.Add("http://localhost:" + port + "/");
		listener.Start();
		Console.WriteLine("Portal stand-in listening on http://127.0.0.1:{0}/, state in {1}", port, s_folder);
		while (true)
		{
			HttpListenerContext context = listener.GetContext();
			ThreadPool.QueueUserWorkItem(delegate { serve(context); });
		}
	}

	static void serve(HttpListenerContext context)
	{
		string answer;
		string contentType = "text/xml; charset=utf-8";
		try
		{
			HttpListenerRequest request = context.Request;
			string path = request.Url.AbsolutePath;
			if (request.HttpMethod == "GET" && request.Url.Query == "?wsdl")
				answer = "<definitions xmlns=\"http://schemas.xmlsoap.org/wsdl/\" name=\"action\" targetNamespace=\"urn:action\"><service name=\"actionService\"><port name=\"ActionPort\" binding=\"ActionBinding\" /></service></definitions>";
			else if (request.HttpMethod == "GET")
			{
				string file = Path.GetFullPath(Path.Combine(s_folder, Uri.UnescapeDataString(path).TrimStart('/')));
				if (!file.StartsWith(s_folder) || !File.Exists(file))
				{
					context.Response.StatusCode = 404;
					context.Response.Close();
					return;
				}
				byte[] bytes = File.ReadAllBytes(file);
				context.Response.ContentType = "application/octet-stream";
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
				return;
			}
			else if (path.EndsWith("/FAttachment.php"))
				answer = upload(request);
			else
				answer = soap(request);
		}
		catch (Exception e)
		{
			Console.WriteLine("{0} {1}: {2}", context.Request.HttpMethod, context.Request.Url, e);
			context.Response.StatusCode = 500;
			answer = fault(e.Message);
		}
		try
		{
			byte[] body = Encoding.UTF8.GetBytes(answer);
			context.Response.ContentType = contentType;
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}
		catch (Exception e)
		{
			// the caller has gone, for instance a server that was stopped while it waited
			Console.WriteLine("{0} {1}: {2}", context.Request.HttpMethod, context.Request.Url, e.Message);
		}
	}

	static string file(params string[] parts)
	{
		return Path.Combine(s_folder, Path.Combine(parts));
	}

	static bool authorized(string user, string password)
	{
		return File.Exists(file("users.txt")) && File.ReadAllLines(file("users.txt")).Contains(user + ":" + password);
	}

	// ---- SOAP (rpc/encoded) ----

	static string soap(HttpListenerRequest request)
	{
		XmlDocument envelope = new XmlDocument();
		envelope.Load(request.InputStream);
		XmlElement body = (XmlElement)envelope.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0];
		XmlElement call = body.ChildNodes.OfType<XmlElement>().First();
		Dictionary<string, string> p = new Dictionary<string, string>();
		foreach (XmlElement parameter in call.ChildNodes.OfType<XmlElement>())
			p[parameter.LocalName] = parameter.InnerText;
		string ns = call.NamespaceURI;
		switch (call.LocalName)
		{
			case "getAction":
				return getAction(ns, int.Parse(p["nEngineID"]), p["nDongleID"], int.Parse(p["nActionTypeID"]));
			case "updateAction":
				log(p["nActionID"], "update progress=" + p["nActionProgress"] + " status=" + p["nActionStatusID"]);
				// FinishReason: Cancel = 3, Ok = 4
				return response(ns, "updateAction", "int", File.Exists(file("cancel", p["nActionID"])) ? "3" : "4");
			case "finishAction":
				File.WriteAllText(file("actions", p["nActionID"] + ".result"), p["cActionData"]);
				log(p["nActionID"], "finish status=" + p["nActionStatusID"]);
				return response(ns, "finishAction", "int", p["nActionStatusID"]);
			case "updatePrinterList":
				File.WriteAllText(file("system", "printerlist-" + Interlocked.Increment(ref s_counter) + ".xml"), p["cPrinterList"]);
				return response(ns, "updatePrinterList", "int", "1");
			default:
				return template(ns, call.LocalName, p);
		}
	}

	static void log(string actionId, string line)
	{
		lock (s_lock)
			File.AppendAllText(file("actions", actionId + ".log"), DateTime.Now.ToString("HH:mm:ss.fff ") + line + "\n");
	}

	/// <summary>
	/// Hands out the oldest queued action of a type the mask allows (0 allows any), waiting up to
	/// three seconds for one; else an action with id -1.
	/// </summary>
	static string getAction(string ns, int engineId, string dongleId, int typeMask)
	{
		DateTime until = DateTime.Now.AddSeconds(3);
		do
		{
			lock (s_lock)
			{
				foreach (FileInfo queued in new DirectoryInfo(file("queue")).GetFiles("*.action").OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name))
				{
					string[] lines = File.ReadAllLines(queued.FullName);
					int type = int.Parse(lines[0].Trim());
					if (typeMask != 0 && (type & typeMask) == 0)
						continue;
					string id = Path.GetFileNameWithoutExtension(queued.Name);
					queued.MoveTo(file("actions", id + ".request"));
					File.AppendAllText(file("actions", id + ".log"), DateTime.Now.ToString("HH:mm:ss.fff ") + "handed out to engine " + engineId + ", dongle " + dongleId + "\n");
					return actionInfo(ns, string.Join("\n", lines.Skip(1)), id, type);
				}
			}
			Thread.Sleep(100);
		}
		while (DateTime.Now < until);
		return actionInfo(ns, string.Empty, "-1", 0);
	}

	static string actionInfo(string ns, string data, string id, int type)
	{
		return envelope(ns, "<ns1:getActionResponse><getActionReturn xsi:type=\"ns1:ActionInfo\"><cActionData xsi:type=\"xsd:string\">" + SecurityElement.Escape(data)
			+ "</cActionData><nActionID xsi:type=\"xsd:int\">" + id + "</nActionID><nActionTypeID xsi:type=\"xsd:int\">" + type
			+ "</nActionTypeID></getActionReturn></ns1:getActionResponse>");
	}

	static string response(string ns, string method, string type, string value)
	{
		return envelope(ns, "<ns1:" + method + "Response><" + method + "Return xsi:type=\"xsd:" + type + "\">" + SecurityElement.Escape(value)
			+ "</" + method + "Return></ns1:" + method + "Response>");
	}

	static string envelope(string ns, string body)
	{
		return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ns1=\"" + ns
			+ "\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><SOAP-ENV:Body>"
			+ body + "</SOAP-ENV:Body></SOAP-ENV:Envelope>";
	}

	static string fault(string message)
	{
		return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body><SOAP-ENV:Fault><faultcode>SOAP-ENV:Server</faultcode><faultstring>"
			+ SecurityElement.Escape(message) + "</faultstring></SOAP-ENV:Fault></SOAP-ENV:Body></SOAP-ENV:Envelope>";
	}

	// ---- template service (STemplate.php) ----

	static string template(string ns, string method, Dictionary<string, string> p)
	{
		string module = char.ToUpper(method[0]) + method.Substring(1);
		string result;
		if (!authorized(p["cUser"], p["cPassword"]))
			result = ipmEntry("Error", module, "Access denied for user " + p["cUser"] + ".");
		else
		{
			int id = Interlocked.Increment(ref s_counter);
			switch (method)
			{
				case "insertPublicationType":
					templateLog(method + " " + id + " '" + p["cLabel"] + "' engine " + p["nEngine"] + " company " + p["nCompanyID"]);
					result = ipmEntry("Confirm", module, id.ToString());
					break;
				case "insertTemplate":
					templateLog(method + " " + id + " '" + p["cLabel"] + "' publication type " + p["nPublicationTypeID"]);
					result = ipmEntry("Confirm", module, id.ToString());
					break;
				case "saveTemplate":
					bool stored = File.Exists(file("uploads", p["cFileName"]));
					templateLog(method + " " + p["nTemplateID"] + " from " + p["cFileName"] + (stored ? "" : " (no such upload)"));
					result = stored ? ipmEntry("Confirm", module, p["nTemplateID"]) : ipmEntry("Error", module, "No such upload.");
					break;
				case "printDocument":
					File.WriteAllText(file("documents", id + ".json"), p["cParameterData"]);
					templateLog(method + " " + id + " from " + p["cFileName"]);
					return response(ns, method, "string", File.Exists(file("uploads", p["cFileName"])) ? "1" : "0");
				case "deleteTemplate":
					templateLog(method + " " + p["cTemplateID"]);
					result = ipmEntry("Confirm", module, p["cTemplateID"]);
					break;
				default:
					throw new InvalidOperationException("Unknown method " + method + ".");
			}
		}
		return response(ns, method, "string", result);
	}

	static void templateLog(string line)
	{
		lock (s_lock)
			File.AppendAllText(file("templates.log"), line + "\n");
	}

	static string ipmEntry(string type, string module, string message)
	{
		return "<IPMEntry type=\"" + type + "\" Module=\"" + module + "\"><Message>" + SecurityElement.Escape(message) + "</Message></IPMEntry>";
	}

	// ---- upload page (FAttachment.php) ----

	static string upload(HttpListenerRequest request)
	{
		string uid = request.QueryString["uid"];
		if (uid != null && !authorized(uid, request.QueryString["pwd"]))
			return "<error>Access denied.</error>";
		string boundary = request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9);
		byte[] body;
		using (MemoryStream buffer = new MemoryStream())
		{
			request.InputStream.CopyTo(buffer);
			body = buffer.ToArray();
		}
		string text = Encoding.GetEncoding("iso-8859-1").GetString(body);
		int part = text.IndexOf("name=\"uploadfile\"");
		if (part < 0)
			return "<error>No file was uploaded.</error>";
		int nameAt = text.IndexOf("filename=\"", part) + 10;
		string name = Path.GetFileName(text.Substring(nameAt, text.IndexOf('"', nameAt) - nameAt));
		int start = text.IndexOf("\r\n\r\n", part) + 4;
		int end = text.IndexOf("\r\n--" + boundary, start);
		string stored = "upload" + Interlocked.Increment(ref s_counter) + "_" + name;
		using (FileStream output = File.Create(file("uploads", stored)))
			output.Write(body, start, end - start);
		lock (s_lock)
			File.AppendAllText(file("uploads.log"), stored + " " + (end - start) + " bytes\n");
		return "<file>" + SecurityElement.Escape(stored) + "</file>";
	}
}
