/*
 * Runs the adb command-line tool and turns its text output into results for the rest of the
 * program. Every command becomes an ADBProcessTask built from the configured adb path. The public
 * Execute overloads start that task and return it, while the private core Execute runs it, waits,
 * and hands back the output string. Device queries ("devices", "getprop", "pm list packages")
 * split that text into serials, states and properties, and turn known error messages into
 * exceptions. Forward picks a local port in up to three stages under a shared lock, and the kill
 * helpers stop the adb server and matching processes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ZALRELIN.Common;
using ZALRELIN.Configuration;

namespace ZALRELIN.Device.Android
{
	/// <summary>
	/// 封装调用<see cref="ADB"/>类
	/// </summary>
	public static class AdbHelper
	{
		private const string PORT_RESET_ARG = "adb fork-server server";

		private const string DEVICE_LINE_PATTERN = "^([\\?A-Za-z0-9_-]+(?:\\s?[\\?\\.A-Za-z0-9_-]+)?(?:\\:\\d{1,})?)\\s+(device|offline|unknown|unauthorized|auth|offline:wait_for_authorization|bootloader|fastboot|recovery|download)(?:\\s+product:([\\S]+)\\s+model\\:([\\S]+)\\s+device\\:([\\S]+))?$";

		/// <summary>
		/// The task is started before it is returned, so the completed handler receives the
		/// outcome; the returned handle can be waited on or cancelled.
		/// </summary>
		public static IAsyncTask Execute(string cmd, string deviceSn, SyncCompletedHandler completed, object userState)
		{
			AsyncTask task = GetExecuteTask(cmd, deviceSn, completed, userState);
			task.Start();
			return task;
		}

		public static IAsyncTask Execute(string cmd, string deviceSn, bool autoSwitchPort, SyncCompletedHandler completed, object userState)
		{
			AsyncTask task = GetExecuteTask(cmd, deviceSn, completed, userState);
			task.Start();
			return task;
		}

		/// <summary>
		/// Returns the task unstarted. The adb path is read from AdbConfiguration.Current on every
		/// call, so a changed configuration applies to the next task built.
		/// </summary>
		public static AsyncTask GetExecuteTask(string cmd, string deviceSn, SyncCompletedHandler completed, object userState)
		{
			ADBProcessTask task = new ADBProcessTask(deviceSn, cmd, AdbConfiguration.Current.Tools.AdbPath, completed, userState);
			return task;
		}

		/// <summary>
		/// Passing -1 means no timeout: the core overload runs or executes the task without a
		/// deadline and never cancels it.
		/// </summary>
		public static bool Execute(IAsyncTaskExecution parentTask, string cmd, string deviceSn, out string resultStr)
		{
			return Execute(parentTask, cmd, deviceSn, -1, out resultStr);
		}

		#region
		private static bool Execute(IAsyncTaskExecution parentTask, string cmd, string deviceSn, int milliseconds, out string resultStr)
		{
			return Execute(parentTask, cmd, deviceSn, null, null, milliseconds, out resultStr);
		}

		private static bool Execute(IAsyncTaskExecution parentTask, string cmd, string deviceSn, SyncCompletedHandler completed, object userState, out string resultStr)
		{
			return Execute(parentTask, cmd, deviceSn, -1, out resultStr);
		}

		/// <summary>
		/// Every synchronous call ends here. With a parent task, the inner task runs under it:
		/// through WaitTaskDone when a positive timeout bounds it, or ExecuteTask otherwise.
		/// Without a parent, a positive timeout starts it and an untimed call runs it inline. In
		/// both cases WaitResult then collects the completion arguments.
		/// </summary>
		private static bool Execute(IAsyncTaskExecution parentTask, string cmd, string deviceSn, SyncCompletedHandler completed, object userState, int milliseconds, out string resultStr)
		{
			// Stays empty when WaitResult yields no completion arguments.
			resultStr = string.Empty;
			ADBProcessTask innerTask = new ADBProcessTask(deviceSn, cmd, AdbConfiguration.Current.Tools.AdbPath, completed, userState);
			bool ok;
			if (parentTask != null)
			{
				if (milliseconds > 0)
				{
					ok = parentTask.WaitTaskDone(innerTask, milliseconds);
				}
				else
				{
					ok = parentTask.ExecuteTask(innerTask);
				}
			}
			else
			{
				if (milliseconds > 0)
				{
					ok = innerTask.Start();
				}
				else
				{
					ok = innerTask.Run();
				}
			}
			IAsyncTaskCompletedEventArgs e = innerTask.WaitResult(milliseconds);
			if (e != null)
			{
				// A result that is not a string becomes null here.
				resultStr = e.Result as string;
				if (!e.IsSuccessCompleted)
				{
					if (!string.IsNullOrEmpty(e.ErrorText))
					{
						// The error text is appended after a newline, so callers that search the
						// output for messages such as "unauthorized" or "device offline" also find
						// text reported as an error.
						resultStr = resultStr + Environment.NewLine + e.ErrorText;
					}
				}
			}
			// Only a timed run that did not finish is cancelled, so it cannot keep running after
			// the caller has given up. Without a parent, Start only tells that the run began, so
			// a missing result is what shows it did not finish.
			if ((!ok || e == null) && milliseconds > 0)
			{
				innerTask.Cancel();
			}
			// The start or run flag above only decides whether to cancel; the reported outcome is
			// the inner task's own completion state.
			ok = innerTask.IsSuccessCompleted;
			return ok;
		}

		#endregion 执行adb命令

		/// <summary>
		/// Keeps the first capture group of each line of "adb devices" output that ends in one of
		/// the known state words, so the "List of devices attached" header is skipped. For example
		/// "emulator-5554\tdevice" yields "emulator-5554". The pattern allows an optional second
		/// word and a ":port" suffix of up to five digits, and it ignores case.
		/// </summary>
		public static string[] GetDevices(IAsyncTaskExecution parentTask)
		{
			// Used as a set to drop repeated serials; the values are never read.
			Dictionary<string, string> sns = new Dictionary<string, string>();
			string deviceList;
			// A failed adb call yields an empty array, not null.
			if (!Execute(parentTask, "devices", string.Empty, out deviceList))
			{
				return new string[0];
			}
			string[] lines = deviceList.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
			foreach(string strDevice in lines)
			{
				Regex reg = new Regex("^([\\?A-Za-z0-9_-]+(?:\\s?[\\?\\.A-Za-z0-9_-]+)?(?:\\:\\d{1,5})?)\\s+(device|offline|unknown|unauthorized|auth|offline:wait_for_authorization|bootloader|fastboot|recovery|download)(?:\\s+product:([\\S]+)\\s+model\\:([\\S]+)\\s+device\\:([\\S]+))?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
				Match m = reg.Match(strDevice);
				if (m.Success)
				{
					string sn = m.Groups[1].Value;
					if (!sns.ContainsKey(sn))
					{
						sns.Add(sn, null);
					}
				}
			}
			string[] rtn = new string[sns.Count];
			sns.Keys.CopyTo(rtn,0);
			return rtn;
		}

		/// <summary>
		/// Splits each line on tabs and uses only lines with exactly two fields, serial and state,
		/// so the header line is skipped. The serial is compared case-insensitively under the
		/// current culture. The state comes back lowercased, for example "Device" gives "device".
		/// The result is empty when adb fails or the serial is not listed.
		/// </summary>
		public static string GetDeviceStateStr(IAsyncTaskExecution parentTask, string deviceSn)
		{
			string deviceList;
			bool ok = Execute(parentTask, "devices", string.Empty, out deviceList);
			if (ok)
			{
				if (!string.IsNullOrEmpty(deviceList))
				{
					string[] lines = deviceList.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string strDevice in lines)
					{
						string[] line = strDevice.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
						if (line.Length == 2)
						{
							string sn = line[0];
							string state = line[1];
							if (string.Equals(sn, deviceSn, StringComparison.CurrentCultureIgnoreCase))
							{
								return state.ToLower();
							}
						}
					}
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// A serial absent from the list gives an empty string, which maps to None.
		/// </summary>
		public static AndroidDeviceStatus GetDeviceState(IAsyncTaskExecution parentTask, string deviceSN)
		{
			string sstate = GetDeviceStateStr(parentTask, deviceSN);
			return GetDeviceState(sstate);
		}

		/// <summary>
		/// unauthorized, auth and offline:wait_for_authorization all map to Auth, and bootloader
		/// and fastboot both map to Fastboot. Any unlisted word gives Unknown, and null or empty
		/// gives None.
		/// </summary>
		public static AndroidDeviceStatus GetDeviceState(string state)
		{
			if (string.IsNullOrEmpty(state))
			{
				return AndroidDeviceStatus.None;
			}
			switch (state.ToLower())
			{
				case "device":
					return AndroidDeviceStatus.Device;
				case "unauthorized":
					return AndroidDeviceStatus.Auth;
				case "auth":
					return AndroidDeviceStatus.Auth;
				case "offline:wait_for_authorization":
					return AndroidDeviceStatus.Auth;
				case "recovery":
					return AndroidDeviceStatus.Recovery;
				case "fastboot":
					return AndroidDeviceStatus.Fastboot;
				case "bootloader":
					return AndroidDeviceStatus.Fastboot;
				case "offline":
					return AndroidDeviceStatus.Offline;
				case "download":
					return AndroidDeviceStatus.Download;
				case "unknown":
					return AndroidDeviceStatus.Unknown;
			}
			return AndroidDeviceStatus.Unknown;
		}

		/// <summary>
		/// 判断个App有没有安装
		/// </summary>
		/// <param name="parentTask">外部任务</param>
		/// <param name="deviceSn">设备序列号</param>
		/// <param name="packagename">App包名</param>
		/// <returns></returns>
		public static bool IsPackageExist(IAsyncTaskExecution parentTask, string deviceSn, string packagename)
		{
			// Only letters, digits, underscore and dot are accepted; any other name returns false
			// without running adb.
			if (string.IsNullOrEmpty(packagename) || !Regex.IsMatch(packagename, "^[A-Za-z0-9_.]+$"))
			{
				return false;
			}
			string strMessage;
			string cmd = string.Format(@"shell pm list packages {0}", packagename);
			bool ok = Execute(parentTask, cmd, deviceSn, out strMessage);
			if (ok)
			{
				if (!string.IsNullOrEmpty(strMessage))
				{
					string[] lines = strMessage.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string strApp in lines)
					{
						// pm list packages matches its filter as a substring, so "package:com.a.b"
						// and "package:com.a.b.c" can both appear; only an exact name after the
						// colon counts.
						string[] line = strApp.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
						if (line.Length == 2)
						{
							if (line[1].Equals(packagename))   //验证APP是否存在
							{
								return true;
							}
						}
					}
				}
			}
			return false; //设备上无APP
		}

		/// <summary>
		/// Runs an AndroidPackageVersionTask to completion with WaitDone. The outputs stay "" and 0
		/// unless it finished, and an exception while reading its properties gives false.
		/// </summary>
		public static bool GetPackageVersion(IAsyncTaskExecution parentTask, string deviceSn, string package, out string versionName, out int versionCode)
		{
			versionCode = 0;
			versionName = string.Empty;
			AndroidPackageVersionTask task = new AndroidPackageVersionTask(deviceSn, package, null, null);
			if (task.WaitDone())
			{
				try
				{
					versionName = task.VersionName;
					versionCode = task.VersionCode;
					return true;
				}
				catch { }
			}
			return false;
		}

		/// <summary>
		/// Splitting on "]: [" leaves a leading '[' on the name and a trailing ']' on the value,
		/// plus a '\r' when lines end in CRLF; both are trimmed. For example "[ro.sf.lcd_density]:
		/// [320]" gives ro.sf.lcd_density = 320. Lines that split into more than two parts are
		/// skipped, empty values are dropped, and the first occurrence of a name wins. An exception
		/// is traced, and whatever was collected so far is returned.
		/// </summary>
		public static IDictionary<string, string> GetDeviceProps(IAsyncTaskExecution parentTask, string deviceSn)
		{
			Dictionary<string, string> rtn = new Dictionary<string, string>();
			try
			{
				string props;
				bool ok = Execute(parentTask, "shell getprop", deviceSn, out props);
				if (ok)
				{
					if (!string.IsNullOrEmpty(props))
					{
						//[ro.sf.lcd_density]: [320]
						string[] lines = props.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
						foreach (string strLine in lines)
						{
							string[] line = strLine.Split(new string[] { "]: [" }, StringSplitOptions.None);
							if (line.Length == 2)
							{
								string name = line[0].TrimStart(new char[] { '[' });
								string value = line[1].TrimEnd(new char[] { '\r', ']' });
								if (!string.IsNullOrEmpty(name))
								{
									if (!string.IsNullOrEmpty(value))
									{
										if (!rtn.ContainsKey(name))
										{
											rtn.Add(name, value);
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine("ADBTool.GetDeviceProps " + e.Message);
			}
			return rtn;
		}

		public static bool GetDeviceProp(IAsyncTaskExecution parentTask, string deviceSn, string propName, int milliseconds, out string value)
		{
			// Names are limited to letters, digits, '_', '.' and '-'; an empty name passes this
			// check and runs a plain getprop.
			if (!string.IsNullOrEmpty(propName) && !Regex.IsMatch(propName, "^[A-Za-z0-9_.\\-]+$"))
			{
				value = string.Empty;
				return false;
			}
			string tmp;
			string strCommand = "shell getprop " + propName;
			bool ok = Execute(parentTask, strCommand, deviceSn, milliseconds, out tmp);
			string lowered = StringUtils.SafeToLower(tmp);
			if (!ok)
			{
				// A failure reporting "protocol fault" is retried once with the same timeout.
				if (lowered.Contains("protocol fault"))
				{
					ok = Execute(parentTask, strCommand, deviceSn, milliseconds, out tmp);
				}
			}
			lowered = StringUtils.SafeToLower(tmp);
			if (lowered != null)
			{
				// These checks run on the raw output and are case-sensitive. Auth problems throw
				// DeviceNeedAuthException and "device offline" throws DeviceNotFoundException, so
				// callers must expect exceptions as well as a false result.
				if (tmp.Contains("more than one device/emulator"))
				{
					throw new DeviceNeedAuthException();
				}
				if (tmp.Contains("unauthorized"))
				{
					throw new DeviceNeedAuthException();
				}
				if (tmp.Contains("device offline"))
				{
					throw new DeviceNotFoundException();
				}
			}
			// Only CR and LF are trimmed, so a value keeps any surrounding spaces.
			value = tmp.Trim(new char[] { '\r', '\n' });
			return ok;
		}

		public static bool GetDeviceModel(IAsyncTaskExecution parentTask, string deviceSN, out string value)
		{
			// -1 means no timeout, as in the core Execute.
			return GetDeviceModel(parentTask, deviceSN, -1, out value);
		}

		public static bool GetDeviceModel(IAsyncTaskExecution parentTask, string deviceSN, int milliseconds, out string value)
		{
			return GetDeviceProp(parentTask, deviceSN, "ro.product.model", milliseconds, out value);
		}

		public static bool GetDeviceBuildVersion(IAsyncTaskExecution parentTask, string deviceSN, int milliseconds, out string value)
		{
			// ro.build.version.release holds the Android release string, and ro.build.version.sdk
			// below holds the API level.
			return GetDeviceProp(parentTask, deviceSN, "ro.build.version.release", milliseconds, out value);
		}

		public static bool GetDeviceBuildSdk(IAsyncTaskExecution parentTask, string deviceSN, int milliseconds, out string value)
		{
			return GetDeviceProp(parentTask, deviceSN, "ro.build.version.sdk", milliseconds, out value);
		}

		public static bool GetDeviceSerialNo(IAsyncTaskExecution parentTask, string deviceSN, int milliseconds, out string value)
		{
			return GetDeviceProp(parentTask, deviceSN, "ro.serialno", milliseconds, out value);
		}

		#region adb 命令行

		/// <summary>
		/// The adb server is killed first, synchronously and with no parent. The returned "devices"
		/// task is unstarted, and running it lets adb start a new server.
		/// </summary>
		public static AsyncTask GetRetryAuthTask(string deviceSN, SyncCompletedHandler completed, object userState)
		{
			KillADBServer(null);
			return GetExecuteTask("devices", deviceSN, completed, userState);
		}

		/// <summary>
		/// Synchronous variant: kill-server, then "devices"; the result is whether the "devices"
		/// call succeeded.
		/// </summary>
		public static bool RetryAuth(IAsyncTaskExecution parentTask, string deviceSN)
		{
			string msg;
			KillADBServer(parentTask);
			return Execute(parentTask, "devices", deviceSN, out msg);
		}

		/// <summary>
		/// 重启adb server
		/// </summary>
		/// <returns></returns>
		public static bool RestartADB(IAsyncTaskExecution parentTask)
		{
			string output;
			Execute(parentTask, "kill-server", null, out output);
			StartADB(parentTask);
			return true;
		}

		public static void StartADB(IAsyncTaskExecution parentTask)
		{
			string output;
			Execute(parentTask, "start-server", null, null, null, out output);
		}

		/// <summary>
		/// start-server runs synchronously first; the caller must still start the returned
		/// wait-for-device task.
		/// </summary>
		public static AsyncTask GetWaitForDevice(IAsyncTaskExecution parentTask, string deviceSN, SyncCompletedHandler completed, object userState)
		{
			StartADB(parentTask);
			return GetExecuteTask("wait-for-device", deviceSN, completed, userState);
		}

		public static AsyncTask GetStatusWindowTask(IAsyncTaskExecution parentTask, string deviceSN, SyncCompletedHandler completed, object userState)
		{
			StartADB(parentTask);
			return GetExecuteTask("status-window", deviceSN, completed, userState);
		}

		/// <summary>
		/// Runs cmd with a 20-second limit. The lowercased output is inspected when the run failed
		/// or the output contains "done!". Known messages become exceptions; for "device offline"
		/// the ACDaemon and ADBUI processes are killed before throwing. Anything else is Error, so
		/// output that contains "done!" and none of those messages returns Error. Only a successful
		/// run without "done!" returns Ok.
		/// </summary>
		public static StartUpResult StartUp(string cmd, string deviceSN, IAsyncTaskExecution parentTask)
		{
			string msg;
			bool ok = Execute(parentTask, cmd, deviceSN, 20000, out msg);
			string lowered = StringUtils.SafeToLower(msg);
			if (!ok || lowered.Contains("done!"))
			{
				if (lowered.Contains("more than one device/emulator"))
				{
					throw new DeviceNeedAuthException();
				}
				if (lowered.Contains("unauthorized"))
				{
					throw new DeviceNeedAuthException();
				}
				if (lowered.Contains("device offline"))
				{
					KillAllDeviceProcesses();
					throw new DeviceNotFoundException();
				}
				if (lowered.Contains("still running?"))
				{
					throw new DaemonNotExistsException();
				}
				return StartUpResult.Error;
			}
			return StartUpResult.Ok;
		}

		/// <summary>
		/// Same flow as StartUp, except "could not access network" is checked first and raises
		/// UnknownCommandException.
		/// </summary>
		public static StartUpResult Stop(string cmd, string deviceSN, IAsyncTaskExecution parentTask)
		{
			string msg;
			bool ok = Execute(parentTask, cmd, deviceSN, 20000, out msg);
			string lowered = StringUtils.SafeToLower(msg);
			if (!ok || lowered.Contains("done!"))
			{
				if (lowered.Contains("could not access network"))
				{
					throw new UnknownCommandException();
				}
				if (lowered.Contains("more than one device/emulator"))
				{
					throw new DeviceNeedAuthException();
				}
				if (lowered.Contains("unauthorized"))
				{
					throw new DeviceNeedAuthException();
				}
				if (lowered.Contains("device offline"))
				{
					KillAllDeviceProcesses();
					throw new DeviceNotFoundException();
				}
				if (lowered.Contains("still running?"))
				{
					throw new DaemonNotExistsException();
				}
				return StartUpResult.Error;
			}
			return StartUpResult.Ok;
		}

		#endregion adb 命令行

		/// <summary>
		/// Scans the range [portMin, portMax), so an upper bound of 65535 is never tried itself.
		/// Each candidate takes a fresh snapshot of active ports, and the method throws when no
		/// port in the range is free.
		/// </summary>
		private static int FirstFreePort(int portMin, int portMax)
		{
			for (int i = portMin; i < portMax; i++)
			{
				if (IsPortAvailable(i))
				{
					return i;
				}
			}
			throw new ArgumentOutOfRangeException("没有空闲的端口可用，无法进行adb端口转发");
		}

		/// <summary>
		/// Collects the local ports of TCP listeners, UDP listeners and TCP connections on all
		/// addresses. Repeats are possible and do not affect the membership test.
		/// </summary>
		private static IList GetActivePort()
		{
			IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
			IPEndPoint[] ipEndPoints = ipGlobalProperties.GetActiveTcpListeners();
			IPEndPoint[] ipEndPoint2s = ipGlobalProperties.GetActiveUdpListeners();
			TcpConnectionInformation[] tcpConnections = ipGlobalProperties.GetActiveTcpConnections();
			IList activePort = new ArrayList();
			foreach (IPEndPoint endpoint in ipEndPoints)
			{
				activePort.Add(endpoint.Port);
			}
			foreach (IPEndPoint endpoint in ipEndPoint2s)
			{
				activePort.Add(endpoint.Port);
			}
			foreach (TcpConnectionInformation tcpInfo in tcpConnections)
			{
				activePort.Add(tcpInfo.LocalEndPoint.Port);
			}
			return activePort;
		}

		/// <summary>
		/// 指定的 TCP 端口是否被使用
		/// </summary>
		/// <param name="port"></param>
		/// <returns></returns>
		private static bool IsPortAvailable(int port)
		{
			bool result = true;
			IList list = GetActivePort();
			foreach (int i in list)
			{
				if (i == port)
				{
					result = false;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Lets only one Forward run at a time, so two callers cannot pick the same local port
		/// between probing it and forwarding it.
		/// </summary>
		private static readonly object _ForwardLock = new object();

		/// <summary>
		/// Tries three stages in order: reuse an existing forward, then up to three ports probed by
		/// binding a socket, then an upward scan. A localPort of 0 becomes 7767, and on success
		/// localPort is updated to the port actually forwarded.
		/// </summary>
		public static bool Forward(IAsyncTaskExecution parentTask, ref int localPort, int remotePort, string deviceSN)
		{
			bool value = false;
			lock (_ForwardLock)
			{
				if (localPort == 0)
				{
					localPort = 7767;
				}
				string resultStr;
				if (Execute(parentTask, "forward --list", deviceSN, out resultStr))
				{
					resultStr = resultStr.ToLower();
					string[] resultLines = resultStr.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string line in resultLines)
					{
						// Cancelling returns false at once; the lock is released as the lock block
						// exits.
						if (parentTask != null && parentTask.IsCancelled)
						{
							return false;
						}
						// The list was lowered, so the line it is compared with is lowered too. A
						// hit means the pair is already forwarded, and it is forwarded again on the
						// same port to reuse it.
						if (line == string.Format(NumberFormatInfo.InvariantInfo, "{0} tcp:{1} tcp:{2}", new object[] { deviceSN, localPort, remotePort }).ToLower())
						{
							if (Forward(parentTask, localPort, remotePort, deviceSN))
							{
								return true;
							}
							break;
						}
					}
				}
				// The first attempt binds the requested port on loopback to see whether it is
				// free. After each attempt port is reset to 0, so later attempts bind port 0 and
				// the system picks a free port. For example, if 7767 binds but adb fails, the next
				// attempt may get a port like 51234. The socket is closed before adb tries to
				// forward the port.
				int port = localPort;
				for (int i = 0; i < 3; i++)
				{
					if (parentTask != null && parentTask.IsCancelled)
					{
						break;
					}
					using (Socket serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
					{
						try
						{
							serverSocket.Bind(new IPEndPoint(IPAddress.Loopback, port));
							var endp = (IPEndPoint)serverSocket.LocalEndPoint;
							port = endp.Port;
						}
						catch (Exception)
						{
							// A bind failure on a taken port skips Forward for this attempt.
							port = 0;
						}
						serverSocket.Close();
					}
					if (port != 0)
					{
						value = Forward(parentTask, port, remotePort, deviceSN);
						if (value)
						{
							localPort = port;
							break;
						}
					}
					port = 0;
				}
				if (!value)
				{
					// Last resort: scan upward from the requested port for one not seen among
					// active TCP/UDP listeners or TCP connections. The loop ends on success, on
					// cancel, or once the device is no longer listed as a device, since then no
					// port would do; FirstFreePort throws once no port below 65535 is free.
					port = localPort;
					while (true)
					{
						// After a failed Forward while the device is still listed as a device, the
						// scan resumes from the next port.
						port = FirstFreePort(port, 65535);
						value = Forward(parentTask, port, remotePort, deviceSN);
						if (value)
						{
							localPort = port;
						}
						else if (GetDeviceState(parentTask, deviceSN) != AndroidDeviceStatus.Device)
						{
							break;
						}
						else
						{
							port = port + 1;
						}
						if (value)
						{
							break;
						}
						if (parentTask != null)
						{
							if (parentTask.IsCancelled)
							{
								break;
							}
						}
					}
				}
				return value;
			}
		}

		/// <summary>
		/// Uses the same port number on both the local and the device side.
		/// </summary>
		public static bool Forward(IAsyncTaskExecution parentTask, int remotePort, string deviceSN)
		{
			return Forward(parentTask, remotePort, remotePort, deviceSN);
		}

		/// <summary>
		/// Runs "forward tcp:L tcp:R". On failure, "bind failure" throws AdbDeviceOfflineException
		/// and "address already in use" without "device offline" returns false. Any other failure
		/// also returns false through ok.
		/// </summary>
		public static bool Forward(IAsyncTaskExecution parentTask, int localPort, int remotePort, string deviceSN)
		{
			string strCommand = "forward tcp:" + localPort + " tcp:" + remotePort;
			string msg;
			bool ok = Execute(parentTask, strCommand, deviceSN, null, null, out msg);
			msg = msg.ToLower();
			Trace.WriteLine("Forward " + remotePort + " " + msg);
			if (!ok)
			{
				if ((msg != null) && (msg.Contains("bind failure")))
				{
					throw new AdbDeviceOfflineException();
				}
				if ((msg == null) || ((msg.Contains("address already in use")) && (!msg.Contains("device offline"))))
				{
					return false;
				}
			}
			return ok;
		}

		/// <summary>
		/// Runs "forward --remove tcp:L". A failure throws on "bind failure" and returns false on
		/// "address already in use"; any other failure still returns true.
		/// </summary>
		public static bool UnForward(IAsyncTaskExecution parentTask, int localPort, string deviceSN)
		{
			string msg;
			bool ok = Execute(parentTask, string.Format(NumberFormatInfo.InvariantInfo, "forward --remove tcp:{0}", new object[] { localPort }), deviceSN, null, null, out msg);
			Trace.WriteLine("UnForward " + localPort + " " + msg);
			if (!ok)
			{
				msg = msg.ToLower();
				if ((msg != null) && (msg.Contains("bind failure")))
				{
					throw new AdbDeviceOfflineException();
				}
				if ((msg == null) || (msg.Contains("address already in use")))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Runs kill-server with no serial; the result is whether the adb call succeeded.
		/// </summary>
		public static bool KillADBServer(IAsyncTaskExecution parentTask)
		{
			string msg;
			return Execute(parentTask, "kill-server", string.Empty, out msg);
		}

		/// <summary>
		/// The server is asked to stop through adb before any remaining adb processes are killed by
		/// name.
		/// </summary>
		public static void KillAllAdbs(IAsyncTaskExecution parentTask)
		{
			KillADBServer(parentTask);
			KillAllAdbProcesses();
		}

		/// <summary>
		/// Kills every process named ACDaemon or ADBUI through KillProcess.
		/// </summary>
		private static void KillAllDeviceProcesses()
		{
			Process[] ps = Process.GetProcessesByName("ACDaemon");
			foreach (Process p in ps)
			{
				KillProcess(p, null);
			}
			ps = Process.GetProcessesByName("ADBUI");
			foreach (Process adbUIProcess in ps)
			{
				KillProcess(adbUIProcess, null);
			}
		}

		/// <summary>
		/// 尝试终止进程
		/// </summary>
		/// <param name="p"></param>
		private static void KillProcess(Process p, string argument)
		{
			// Windows uses Win32.KillProcess; other systems use Process.Kill.
			if (OSUtils.IsWindows)
			{
				Win32.KillProcess(p, null);
			}
			else
			{
				p.Kill();
			}
		}

		/// <summary>
		/// Kills every process named "adb" (case-insensitive) or accepted by IsAdbUIProcess,
		/// skipping ids of 10 or less and processes that have already exited.
		/// </summary>
		private static void KillAllAdbProcesses()
		{
			Process[] ps = Process.GetProcesses();
			foreach (Process p in ps)
			{
				string processName = string.Empty;
				try
				{
					processName = p.ProcessName;
					if (p.Id > 10 && !p.HasExited)
					{
						if (string.Equals(processName, "adb", StringComparison.OrdinalIgnoreCase)
							  || IsAdbUIProcess(p))
						{
							KillProcess(p, null);
						}
					}
				}
				catch (Win32Exception ex)
				{
					// Native error 5 is the Windows access-denied code; processes that cannot be
					// inspected or killed for that reason are skipped without a trace line.
					if (ex.NativeErrorCode != 5)
					{
						Trace.WriteLine(string.Format("尝试kill进程失败:{0};", processName) + ex.Message);
					}
				}
				catch (Exception ex)
				{
					Trace.WriteLine(string.Format("尝试kill进程失败:{0};", processName) + ex.Message);
				}
				finally
				{
					// Every Process from GetProcesses is disposed here, whether it was killed or
					// skipped.
					p.Dispose();
				}
			}
		}

		private static bool IsAdbUIProcess(Process p)
		{
			return false;
		}
	}
}
