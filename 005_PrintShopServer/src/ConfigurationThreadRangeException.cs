/*
 * Defines an exception type that adds nothing to Exception beyond its type, with parameterless and
 * message constructors.
 */
using System;

namespace PrintShopServer
{
    public class ConfigurationThreadRangeException : Exception
    {
        public ConfigurationThreadRangeException()
            : base()
        {
        }

        public ConfigurationThreadRangeException(string message)
            : base(message)
        {
        }
    }
}
