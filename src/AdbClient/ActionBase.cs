/*
 * Base for actions that each own one AdbSocket, built from a serial and an optional endpoint.
 * Dispose and Cancel reach the socket before the base class. The ErrorText and Result overrides
 * append the socket's log text, so callers see the socket's failure messages next to the action's
 * own. QuoteShellArgument is a static helper that wraps a value for a shell command line.
 */
using System;
using System.Net;
using System.Text;
using AdbHelper;
namespace AdbClient
{
    internal class ActionBase : BMN, AW
    {
        /// <summary>
        /// Created in each constructor and disposed with the action; MovePlaceExecutionTask opens
        /// and closes it around its command.
        /// </summary>
        protected AdbSocket Adb;
        public ActionBase(string serial, ZALRELIN.Device.SyncCompletedHandler completed, object userState):base(completed, userState)
        {
            Adb = new AdbSocket(serial);
        }
        public ActionBase(string serial, IPEndPoint endPoint, ZALRELIN.Device.SyncCompletedHandler completed, object userState):base(completed, userState)
        {
            Adb = new AdbSocket(serial, endPoint);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Adb.Dispose();
            }

            base.Dispose(disposing);
        }
        public override void Cancel()
        {
            // Cancelling the socket sets its cancelled flag and closes it, so later Send and
            // ReadLines calls on it return false.
            Adb.Cancel();
            base.Cancel();
        }
        public static string QuoteShellArgument(string value)
        {
            if (!String.IsNullOrEmpty(value))
            {
                var quoted = new StringBuilder(value.Length + 10);
                // Values without the StringTable 3837 marker are wrapped in single quotes
                // unchanged. Otherwise they go in double quotes, where a shell still treats $, `
                // and \ specially, so each of those gets a backslash; in that branch a$b becomes
                // "a\$b".
                if (!value.Contains(StringTable.Get(3837)))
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

            // Null and empty values come back as they are, without quotes.
            return value;
        }
        public string ConnectionId
        {
            get
            {
                return Adb.Serial;
            }
            set
            {
                Adb.Serial = value;
            }
        }
        public override string ErrorText
        {
            get
            {
                // When both are non-empty the result is message, line break, log. Otherwise the
                // non-empty one is returned, and with neither the log text, which may be empty.
                var message = base.ErrorText;
                var log = Adb.Log;
                if (!String.IsNullOrEmpty(message))
                {
                    if (!String.IsNullOrEmpty(log))
                    {
                        return message + Environment.NewLine + log;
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
                base.ErrorText = value;
            }
        }
        public override object Result
        {
            get
            {
                // A non-null EV is returned in place of the result, and the log is not appended to
                // it.
                var error = base.EV;
                if (error != null)
                {
                    return error;
                }

                var result = base.Result;
                var log = Adb.Log;
                if (!String.IsNullOrEmpty(log))
                {
                    // Concatenation turns the result into a string; a null base result gives just
                    // a line break followed by the log.
                    result = result + Environment.NewLine + log;
                }

                return result;
            }
        }
    }
}
