namespace PrintShopServer.Monitoring
{
	/// <summary>
	/// Ranges: 6000s come from PrintShopWeb, 7000s from PrintShopMail, 8000s from the server
	/// itself. Startup and shutdown ids are what the startup log scan looks for, so these values
	/// must not change.
	/// </summary>
	public enum EventId : int
	{
		GenericFailure = 0,
		OK = 1,

		// Reserved area for PrintShopWeb / raised in PSS
		PSW = 6000,
		PSW_Running = 6001,
		PSW_FirstRunRequired = 6002,
		PSW_Unauthorized = 6003,

		// Reserved area for PrintShopMail / raised in PSS
		PSM = 7000,
		PSM_NoOutput = 7001,

		// Reserved area for PrintShopServer.exe
		PSS = 8000,
		PSS_Exception = 8001,
		PSS_FailedToRender = 8002,
		PSS_ServiceStartup = 8501,
		PSS_ServiceShutdown = 8502,
		PSS_PsmInstanceCreate = 8503,
		PSS_PsmInstanceDestroy = 8504,
		PSS_Ipc_Monitor = 8505,

		PSS_PswClientsForceTerminate = 8601,
		PSS_PswClientsJobIDsLeftAfterKillClients = 8602,

		PSS_LockCollectionBaseLockTimeout = 8702,
		PSS_PswNotFound = 8703,
		PSS_PsmInstanceNotResponding = 8704,
	}

	/// <summary>
	/// LastShutdownFailed means the log's latest lifecycle entry was a startup.
	/// </summary>
	public enum StartupResult : byte
	{
		Ok = 0,
		LastShutdownFailed = 1,
	}
}
