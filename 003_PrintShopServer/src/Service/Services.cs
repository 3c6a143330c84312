namespace PrintShopServer.Service {
    /// <summary>
    /// The status a service is driven to; DontCare leaves it as it is.
    /// </summary>
    public enum ServiceTargetStatus {
        DontCare,
    }

    /// <summary>
    /// The print server's own service.
    /// </summary>
    public class PssService : serviceBase {
        public PssService()
            : base(PrintShopServer.Resources.RES_Global_NoTranslate.ServiceName) {
        }
    }

    /// <summary>
    /// The web server that PrintShop Web runs on.
    /// </summary>
    public class ApacheService : serviceBase {
        public ApacheService()
            : base(PrintShopServer.Resources.RES_Local_NoTranslate.ApacheServiceName) {
        }
    }
}
