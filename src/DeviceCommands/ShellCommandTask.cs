namespace DeviceCommands {
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Text;

	using Utility;
	using Tasks;

	using ZALRELIN.Device;

	/// <summary>
	/// Turns one typed command line into an adb call and runs it. The first word picks the mode and
	/// whether output is collected.
	/// </summary>
	internal class ShellCommandTask : NC, LMK, MMK {

		private string commandLine;
		private string[] parts;
		private bool collectOutput;

		public ShellCommandTask(string serial, string commandLine, BKK callback, object state)
			: base(serial, callback, state) {
			this.commandLine = commandLine;
		}

		/// <summary>
		/// Splitting drops empty entries, so repeated spaces never make empty words. Returns false
		/// only when the command was finished here and result already holds its outcome. Otherwise
		/// it returns true, with mode None for an empty line or an unknown first word.
		/// </summary>
		private bool ParseCommand(string commandLine, out string arguments, out ShellCommandTask.CommandMode mode, ref bool result) {
			mode = CommandMode.None;
			arguments = string.Empty;

			this.parts = commandLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (this.parts.Length > 0) {
				// The first word is lowered, so command matching ignores case. Options in the
				// second word are lowered too, but later words keep their case.
				string command = this.parts[0].ToLower();

				if (command == GD.I(5298)) {
					arguments = GD.I(3866);
					mode = CommandMode.Shell;
					collectOutput = false;
				} else if (command == GD.I(1386)) {
					arguments = GD.I(5652);
					mode = CommandMode.Shell;
					collectOutput = true;
				} else if (command == GD.I(2560)) {
					collectOutput = true;
					mode = CommandMode.Shell;
					arguments = WithSerial(GD.I(5677));
				} else if (command == GD.I(2591)) {
					collectOutput = true;
					mode = CommandMode.Monitor;
					arguments = WithSerial(GD.I(5313));
				} else if (command == GD.I(5313)) {
					collectOutput = true;
					mode = CommandMode.Shell;
					arguments = this.GetCommand();
				} else if (command == GD.I(2491)) {
					collectOutput = false;
					mode = CommandMode.ShellWithFallback;
					arguments = string.Format(GD.I(5702), this.BB);
				} else if (command == GD.I(5332)) {
					collectOutput = false;
					mode = CommandMode.Shell;
					result = PC.Z(this);
					return false;
				} else if (command == GD.I(2535)) {
					arguments = GD.I(5741);
					mode = CommandMode.Connect;
					collectOutput = false;
				} else if (command == GD.I(2512)) {
					arguments = GD.I(4307);
					mode = CommandMode.Reset;
					collectOutput = false;
				} else if (command == GD.I(5355) || command == GD.I(5370)) {
					mode = CommandMode.Shell;
					collectOutput = true;

					// A second word starting with '-' is read as an option. Otherwise the second
					// and third words are passed through as plain arguments. A form without the
					// words it needs is reported as an unknown command is, and nothing runs.
					if (this.parts.Length > 1 && this.parts[1][0] == '-') {
						string option = this.parts[1].ToLower();

						if (option == GD.I(5776)) {
							arguments = WithSerial(GD.I(5854));
						} else if (option == GD.I(5789) && this.parts.Length > 2) {
							arguments = string.Format(GD.I(5879), WithSerial(GD.I(5894)), this.parts[2]);
						} else if (option == GD.I(5806)) {
							arguments = WithSerial(GD.I(5917));
						} else if (option == GD.I(5831) && this.parts.Length > 2) {
							arguments = string.Format(GD.I(5948), WithSerial(GD.I(5971)), this.parts[1], this.parts[2]);
						}
					} else if (this.parts.Length > 2) {
						arguments = string.Format(GD.I(5948), WithSerial(GD.I(5355)), this.parts[1], this.parts[2]);
					}
					if (arguments.Length == 0) {
						mode = CommandMode.None;
						OUK.I(string.Format(GD.I(6098), commandLine), (NUK)17);
					}
				} else if (command == GD.I(5385) && this.parts.Length > 1) {
					collectOutput = true;
					mode = CommandMode.Stream;
					arguments = BuildCommand(GD.I(5385), this.parts);
				} else if (command == GD.I(5396)) {
					arguments = GD.I(6004);
					mode = CommandMode.Stream;
					collectOutput = true;
				} else if (command == GD.I(5431)) {
					arguments = GD.I(6039);
					mode = CommandMode.Stream;
					collectOutput = true;
				} else if (command == GD.I(5462) || command == GD.I(5475) || command == GD.I(5490) || command == GD.I(5501)
					|| command == GD.I(5508) || command == GD.I(5517) || command == GD.I(5546)) {
					// These commands share one format. Only the command word and an optional
					// second word are added.
					mode = CommandMode.Stream;
					arguments = string.Format(GD.I(6070), command);
					if (this.parts.Length > 1) {
						arguments = arguments + this.parts[1];
					}
					collectOutput = true;
				} else if (command == GD.I(5573) || command == GD.I(1011)) {
					mode = CommandMode.Install;
					collectOutput = true;
					arguments = GD.I(1030);
				} else if (command == GD.I(5582)) {
					mode = CommandMode.Transfer;
					arguments = string.Empty;
				} else if (command == GD.I(5597)) {
					mode = CommandMode.Stream;
					arguments = BuildArguments(this.parts);
					collectOutput = true;
				} else if (command == GD.I(5616)) {
					mode = CommandMode.Shell;
					arguments = string.Format(GD.I(6079), command);
					if (this.parts.Length > 1) {
						arguments = arguments + this.parts[1];
					}
					collectOutput = true;
				} else if (command == GD.I(5637)) {
					mode = CommandMode.ResultCheck;
					arguments = string.Format(GD.I(6079), command);
					if (this.parts.Length > 1) {
						arguments = arguments + this.parts[1];
					}
					collectOutput = true;
				} else {
					// An unknown command is only reported. Mode stays None, so nothing runs and
					// the task result is false.
					OUK.I(string.Format(GD.I(6098), commandLine), (NUK)17);
				}
			}

			return true;
		}

		/// <summary>
		/// Parsing comes first, then the run stops if QB is set or the task is already completed.
		/// Mode None falls to default and yields false.
		/// </summary>
		protected override bool I(object state) {
			bool result = false;
			string arguments;
			CommandMode mode;

			if (!ParseCommand(this.commandLine, out arguments, out mode, ref result)) {
				return result;
			}

			if (base.QB) {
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
				case CommandMode.Install:
					result = Install(arguments);
					break;
				case CommandMode.Transfer:
					result = Transfer(arguments);
					break;
				case CommandMode.ShellWithFallback:
					result = RunShellWithFallback(arguments);
					break;
				case CommandMode.Connect:
					result = TestConnection(arguments);
					break;
				case CommandMode.Reset:
					result = Reset(arguments);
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
			// The third argument is false only when arguments start with the GD.I(6147) prefix.
			// Once connected, ar.I() runs on every path before returning.
			bool connected = ar.I(this, true, !arguments.StartsWith(GD.I(6147), StringComparison.OrdinalIgnoreCase));

			if (!connected) {
				return result;
			}

			// This argument counts as success without sending anything.
			if (string.Equals(arguments, GD.I(5741), StringComparison.OrdinalIgnoreCase)) {
				result = true;
			} else if (ar.Z(arguments)) {
				RC output = ar.ce(collectOutput);
				WriteOutput(output);
				result = output.bg == SC.I;
			}

			ar.I();
			return result;
		}

		private bool TestConnection(string arguments) {
			bool result = false;
			bool connected = ar.I(this, true, false);

			if (!connected) {
				return result;
			}

			result = true;
			ar.I();

			return result;
		}

		private bool Reset(string arguments) {
			return ar.ch();
		}

		/// <summary>
		/// Any failure, including a failed connect, falls back to Reset and then a connection test.
		/// Output text equal to GD.I(231) also counts as success.
		/// </summary>
		private bool RunShellWithFallback(string arguments) {
			bool result = false;
			bool connected = ar.I(this, true, !arguments.StartsWith(GD.I(6147), StringComparison.OrdinalIgnoreCase));

			if (connected) {
				if (string.Equals(arguments, GD.I(5741), StringComparison.OrdinalIgnoreCase)) {
					result = true;
				} else if (ar.Z(arguments)) {
					RC output = ar.ce(collectOutput);
					WriteOutput(output);
					result = output.bg == SC.I || string.Equals(output.I, GD.I(231), StringComparison.OrdinalIgnoreCase);
				}

				ar.I();
			}

			if (!result && Reset(GD.I(4307))) {
				result = TestConnection(GD.I(5741));
			}

			return result;
		}

		/// <summary>
		/// Lines go to EB as they arrive instead of being collected. The result is whatever the
		/// streaming call returns.
		/// </summary>
		private bool StreamShell(string arguments) {
			bool result = false;
			bool connected = ar.I(this, true, !arguments.StartsWith(GD.I(6147), StringComparison.OrdinalIgnoreCase));

			if (connected) {
				if (ar.Z(arguments)) {
					result = ar.I(new OutputLineHandler(base.EB));
				}

				ar.I();
			}

			return result;
		}

		/// <summary>
		/// Both source and target are required, and it returns false without either. firstFlag
		/// picks YB over XB. The result is what base.KE returns.
		/// </summary>
		private bool Install(string arguments) {
			bool result = false;
			bool firstFlag; bool secondFlag; bool thirdFlag;
			string source; string target;
			WB.UF(this.parts, out source, out target, out firstFlag, out secondFlag, out thirdFlag);

			if (string.IsNullOrEmpty(source)) {
				return result;
			}
			if (string.IsNullOrEmpty(target)) {
				return result;
			}

			if (firstFlag) {
				result = base.KE(new YB(this.BB, source, target, thirdFlag, null, null));
			} else {
				result = base.KE(new XB(this.BB, source, target, thirdFlag, null, null));
			}

			return result;
		}

		private bool Transfer(string arguments) {
			bool result = false;

			string path; HC direction; IC options;
			FC.UF(this.parts, out path, out direction, out options);

			// Without a path nothing is queued and the result is false.
			if (string.IsNullOrEmpty(path)) {
				return result;
			}

			result = base.KE(new FC(this.BB, new LYJ(path), direction, options, null, null));

			return result;
		}

		// Manages the call of a shell command. 
		private bool RunShellWithResult(string arguments) {
			bool result = false;
			bool connected = ar.I(this, true, !arguments.StartsWith(GD.I(6147), StringComparison.OrdinalIgnoreCase));

			if (connected) {
				if (ar.Z(arguments)) {
					RC output = ar.ce(collectOutput);
					WriteOutput(output);
					// Success needs the SC.I status and output starting with one of two prefixes,
					// compared ignoring case. Null output gives false.
					result = output.bg == SC.I && ((output.I != null) && (output.I.StartsWith(GD.I(6156), StringComparison.OrdinalIgnoreCase) || output.I.StartsWith(GD.I(6181), StringComparison.OrdinalIgnoreCase)));
				}

				ar.I();
			}

			return result;
		}

		/// <summary>
		/// Polls every 250 ms until QB is set or the task completes, reporting status through EB.
		/// The return value is UF, which becomes true after any SC.I status.
		/// </summary>
		private bool Monitor(string arguments) {
			bool firstAttempt = true;

			string lastStatus = string.Empty;
			bool skippedStart = false;
			bool canRetry = true;

			base.UF = false;

			Stopwatch timer = Stopwatch.StartNew();

			while ((!base.QB) && (!base.IsCompleted)) {
				ar.cl();
				// Rebuilt on every pass. firstAttempt is true only for the first connect.
				arguments = WithSerial(GD.I(5313));

				bool connected = ar.I(this, firstAttempt, !arguments.StartsWith(GD.I(6147), StringComparison.OrdinalIgnoreCase));

				if (!connected) {
					break;
				} else {
					firstAttempt = false;

					if (ar.Z(arguments)) {
						RC output = ar.ce(collectOutput);

						switch (output.bg) {
							case SC.I:
								base.UF = true;
								break;
							case SC.BB:
							case SC.CB:
							case SC.DB:
								if (canRetry) {
									canRetry = false;
									AC.cc(this);
									// Only one retry per run. continue skips the 250 ms wait, so
									// the retry starts at once.
									continue;
								}
								break;
						}

						string status = output.I;

						bool isDefault = string.Equals(status, GD.I(2063), StringComparison.OrdinalIgnoreCase);
						bool isAlternate = string.Equals(status, GD.I(2031), StringComparison.OrdinalIgnoreCase);

						if (isDefault || isAlternate) {
							status = AC.I(this, this.BB);
						}

						// A changed status restarts the 20-second timer. The first GD.I(1881)
						// status is swallowed once and leaves lastStatus unchanged.
						if (!string.Equals(status, lastStatus)) {
							timer = Stopwatch.StartNew();

							if (!skippedStart && status == GD.I(1881)) {
								skippedStart = true;
							} else {
								lastStatus = status;

								// An empty status is shown as GD.I(2063), but lastStatus keeps the
								// empty value.
								if (string.IsNullOrEmpty(status)) {
									status = GD.I(2063);
								}

								string message = string.Format(GD.I(6222), status);

								base.EB(message);
							}
						} else if (timer.Elapsed.TotalSeconds >= 20) {
							lastStatus = status;
							timer = Stopwatch.StartNew();

							if (string.IsNullOrEmpty(status)) {
								if (isAlternate) {
									status = GD.I(2031);
								}
							}

							if (string.IsNullOrEmpty(status)) {
								status = GD.I(2063);
							}

							string message = string.Format(GD.I(6222), status);

							base.EB(message);
						}
					}
				}
				base.QE(250);
			}

			return base.UF;
		}

		/// <summary>
		/// The prefix, one space, then all words joined by single spaces. For {"a","b"} that is the
		/// prefix plus " a b", with no trailing space.
		/// </summary>
		private string BuildArguments(string[] parts) {
			StringBuilder builder = new StringBuilder();

			builder.Append(GD.I(6243));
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
		/// Reads word 1, so at least two words are needed. A space always follows the formatted
		/// part, so exactly two words leave a trailing space.
		/// </summary>
		private string BuildCommand(string verb, string[] parts) {
			StringBuilder builder = new StringBuilder();
			builder.AppendFormat(GD.I(5879), verb, parts[1]);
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
		/// A null or empty serial uses the GD.I(6299) prefix instead of formatting in the serial.
		/// </summary>
		private string WithSerial(string arguments) {
			string serial = this.BB;

			if (!string.IsNullOrEmpty(serial)) {
				return string.Format(GD.I(6260), serial, arguments);
			}

			return GD.I(6299) + arguments;
		}

		/// <summary>
		/// Stops early once WE turns false. Null or empty output sends no lines.
		/// </summary>
		private void WriteOutput(RC output) {
			if (!string.IsNullOrEmpty(output.I)) {
				using (StringReader reader = new StringReader(output.I)) {
					string line;

					while (base.WE && (line = reader.ReadLine()) != null) {
						base.EB(line);
					}
				}
			}
		}

		private enum CommandMode {
			None,
			Shell,
			Monitor,
			Stream,
			Install,
			Transfer,
			ShellWithFallback,
			Connect,
			Reset,
			ResultCheck
		}
	}
}
