/*
 * Holds one static EventLogManager that other classes here log exceptions through.
 */
using PrintShopServer.Monitoring;

namespace PrintShopServer
{
    internal static class Library
    {
        // Global log method.

        public static EventLogManager Log = new EventLogManager();
    }
}
