/*
 * Turns a typed command line into an adb request for one connection and runs it, writing output
 * lines through base.WriteOutput. OnExecute has ParseCommand split the line into words, pick a
 * mode and build the request text, then switches on the mode to one runner. ParseCommand also
 * fills the parts and collectOutput fields, which TransferFile, InstallPackage and the reply
 * readers use later, so parsing must come before any runner. Most runners open Adb, send one
 * request, read a reply or stream lines, and close.
 */
namespace DeviceCommands {
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Text;

	using Utility;
	using Tasks;

	using ZALRELIN.Device;

	internal class ShellCommandTask : ActionBase, LMK, IAsyncTask {

		private string commandLine;
		/// <summary>
		/// Words of the command line with empty entries dropped; runners that parse their own
		/// options read it again.
		/// </summary>
		private string[] parts;
		/// <summary>
		/// Passed to Adb.ReadResponse; false until a parse branch sets it, and the package branch
		/// never sets it.
		/// </summary>
		private bool collectOutput;

		public ShellCommandTask(string serial, string commandLine, SyncCompletedHandler callback, object state)
			: base(serial, callback, state) {
			this.commandLine = commandLine;
		}

		/// <summary>
		/// Returns true in every case but the server-restart command, which runs during parsing and
		/// stores its outcome in result. An unrecognized word, an empty line or an option form
		/// lacking words leaves mode None and arguments empty.
		/// </summary>
		private bool ParseCommand(string commandLine, out string arguments, out ShellCommandTask.CommandMode mode, ref bool result) {
			mode = CommandMode.None;
			arguments = string.Empty;

			// Only spaces separate words and runs of them collapse, so two spaces still give two
			// words, while a tab stays inside a word.
			this.parts = commandLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (this.parts.Length > 0) {
				// Only the command word is lowercased; later words keep their case, except the
				// option word read below.
				string command = this.parts[0].ToLower();

				if (command == StringTable.Get(5298)) {
					arguments = StringTable.Get(3866);
					mode = CommandMode.Shell;
					collectOutput = false;
				} else if (command == StringTable.Get(1386)) {
					arguments = StringTable.Get(5652);
					mode = CommandMode.Shell;
					collectOutput = true;
				} else if (command == StringTable.Get(2560)) {
					collectOutput = true;
					mode = CommandMode.Shell;
					// WithSerial prefixes the request with this connection's serial, or a fixed
					// prefix when there is none.
					arguments = WithSerial(StringTable.Get(5677));
				} else if (command == StringTable.Get(2591)) {
					collectOutput = true;
					mode = CommandMode.Monitor;
					arguments = WithSerial(StringTable.Get(5313));
				} else if (command == StringTable.Get(5313)) {
					collectOutput = true;
					mode = CommandMode.Shell;
					// Sends the whole raw command line, first word and original case included,
					// behind the serial prefix.
					arguments = this.GetCommand();
				} else if (command == StringTable.Get(2491)) {
					collectOutput = false;
					mode = CommandMode.ShellWithFallback;
					// The serial is formatted in directly here, so an empty ConnectionId is not
					// replaced by WithSerial's prefix.
					arguments = string.Format(StringTable.Get(5702), this.ConnectionId);
				} else if (command == StringTable.Get(5332)) {
					collectOutput = false;
					mode = CommandMode.Shell;
					// The restart runs now, during parsing; returning false makes OnExecute return
					// this result at once, before its cancel and completed checks.
					result = ServerControl.Restart(this);
					return false;
				} else if (command == StringTable.Get(2535)) {
					arguments = StringTable.Get(5741);
					mode = CommandMode.Connect;
					collectOutput = false;
				} else if (command == StringTable.Get(2512)) {
					arguments = StringTable.Get(4307);
					mode = CommandMode.KillServer;
					collectOutput = false;
				} else if (command == StringTable.Get(5355) || command == StringTable.Get(5370)) {
					mode = CommandMode.Shell;
					collectOutput = true;

					// A second word starting with '-' is read as an option. Otherwise the second
					// and third words are passed through as plain arguments. A form without the
					// words it needs is reported as an unknown command is, and nothing runs.
					if (this.parts.Length > 1 && this.parts[1][0] == '-') {
						string option = this.parts[1].ToLower();

						if (option == StringTable.Get(5776)) {
							arguments = WithSerial(StringTable.Get(5854));
						} else if (option == StringTable.Get(5789) && this.parts.Length > 2) {
							arguments = string.Format(StringTable.Get(5879), WithSerial(StringTable.Get(5894)), this.parts[2]);
						} else if (option == StringTable.Get(5806)) {
							arguments = WithSerial(StringTable.Get(5917));
						} else if (option == StringTable.Get(5831) && this.parts.Length > 2) {
							// Unlike the other options, this one passes the option word itself
							// along with the third word.
							arguments = string.Format(StringTable.Get(5948), WithSerial(StringTable.Get(5971)), this.parts[1], this.parts[2]);
						}
					} else if (this.parts.Length > 2) {
						// With four or more words, only the second and third are used.
						arguments = string.Format(StringTable.Get(5948), WithSerial(StringTable.Get(5355)), this.parts[1], this.parts[2]);
					}
					if (arguments.Length == 0) {
						mode = CommandMode.None;
						JLogger.Log(string.Format(StringTable.Get(6098), commandLine), LogLevel.ERR);
					}
				} else if (command == StringTable.Get(5385) && this.parts.Length > 1) {
					collectOutput = true;
					mode = CommandMode.Stream;
					// Keeps every word after the command; see BuildCommand.
					arguments = BuildCommand(StringTable.Get(5385), this.parts);
				} else if (command == StringTable.Get(5396)) {
					arguments = StringTable.Get(6004);
					mode = CommandMode.Stream;
					collectOutput = true;
				} else if (command == StringTable.Get(5431)) {
					arguments = StringTable.Get(6039);
					mode = CommandMode.Stream;
					collectOutput = true;
				} else if (command == StringTable.Get(5462) || command == StringTable.Get(5475) || command == StringTable.Get(5490) || command == StringTable.Get(5501)
					|| command == StringTable.Get(5508) || command == StringTable.Get(5517) || command == StringTable.Get(5546)) {
					mode = CommandMode.Stream;
					// The lowercased command word is formatted in, and at most the second word is
					// appended with no separator added; a third word is dropped.
					arguments = string.Format(StringTable.Get(6070), command);
					if (this.parts.Length > 1) {
						arguments = arguments + this.parts[1];
					}
					collectOutput = true;
				} else if (command == StringTable.Get(5573) || command == StringTable.Get(1011)) {
					mode = CommandMode.FileTransfer;
					collectOutput = true;
					// TransferFile ignores this text and reparses parts for source, destination
					// and flags.
					arguments = StringTable.Get(1030);
				} else if (command == StringTable.Get(5582)) {
					mode = CommandMode.Package;
					arguments = string.Empty;
				} else if (command == StringTable.Get(5597)) {
					mode = CommandMode.Stream;
					// Unlike BuildCommand, this keeps the command word as well as all the others.
					arguments = BuildArguments(this.parts);
					collectOutput = true;
				} else if (command == StringTable.Get(5616)) {
					mode = CommandMode.Shell;
					arguments = string.Format(StringTable.Get(6079), command);
					if (this.parts.Length > 1) {
						arguments = arguments + this.parts[1];
					}
					collectOutput = true;
				} else if (command == StringTable.Get(5637)) {
					mode = CommandMode.ResultCheck;
					arguments = string.Format(StringTable.Get(6079), command);
					if (this.parts.Length > 1) {
						arguments = arguments + this.parts[1];
					}
					collectOutput = true;
				} else {
					JLogger.Log(string.Format(StringTable.Get(6098), commandLine), LogLevel.ERR);
				}
			}

			return true;
		}

		/// <summary>
		/// Parsing comes first, then the run stops if the task is canceled or already completed.
		/// Mode None falls to default and yields false.
		/// </summary>
		protected override bool OnExecute(object state) {
			// Stays false unless a runner, or the restart during parsing, sets it.
			bool result = false;
			string arguments;
			CommandMode mode;

			// Only the server-restart branch returns false here; its work is already done, so its
			// result bypasses the checks below.
			if (!ParseCommand(this.commandLine, out arguments, out mode, ref result)) {
				return result;
			}

			if (base.IsCanceled) {
				return result;
			}

			if (base.IsCompleted) {
				return result;
			}

			switch (mode) {
				case CommandMode.Shell:
					result = this.RunShell(arguments);
					break;
				case CommandMode.Monitor:
					result = Monitor(arguments);
					break;
				case CommandMode.Stream:
					result = StreamShell(arguments);
					break;
				case CommandMode.FileTransfer:
					result = TransferFile(arguments);
					break;
				case CommandMode.Package:
					result = InstallPackage(arguments);
					break;
				case CommandMode.ShellWithFallback:
					result = RunShellWithFallback(arguments);
					break;
				case CommandMode.Connect:
					result = TestConnection(arguments);
					break;
				case CommandMode.KillServer:
					result = KillServer(arguments);
					break;
				case CommandMode.ResultCheck:
					result = RunShellWithResult(arguments);
					break;
				default:
					break;
			}

			return result;
		}

		// Manages the call of a shell command. 
		private bool RunShell(string arguments) {
			bool result = false;
			// The third argument is false only when arguments start with the StringTable.Get(6147)
			// prefix. Once connected, Adb.Close() runs on every path before returning.
			bool connected = Adb.Open(this, true, !arguments.StartsWith(StringTable.Get(6147), StringComparison.OrdinalIgnoreCase));

			if (!connected) {
				return result;
			}

			// The connect request text counts as success once the connection opens, and nothing is
			// sent.
			if (string.Equals(arguments, StringTable.Get(5741), StringComparison.OrdinalIgnoreCase)) {
				result = true;
			} else if (Adb.Send(arguments)) {
				AdbResponse output = Adb.ReadResponse(collectOutput);
				WriteResponse(output);
				// The reply is written out before its status is judged, so a failed request still
				// shows its text.
				result = output.Status == ResponseStatus.Okay;
			}

			Adb.Close();
			return result;
		}

		/// <summary>
		/// Succeeds exactly when Adb.Open succeeds with its third argument false; arguments is not
		/// used, and the connection is closed again at once.
		/// </summary>
		private bool TestConnection(string arguments) {
			bool result = false;
			bool connected = Adb.Open(this, true, false);

			if (!connected) {
				return result;
			}

			result = true;
			Adb.Close();

			return result;
		}

		private bool KillServer(string arguments) {
			// The arguments are not passed on; the outcome is whatever Adb.KillServer returns.
			return Adb.KillServer();
		}

		/// <summary>
		/// Any failure, including a failed connect, falls back to KillServer and then a connection
		/// test. Output text equal to StringTable.Get(231) also counts as success.
		/// </summary>
		private bool RunShellWithFallback(string arguments) {
			bool result = false;
			bool connected = Adb.Open(this, true, !arguments.StartsWith(StringTable.Get(6147), StringComparison.OrdinalIgnoreCase));

			if (connected) {
				if (string.Equals(arguments, StringTable.Get(5741), StringComparison.OrdinalIgnoreCase)) {
					result = true;
				} else if (Adb.Send(arguments)) {
					AdbResponse output = Adb.ReadResponse(collectOutput);
					WriteResponse(output);
					result = output.Status == ResponseStatus.Okay || string.Equals(output.Text, StringTable.Get(231), StringComparison.OrdinalIgnoreCase);
				}

				Adb.Close();
			}

			// A failed KillServer leaves result false and skips the connection test; only after a
			// successful kill does TestConnection decide.
			if (!result && KillServer(StringTable.Get(4307))) {
				result = TestConnection(StringTable.Get(5741));
			}

			return result;
		}

		/// <summary>
		/// Lines go to WriteOutput as they arrive instead of being collected. The result is
		/// whatever the streaming call returns.
		/// </summary>
		private bool StreamShell(string arguments) {
			bool result = false;
			bool connected = Adb.Open(this, true, !arguments.StartsWith(StringTable.Get(6147), StringComparison.OrdinalIgnoreCase));

			if (connected) {
				if (Adb.Send(arguments)) {
					// collectOutput is not used here; each line goes straight to WriteOutput
					// through the OutputLineHandler delegate.
					result = Adb.ReadLines(new OutputLineHandler(base.WriteOutput));
				}

				Adb.Close();
			}

			return result;
		}

		/// <summary>
		/// Both source and destination are required, and it returns false without either. isPush
		/// picks PushFileTask over PullFileTask. The result is what base.ExecuteTask returns.
		/// </summary>
		private bool TransferFile(string arguments) {
			bool result = false;
			bool isPush; bool quiet; bool preserveTimestamps;
			string source; string destination;
			// The parser gets every word, the command word included; the mode's arguments text is
			// not used.
			FileTransferParser.Parse(this.parts, out source, out destination, out isPush, out quiet, out preserveTimestamps);

			if (string.IsNullOrEmpty(source)) {
				return result;
			}
			if (string.IsNullOrEmpty(destination)) {
				return result;
			}

			if (isPush) {
				// The sub-task gets no callback or state and runs on the same connection id
				// through ExecuteTask.
				result = base.ExecuteTask(new PushFileTask(this.ConnectionId, source, destination, preserveTimestamps, null, null));
			} else {
				result = base.ExecuteTask(new PullFileTask(this.ConnectionId, source, destination, preserveTimestamps, null, null));
			}

			return result;
		}

		private bool InstallPackage(string arguments) {
			bool result = false;

			string packagePath; InstallLocation location; InstallFlags flags;
			// Reads the package path, install location and flags from all words; arguments is not
			// used.
			InstallApplicationTask.ParseArguments(this.parts, out packagePath, out location, out flags);

			if (string.IsNullOrEmpty(packagePath)) {
				return result;
			}

			result = base.ExecuteTask(new InstallApplicationTask(this.ConnectionId, new AndroidPackage(packagePath), location, flags, null, null));

			return result;
		}

		// Manages the call of a shell command. 
		private bool RunShellWithResult(string arguments) {
			bool result = false;
			bool connected = Adb.Open(this, true, !arguments.StartsWith(StringTable.Get(6147), StringComparison.OrdinalIgnoreCase));

			if (connected) {
				if (Adb.Send(arguments)) {
					AdbResponse output = Adb.ReadResponse(collectOutput);
					WriteResponse(output);
					// Success needs the Okay status and output starting with one of two prefixes,
					// compared ignoring case. Null output gives false.
					result = output.Status == ResponseStatus.Okay && ((output.Text != null) && (output.Text.StartsWith(StringTable.Get(6156), StringComparison.OrdinalIgnoreCase) || output.Text.StartsWith(StringTable.Get(6181), StringComparison.OrdinalIgnoreCase)));
				}

				Adb.Close();
			}

			return result;
		}

		/// <summary>
		/// Polls every 250 ms until the task is canceled or completes, reporting status through
		/// WriteOutput. The return value is Success, which becomes true after any Okay status.
		/// </summary>
		private bool Monitor(string arguments) {
			// Passed as Adb.Open's second argument, so only the first pass gets true.
			bool firstAttempt = true;

			string lastStatus = string.Empty;
			bool skippedStart = false;
			// Allows one DeviceState.Restart for the whole monitoring run, not one per pass.
			bool canRetry = true;

			base.Success = false;

			Stopwatch timer = Stopwatch.StartNew();

			while ((!base.IsCanceled) && (!base.IsCompleted)) {
				Adb.Reset();
				// The request is rebuilt each pass from a fixed string, so the arguments passed in
				// are not used.
				arguments = WithSerial(StringTable.Get(5313));

				bool connected = Adb.Open(this, firstAttempt, !arguments.StartsWith(StringTable.Get(6147), StringComparison.OrdinalIgnoreCase));

				if (!connected) {
					// A failed open ends monitoring; Success keeps whatever an earlier pass set.
					break;
				} else {
					firstAttempt = false;

					if (Adb.Send(arguments)) {
						AdbResponse output = Adb.ReadResponse(collectOutput);

						switch (output.Status) {
							case ResponseStatus.Okay:
								base.Success = true;
								break;
							case ResponseStatus.Offline:
							case ResponseStatus.NotFound:
							case ResponseStatus.Unauthorized:
								if (canRetry) {
									canRetry = false;
									DeviceState.Restart(this);
									// continue skips the status handling and the 250 ms sleep, so
									// the next pass starts right after the restart.
									continue;
								}
								// A second offline, not-found or unauthorized reply after the one
								// restart falls through, and its text is handled like any other.
								break;
						}

						string status = output.Text;

						bool isDefault = string.Equals(status, StringTable.Get(2063), StringComparison.OrdinalIgnoreCase);
						bool isAlternate = string.Equals(status, StringTable.Get(2031), StringComparison.OrdinalIgnoreCase);

						if (isDefault || isAlternate) {
							// Either of these two reply texts is replaced by the state queried for
							// this connection.
							status = DeviceState.Query(this, this.ConnectionId);
						}

						// A changed status restarts the 20-second timer. The first
						// StringTable.Get(1881) status is swallowed once and leaves lastStatus
						// unchanged.
						if (!string.Equals(status, lastStatus)) {
							timer = Stopwatch.StartNew();

							if (!skippedStart && status == StringTable.Get(1881)) {
								skippedStart = true;
							} else {
								lastStatus = status;

								// An empty status is shown as StringTable.Get(2063), but lastStatus
								// keeps the empty value.
								if (string.IsNullOrEmpty(status)) {
									status = StringTable.Get(2063);
								}

								string message = string.Format(StringTable.Get(6222), status);

								base.WriteOutput(message);
							}
						} else if (timer.Elapsed.TotalSeconds >= 20) {
							lastStatus = status;
							timer = Stopwatch.StartNew();

							if (string.IsNullOrEmpty(status)) {
								// isAlternate means the reply was the alternate text; if the query
								// returned empty, that text is shown instead.
								if (isAlternate) {
									status = StringTable.Get(2031);
								}
							}

							if (string.IsNullOrEmpty(status)) {
								status = StringTable.Get(2063);
							}

							string message = string.Format(StringTable.Get(6222), status);

							base.WriteOutput(message);
						}
					}
				}
				base.Sleep(250);
			}

			return base.Success;
		}

		/// <summary>
		/// Joins all words with single spaces after a fixed prefix and one space; two words give
		/// prefix, space, first word, space, second word.
		/// </summary>
		private string BuildArguments(string[] parts) {
			StringBuilder builder = new StringBuilder();

			builder.Append(StringTable.Get(6243));
			builder.Append(' ');

			for (int index = 0; index < parts.Length; index++) {
				builder.Append(parts[index]);
				if (index < parts.Length - 1) {
					builder.Append(' ');
				}
			}

			return builder.ToString();
		}

		/// <summary>
		/// Formats the verb with the second word, adds a space, then joins the words from the third
		/// on; with exactly two words the result ends in that space. Needs at least two words,
		/// which the calling branch checks.
		/// </summary>
		private string BuildCommand(string verb, string[] parts) {
			StringBuilder builder = new StringBuilder();
			builder.AppendFormat(StringTable.Get(5879), verb, parts[1]);
			builder.Append(' ');

			for (int index = 2; index < parts.Length; index++) {
				builder.Append(parts[index]);

				if (index < parts.Length - 1) {
					builder.Append(' ');
				}
			}

			return builder.ToString();
		}

		private string GetCommand() {
			return WithSerial(this.commandLine);
		}

		/// <summary>
		/// A null or empty serial uses the StringTable.Get(6299) prefix instead of formatting in
		/// the serial.
		/// </summary>
		private string WithSerial(string arguments) {
			string serial = this.ConnectionId;

			if (!string.IsNullOrEmpty(serial)) {
				return string.Format(StringTable.Get(6260), serial, arguments);
			}

			return StringTable.Get(6299) + arguments;
		}

		/// <summary>
		/// Stops early once IsRunning turns false. Null or empty output sends no lines.
		/// </summary>
		private void WriteResponse(AdbResponse output) {
			if (!string.IsNullOrEmpty(output.Text)) {
				// StringReader splits on \r\n, \n or \r, so each reply line is written separately.
				using (StringReader reader = new StringReader(output.Text)) {
					string line;

					while (base.IsRunning && (line = reader.ReadLine()) != null) {
						base.WriteOutput(line);
					}
				}
			}
		}

		private enum CommandMode {
			None,
			Shell,
			Monitor,
			Stream,
			FileTransfer,
			Package,
			ShellWithFallback,
			Connect,
			KillServer,
			ResultCheck
		}
	}
}
