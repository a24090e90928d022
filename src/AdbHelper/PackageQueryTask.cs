/*
 * Sends a formatted query for a non-empty target and, if the output is read successfully, scans it
 * for a text value and an integer code, each found after its own marker. Value and Code expose the
 * results. They keep their starting values, an empty string and 0, when the target is empty, the
 * command fails or neither marker appears.
 */
namespace AdbHelper
{
    using DeviceHandling;
    using System;

    /// <summary>
    /// Task to query a text value and a number from the device output.
    /// </summary>
    class PackageQueryTask : ProcessTask
    {
        string _target;
        int _code;
        string _value = string.Empty;

        internal PackageQueryTask(string id, string target, Device.SyncCompletedHandler handler, object state)
            : base(id, handler, state)
        {
            _target = target;
        }

        protected override bool Execute(object state)
        {
            if (string.IsNullOrEmpty(_target))
            {
                return false;
            }
            bool bSuccess = false;
            if (Adb.Begin(this, true, true))
            {
                IncrementProgress(0.1);
                string strCmd = string.Format(StringTable.Get(287), _target);
                if (Adb.SendCommand(strCmd))
                {
                    IncrementProgress(0.1);
                    Adb.Reset();
                    bSuccess = Adb.ReadOutput(new DeviceOutputReceiver(Id));
                    IncrementProgress(0.8);
                    if (bSuccess)
                    {
                        InterpretOutput();
                    }
                }
                Adb.End();
            }
            return bSuccess;
        }

        private void InterpretOutput()
        {
            string strContent = Output;
            if (!string.IsNullOrEmpty(strContent))
            {
                string[] lines = strContent.Split(new string[] { StringTable.Get(338) }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in lines)
                {
                    string valueMarker = StringTable.Get(343);
                    string codeMarker = StringTable.Get(368);
                    int index = line.IndexOf(valueMarker);
                    // The test is index > 0 rather than >= 0, so a marker at the very start of a
                    // line is ignored.
                    if (index > 0)
                    {
                        // Example: with a marker M, the line x Mabc def gives abc, cut at the
                        // first space. A value that starts with a space is not cut at all, only
                        // trimmed.
                        string value = line.Substring(index + valueMarker.Length);
                        int space = value.IndexOf(' ');
                        if (space > 0)
                        {
                            value = value.Substring(0, space);
                        }
                        _value = value.Trim();
                    }
                    index = line.IndexOf(codeMarker);
                    if (index > 0)
                    {
                        string code = line.Substring(index + codeMarker.Length);
                        int space = code.IndexOf(' ');
                        if (space > 0)
                        {
                            code = code.Substring(0, space);
                        }
                        // A failed parse sets the code to 0, which also clears any code taken from
                        // an earlier line.
                        int.TryParse(code, out _code);
                    }
                    // The scan stops on the first line after which both results are set; until
                    // then, later lines may overwrite either one.
                    if (!string.IsNullOrEmpty(_value) && _code > 0)
                    {
                        break;
                    }
                }
            }
        }

        public string Value { get { return _value; } }
        public int Code { get { return _code; } }
    }
}
