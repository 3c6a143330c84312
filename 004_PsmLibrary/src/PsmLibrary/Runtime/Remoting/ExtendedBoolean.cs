using System;

namespace PsmLibrary.Runtime.Remoting
{
    /// <summary>
    /// The outcome of a call to PrintShop Web: whether it succeeded, with the id and message of the
    /// event that PrintShop Web reported, or the exception that made the call fail.
    /// </summary>
    public class ExtendedBoolean
    {
        private bool value;
        private int id = -1;
        private string message = string.Empty;
        private Exception exception;

        public ExtendedBoolean(bool value)
        {
            this.value = value;
        }

        public ExtendedBoolean(bool value, string message)
            : this(value)
        {
            this.message = message;
        }

        public ExtendedBoolean(bool value, int id, string message)
            : this(value, message)
        {
            this.id = id;
        }

        public ExtendedBoolean(Exception exception)
            : this(false, exception.Message)
        {
            this.exception = exception;
        }

        public bool Value { get { return value; } }
        public int ID { get { return id; } }
        public string Message { get { return message; } }
        public Exception Exception { get { return exception; } }
    }
}
