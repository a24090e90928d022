/*
 * Runs a properties command, extended with a device file path when one is given, and collects the
 * result into a dictionary. With a path, the whole output is stored as Content and also as the
 * value under that path as the only key. Without a path, each output line made of a key and a
 * value around a table separator becomes one entry. Beginning the session, progress steps of 0.1,
 * 0.1 and 0.8, and ending the session follow the same pattern as the other process tasks.
 */
namespace AdbHelper
{
    using DeviceHandling;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Task to read properties from a file on remote.
    /// </summary>
    class PropertiesTask : ProcessTask
    {
        string _deviceFilePath;

        string _strContent;
        Dictionary<string, string> _properties;

        internal PropertiesTask(string id, string devicePath, Device.SyncCompletedHandler handler, object state) : base(id, handler, state)
        {
            _deviceFilePath = devicePath;
            _properties = new Dictionary<string, string>();
        }
        
        protected override bool Execute(object state)
        {
            bool bSuccess = false;

            if (Adb.Begin(this, true, true))
            {
                IncrementProgress(0.1)/*10%*/;
                string strCmd = StringTable.Get(1);
                if (!String.IsNullOrEmpty(_deviceFilePath)) { strCmd += StringTable.Get(28) + _deviceFilePath; }
                if (Adb.SendCommand(strCmd))
                {
                    IncrementProgress(0.1)/*10%*/;
                    Adb.Reset();
                    bSuccess = Adb.ReadOutput(new DeviceOutputReceiver(Id));
                    IncrementProgress(0.8)/*80%*/;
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
            if (!String.IsNullOrEmpty(_deviceFilePath))
            {
                _strContent = Output;
                // Dictionary.Add throws if the key is already present, so interpreting output
                // twice on the same instance with a path throws here.
                _properties.Add(_deviceFilePath, _strContent);
            }
            else
            {
                string strContent = Output;
                if (!String.IsNullOrEmpty(strContent))
                {
                    string[] lines = strContent.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string line in lines)
                    {
                        // StringSplitOptions.None keeps empty pieces, so a line that holds the
                        // separator more than once gives more than two segments and is skipped.
                        string[] segs = line.Split(new string[] { StringTable.Get(31) }, StringSplitOptions.None);
                        if (segs.Length == 2)
                        {
                            string key = segs[0].TrimStart('[');
                            // Only a leading '[' is trimmed from the key, and only trailing '\r'
                            // and ']' characters from the value.
                            string value = segs[1].TrimEnd(new char[] { '\r', ']' });
                            if (!String.IsNullOrEmpty(key))
                            {
                                if (!String.IsNullOrEmpty(value))
                                {
                                    // Lines with an empty key or an empty value are dropped, and
                                    // the first value seen for a repeated key is kept.
                                    if (!_properties.ContainsKey(key))
                                    {
                                        _properties.Add(key, value);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public string Content { get { return _strContent; } }
        public IDictionary<string, string> Properties { get { return _properties; } }
    }
}
