#define TRACE
using System;
using System.Diagnostics;
using ZALRELIN.Device;
namespace A
{
    /// <summary>
    /// Runs one external command and reports its result. An empty target reports the base state
    /// without running anything.
    /// </summary>
    public class KW : BMN
    {
        private string target;
        private string argument;
        private IW mode;
        public KW(string target, string argument, IW mode, ZALRELIN.Device.SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.target = target;
            this.argument = argument;
            this.mode = mode;
        }
        protected override bool I(object state)
        {
            if (!string.IsNullOrEmpty(target))
            {
                try
                {
                    var command = new LL(target, argument, mode, null, QB.I);
                    return base.NB((XJN)command, (string)null, (IAN)0, 1d);
                }
                catch (BL exception)
                {
                    IL((PRN)2, (System.Exception)exception);
                }
            }

            return base.EV;
        }
        protected void IL(PRN result)
        {
            IL(result, IB.I);
        }
        private void IL(PRN result, System.Exception error)
        {
            base.YV(result == (PRN)1, error);
        }
    }
    /// <summary>
    /// Installs a package object on a device. Returns false when the package reports SL as false or
    /// has a JL of zero.
    /// </summary>
    public class FW : BMN
    {
        private string serial;
        private XW installLocation;
        private NW installOptions;
        private KDN package;
        internal FW(string serial, KDN package, XW location, NW options, ZALRELIN.Device.SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            installOptions = options;
            this.package = package;
            installLocation = location;
            this.serial = serial;
        }
        protected override bool I(object state)
        {
            JKN.I(AQ.I(NQ.I(5043), IDN.I(package)), (MKN)4);
            if (serial != null)
            {
                if (!((YUX)package).SL || ((EUX)package).JL == 0L)
                {
                    return false;
                }

                var errorText = new System.Text.StringBuilder();
                var output = string.Empty;
                // The body ends in return on every path, so the loop makes at most one attempt.
                while (!base.ZL)
                {
                    errorText.Length = 0;
                    var command = new PW(serial, package, installLocation, installOptions, null, QB.I);
                    if (base.NB((XJN)command, (string)null, (IAN)0, 1d))
                    {
                        return true;
                    }

                    output = JQ.I(BB.I((object)((KMN)command).QL), Environment.NewLine, ((KMN)command).WL);
                    Trace.WriteLine(AQ.I(NQ.I(5078), output));
                    if (output != null)
                    {
                        // Output is trimmed and lowercased before matching, so each marker check
                        // is a lowercase substring test. The checks go in priority order, and each
                        // matched marker sets WL and TW.
                        output = output.Trim().ToLower();
                        if (output.Contains(NQ.I(169)))
                        {
                            WL = NQ.I(169);
                            TW = 2;
                            return false;
                        }
                        else if (output.Contains(NQ.I(198)))
                        {
                            WL = NQ.I(198);
                            TW = 3;
                            return false;
                        }
                        else if (output.Contains(NQ.I(3840)))
                        {
                            WL = NQ.I(5113);
                            return false;
                        }
                        else if (output.Contains(NQ.I(3752)))
                        {
                            // An output with the outer marker but neither inner marker still
                            // returns false, leaving WL and TW unchanged.
                            if (output.Contains(NQ.I(5146)))
                            {
                                WL = NQ.I(5146);
                                TW = 30;
                            }
                            else if (output.Contains(NQ.I(5181)))
                            {
                                WL = NQ.I(5228);
                                TW = 8;
                            }

                            return false;
                        }
                        else if (errorText.Length > 0)
                        {
                            output = errorText.ToString();
                            break;
                        }
                        else if (!output.Contains(NQ.I(4729)))
                        {
                            output = string.Empty;
                        }
                    }

                    return false;
                }
            }

            return base.EV;
        }
        private void OnReadLine(object sender, ZALRELIN.Device.AsyncTaskReadLineEventArgs e)
        {
            if (CQ.I(e.Result.Trim(), NQ.I(5281)))
            {
                DL();
            }
        }
    }
    /// <summary>
    /// Installs an APK by path through the package-manager command. Success comes from the
    /// command's output, not only from whether it ran.
    /// </summary>
    public class CW : BMN
    {
        private string serial;
        private XW installLocation;
        private NW installOptions;
        private string apkPath;
        internal CW(string serial, string apkPath, XW location, NW options, ZALRELIN.Device.SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            installOptions = options;
            this.apkPath = apkPath;
            installLocation = location;
            this.serial = serial;
        }
        protected override bool I(object state)
        {
            bool succeeded = false;
            var errorText = new System.Text.StringBuilder();
            var output = string.Empty;
            var command = new SW(serial, apkPath, installLocation, installOptions, null, QB.I);
            if (base.NB((YMN)command))
            {
                output = JQ.I(BB.I((object)((KMN)command).QL), Environment.NewLine, ((KMN)command).WL);
                Trace.WriteLine(AQ.I(NQ.I(5326), output));
                if (output != null)
                {
                    output = output.ToLower();
                    // This marker aborts with an exception, which the caller turns into a failed
                    // result.
                    if (output.Contains(NQ.I(169)))
                    {
                        throw new BL();
                    }
                    else if (output.Contains(NQ.I(231)))
                    {
                        succeeded = true;
                    }

                    var separators = RQ.I(1);
                    separators[0] = Environment.NewLine;
                    var lines = output.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                    string line;
                    var index = 0;
                    while (index < (int)MQ.I(lines))
                    {
                        line = lines[index];
                        // Only the first failure line is extracted, taking the bracketed code
                        // without its brackets.
                        if (line.StartsWith(NQ.I(246)))
                        {
                            var remainder = line.Substring(NQ.I(246).Length);
                            var trimStart = IQ.I(1);
                            trimStart[0] = '[';
                            var trimmed = remainder.TrimStart(trimStart);
                            var trimEnd = IQ.I(1);
                            trimEnd[0] = ']';
                            errorText.Append(trimmed.TrimEnd(trimEnd));
                            break;
                        }

                        index++;
                    }

                    if (errorText.Length > 0)
                    {
                        output = errorText.ToString();
                    }
                }
            }

            return succeeded;
        }
    }
}
