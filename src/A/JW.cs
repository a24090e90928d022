using System;
using System.Net;
using System.Text;
using A;
namespace A
{
    /// <summary>
    /// Base for device shell commands. It owns one bridge socket wrapper and disposes or cancels it
    /// along with the command.
    /// </summary>
    internal class JW : BMN, AW
    {
        protected TW au;
        public JW(string serial, ZALRELIN.Device.SyncCompletedHandler completed, object userState):base(completed, userState)
        {
            au = new TW(serial);
        }
        public JW(string serial, IPEndPoint endPoint, ZALRELIN.Device.SyncCompletedHandler completed, object userState):base(completed, userState)
        {
            au = new TW(serial, endPoint);
        }
        protected override void Z(bool disposing)
        {
            if (disposing)
            {
                au.Dispose();
            }

            base.Z(disposing);
        }
        public override void DL()
        {
            // Cancelling the socket first unblocks any pending read before the base cancellation
            // runs.
            au.Z();
            base.DL();
        }
        /// <summary>
        /// Quotes a value for the device shell. A value without the marker string is wrapped in
        /// single quotes. Otherwise it uses double quotes, escaping $, backslash and backtick,
        /// which stay special inside them. Null or empty is returned as is.
        /// </summary>
        public static string YV(string value)
        {
            if (!String.IsNullOrEmpty(value))
            {
                var quoted = new StringBuilder(value.Length + 10);
                if (!value.Contains(NQ.I(3837)))
                {
                    quoted.Append('\'');
                    quoted.Append(value);
                    quoted.Append('\'');
                }
                else
                {
                    quoted.Append('"');
                    char character;
                    var index = 0;
                    while (index < value.Length)
                    {
                        character = value[index];
                        switch (character)
                        {
                            case '$':
                            case '\\':
                            case '`':
                                quoted.Append('\\');
                                quoted.Append(character);
                                break;
                            default:
                                quoted.Append(character);
                                break;
                        }

                        index++;
                    }

                    quoted.Append('"');
                }

                return quoted.ToString();
            }

            return value;
        }
        public string LL
        {
            get
            {
                return au.Serial;
            }
            set
            {
                au.Serial = value;
            }
        }
        public override string WL
        {
            get
            {
                // Combines the command message with the socket log. Either one alone is returned
                // as is, and the log is returned even when empty.
                var message = base.WL;
                var log = au.Log;
                if (!String.IsNullOrEmpty(message))
                {
                    if (!String.IsNullOrEmpty(log))
                    {
                        return JQ.I(message, Environment.NewLine, log);
                    }
                }

                if (!String.IsNullOrEmpty(message))
                {
                    return message;
                }

                return log;
            }
            set
            {
                base.WL = value;
            }
        }
        public override object QL
        {
            get
            {
                // A stored error takes precedence over the result. Otherwise the socket log is
                // appended to the result.
                var error = base.EV;
                if (error != null)
                {
                    return error;
                }

                var result = base.QL;
                var log = au.Log;
                if (!String.IsNullOrEmpty(log))
                {
                    result = OB.I(result, Environment.NewLine, log);
                }

                return result;
            }
        }
    }
}
