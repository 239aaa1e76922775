/*
 * Provides Windows helpers: INI values read and written through the Win32 profile API, the OS
 * version string taken from cmd, and the newest installed .NET Framework version found in the
 * registry. It also runs child processes and classifies curl failures. CurlProcessRunner starts a
 * process, writes optional stdin and closes it, then drains stdout and stderr on two background
 * threads while a caller or waiter thread waits for exit and then for both readers. ExecuteCapture
 * blocks and returns whole texts, while StartStreaming returns a StreamSession that feeds each
 * line to callbacks. CurlFailureClassifier reads exit codes, HTTP statuses and stderr text from
 * those results to decide whether a failure is final and to build a one-line message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;

using Microsoft.Win32;
using Newtonsoft.Json.Linq;

#region 辅助类IniHelper
/// <summary>
/// Wraps the Win32 private-profile functions for the one INI file named by Path. Strings go in as
/// byte arrays, so they reach the API as raw UTF-8 bytes rather than through ANSI string
/// marshaling.
/// </summary>
public class IniHelper
{
    /// <summary>
    /// Size in bytes of the buffer that Read hands to GetPrivateProfileString, terminator included.
    /// </summary>
    private const int BUFFER_SIZE = 2048;

    [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
    private static extern long WritePrivateProfileString(byte[] section, byte[] key, byte[] val, string filePath);

    [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
    private static extern int GetPrivateProfileString(byte[] section, byte[] key, byte[] def, byte[] retVal, int size, string filePath);

    public string Path { get; set; }

    public IniHelper(string IniPath)
    {
        this.Path = IniPath;
    }

    public void Write(string Section, string Key, string Value)
    {
        WritePrivateProfileString(GetBytes(Section), GetBytes(Key), GetBytes(Value), this.Path);
    }

    /// <summary>
    /// A missing key or file yields the empty default, so callers get "" rather than null.
    /// </summary>
    public string Read(string Section, string Key)
    {
        byte[] buffer = new byte[BUFFER_SIZE];
        // Returns the count of bytes copied, excluding the terminator. Values longer than
        // BUFFER_SIZE - 1 bytes are truncated. The bytes are decoded as UTF-8, which matches how
        // Write encodes them.
        int num = GetPrivateProfileString(GetBytes(Section), GetBytes(Key), GetBytes(""), buffer, BUFFER_SIZE, this.Path);
        return Encoding.UTF8.GetString(buffer, 0, num).Trim();
    }

    public void ClearAllSection()
    {
        // A null section only flushes the profile cache, so the file itself is emptied.
        File.WriteAllText(this.Path, string.Empty);
    }

    /// <summary>
    /// Passing a null key to WritePrivateProfileString removes the whole section together with its
    /// keys.
    /// </summary>
    public void ClearSection(string Section)
    {
        this.Write(Section, null, null);
    }

    /// <summary>
    /// Null stays null so the API sees a missing section, key or value. Otherwise the appended "\0"
    /// gives the C-style terminator the API reads up to. Example: "ab" becomes three bytes, the
    /// last one zero.
    /// </summary>
    private byte[] GetBytes(string str)
    {
        if (str == null)
        {
            return null;
        }
        return Encoding.UTF8.GetBytes(str + "\0");
    }
}
#endregion

#region 辅助类SysHelper

public class SysHelper
{
    /// <summary>
    /// Starts cmd.exe hidden with redirected streams and sends "ver&amp;exit" so the shell runs ver
    /// and then quits. ReadToEnd returns only once the exiting shell closes stdout.
    /// </summary>
    public static string GetOSVersion()
    {
        Process p = new Process();
        p.StartInfo.FileName = "cmd.exe";
        p.StartInfo.UseShellExecute = false;
        p.StartInfo.RedirectStandardInput = true;
        p.StartInfo.RedirectStandardOutput = true;
        p.StartInfo.RedirectStandardError = true;
        p.StartInfo.CreateNoWindow = true;
        p.Start();
        p.StandardInput.WriteLine("ver&exit");
        p.StandardInput.AutoFlush = true;
        // Keeps only the text before the first carriage return of the whole output.
        string result = p.StandardOutput.ReadToEnd().Split('\r')[0];
        p.WaitForExit();
        p.Close();
        return result;
    }
}
#endregion
#region 辅助类NFKHelper
public class NFKHelper
{
    /// <summary>
    /// Rebuilt from scratch by each GetNewestVersion call.
    /// </summary>
    static System.Collections.Generic.List<string> NFKVersions = new System.Collections.Generic.List<string>();

    /// <summary>
    /// Gathers version strings from both registry scans, sorts them as strings and returns the last
    /// one. Example: with "", "2.0.50727" and "4.6" collected, the last entry after sorting is
    /// "4.6". An empty list gives "".
    /// </summary>
    public static string GetNewestVersion()
    {
        NFKVersions.Clear();
        Get45or451FromRegistry();
        GetVersionFromRegistry();
        NFKVersions.Sort();
        if (NFKVersions.Count == 0)
        {
            return "";
        }
        return NFKVersions[NFKVersions.Count - 1];
    }

    private static void Get45or451FromRegistry()
    {
        using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
        {
            if (registryKey != null && registryKey.GetValue("Release") != null)
            {
                NFKVersions.Add(CheckFor45DotVersion((int)registryKey.GetValue("Release")));
            }
        }
    }

    /// <summary>
    /// Checks thresholds from the top down and returns the first one the Release value reaches.
    /// Example: 379893 returns "4.5.2", 378700 returns "4.5.1", and anything below 378389 returns
    /// "", which sorts before any non-empty version.
    /// </summary>
    private static string CheckFor45DotVersion(int releaseKey)
    {
        if (releaseKey >= 393295)
        {
            return "4.6";
        }
        if (releaseKey >= 379893)
        {
            return "4.5.2";
        }
        if (releaseKey >= 378675)
        {
            return "4.5.1";
        }
        if (releaseKey >= 378389)
        {
            return "4.5";
        }
        return "";
    }

    /// <summary>
    /// Reads the Version value of every NDP subkey whose name starts with "v" and strips every "v"
    /// character from it. A subkey without a Version value still adds an empty entry, and then its
    /// own subkeys are read one level deeper.
    /// </summary>
    private static void GetVersionFromRegistry()
    {
        using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\"))
        {
            foreach (string keyName in registryKey.GetSubKeyNames())
            {
                if (keyName.StartsWith("v"))
                {
                    using (RegistryKey registryKey2 = registryKey.OpenSubKey(keyName))
                    {
                        string version = (string)registryKey2.GetValue("Version", "");
                        NFKVersions.Add(version.Replace("v", ""));
                        if (version == "")
                        {
                            foreach (string subKeyName in registryKey2.GetSubKeyNames())
                            {
                                using (RegistryKey registryKey3 = registryKey2.OpenSubKey(subKeyName))
                                {
                                    string subVersion = (string)registryKey3.GetValue("Version", "");
                                    NFKVersions.Add(subVersion.Replace("v", ""));
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
#endregion

/// <summary>
/// Runs a configured process with optional stdin and collects its output either all at once
/// (ExecuteCapture) or line by line (StartStreaming). Stdout and stderr are drained on separate
/// background threads, so a child that fills one pipe while the other is unread does not stall.
/// </summary>
internal sealed class CurlProcessRunner
{
	/// <summary>
	/// Record of one run. Capture fills the full texts and derives the last lines at the end, while
	/// a StreamSession updates only the last-line fields as lines arrive, plus the exit code and
	/// abort flag.
	/// </summary>
	internal class ExecutionResult
	{
		public int ProcessId { get; set; }

		public int ExitCode { get; set; }

		public string StdoutText { get; set; }

		public string StderrText { get; set; }

		public string LastStdoutLine { get; set; }

		public string LastStderrLine { get; set; }

		public Exception StdoutReadException { get; set; }

		public Exception StderrReadException { get; set; }

		public bool WasAborted { get; set; }
	}

	internal sealed class CaptureResult : ExecutionResult
	{
	}

	/// <summary>
	/// Owns one streaming run: Start launches the process, two line readers and a waiter thread,
	/// WaitOne blocks on _completed, Abort kills and Dispose releases. Callbacks run on the reader
	/// and waiter threads, not on the caller's thread.
	/// </summary>
	internal sealed class StreamSession : IDisposable
	{
		private readonly ProcessStartInfo _startInfo;

		private readonly string _stdinText;

		private readonly Action<string> _stdoutLineAction;

		private readonly Action<string> _stderrLineAction;

		private readonly Action<int> _exitAction;

		/// <summary>
		/// Set by the waiter thread once the exit and both readers are done.
		/// </summary>
		private readonly ManualResetEvent _completed;

		private readonly ExecutionResult _result;

		private Process _process;

		private Thread _stdoutReaderThread;

		private Thread _stderrReaderThread;

		private Thread _waiterThread;

		public int ProcessId { get; private set; }

		public ExecutionResult Result
		{
			get
			{
				return _result;
			}
		}

		public StreamSession(ProcessStartInfo startInfo, string stdinText, Action<string> stdoutLineAction, Action<string> stderrLineAction, Action<int> exitAction)
		{
			_startInfo = startInfo;
			_stdinText = stdinText;
			_stdoutLineAction = stdoutLineAction;
			_stderrLineAction = stderrLineAction;
			_exitAction = exitAction;
			_completed = new ManualResetEvent(false);
			_result = new ExecutionResult();
		}

		public void Start()
		{
			_process = CurlProcessRunner.StartProcess(_startInfo, _stdinText);
			ProcessId = _process.Id;
			_result.ProcessId = _process.Id;
			// Each line first updates the result's last-line field and then goes to the caller's
			// callback, on that stream's reader thread.
			_stdoutReaderThread = CurlProcessRunner.CreateLineReaderThread(_process.StandardOutput, CurlProcessRunner.WrapLineAction(_result, true, _stdoutLineAction));
			_stderrReaderThread = CurlProcessRunner.CreateLineReaderThread(_process.StandardError, CurlProcessRunner.WrapLineAction(_result, false, _stderrLineAction));
			CurlProcessRunner.StartReaderThreads(_stdoutReaderThread, _stderrReaderThread);
			_waiterThread = new Thread(delegate()
			{
				try
				{
					// Waits for the process to exit, and then for both readers. That way exitAction runs
					// only after every output line has gone to the line callbacks.
					int exitCode = CurlProcessRunner.WaitForProcessAndReaders(_process, _stdoutReaderThread, _stderrReaderThread);
					_result.ExitCode = exitCode;
					Action<int> exitAction = _exitAction;
					if (exitAction != null)
					{
						exitAction(exitCode);
					}
				}
				catch
				{
					// A failed wait (the process already released by Dispose) or a throwing exit
					// callback ends here, not in an unhandled exception that ends the program.
				}
				finally
				{
					// Signalled on every path out of the waiter. Callers blocked in WaitOne
					// therefore never hang on a callback failure. The event may already be closed
					// by Dispose.
					try
					{
						_completed.Set();
					}
					catch
					{
					}
				}
			});
			// Background, so a waiter blocked on a long-running child does not keep the program
			// alive.
			_waiterThread.IsBackground = true;
			_waiterThread.Start();
		}

		public bool WaitOne(int millisecondsTimeout)
		{
			return _completed.WaitOne(millisecondsTimeout);
		}

		/// <summary>
		/// Marks the result as aborted even when the process has already exited or the kill fails;
		/// kill errors are ignored.
		/// </summary>
		public void Abort()
		{
			try
			{
				_result.WasAborted = true;
				if (_process != null && !_process.HasExited)
				{
					_process.Kill();
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Waits at most 200 ms for the waiter, so a still-running child cannot block Dispose. The
		/// event and process are released afterwards even if the waiter has not finished.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (_waiterThread != null && _waiterThread.IsAlive)
				{
					_waiterThread.Join(200);
				}
			}
			catch
			{
			}
			try
			{
				_completed.Close();
			}
			catch
			{
			}
			try
			{
				if (_process != null)
				{
					_process.Dispose();
				}
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Blocks until the process exits and both streams reach end of file, then returns full stdout
	/// and stderr as UTF-8 text with their last non-empty lines. logMessage and logState are
	/// optional hooks, all called on the calling thread.
	/// </summary>
	public CaptureResult ExecuteCapture(ProcessStartInfo startInfo, string stdinText, Action<string> logMessage, Action<string, string> logState)
	{
		Process process = StartProcess(startInfo, stdinText);
		if (logState != null)
		{
			logState("process-started", "pid=" + process.Id);
		}
		CaptureResult result = new CaptureResult();
		result.ProcessId = process.Id;
		// Each reader stores its decoded text or its exception in the shared result. Joining the
		// readers before the result is read makes those writes visible here.
		Thread stdoutReaderThread = CreateByteReaderThread(process.StandardOutput.BaseStream, delegate(byte[] bytes)
		{
			result.StdoutText = ConvertBytesToText(bytes);
		}, delegate(Exception ex)
		{
			result.StdoutReadException = ex;
		});
		Thread stderrReaderThread = CreateByteReaderThread(process.StandardError.BaseStream, delegate(byte[] bytes)
		{
			result.StderrText = ConvertBytesToText(bytes);
		}, delegate(Exception ex)
		{
			result.StderrReadException = ex;
		});
		StartReaderThreads(stdoutReaderThread, stderrReaderThread);
		if (logMessage != null)
		{
			logMessage("reader-threads-started");
		}
		int exitCode = WaitForProcessAndReaders(process, stdoutReaderThread, stderrReaderThread, delegate
		{
			if (logMessage != null)
			{
				logMessage("process-exited-waiting-readers");
			}
		});
		// The last lines are taken from the full texts only after both readers have finished.
		result.ExitCode = exitCode;
		result.LastStdoutLine = GetLastOutputLine(result.StdoutText);
		result.LastStderrLine = GetLastOutputLine(result.StderrText);
		if (logState != null)
		{
			logState("reader-threads-joined", "exitCode=" + exitCode);
		}
		process.Dispose();
		// Read failures are rethrown only after both readers have joined and the process is released.
		// Stdout's exception takes precedence when both streams failed.
		if (result.StdoutReadException != null)
		{
			if (logState != null)
			{
				logState("stdout-read-exception", result.StdoutReadException.Message);
			}
			throw result.StdoutReadException;
		}
		if (result.StderrReadException != null)
		{
			if (logState != null)
			{
				logState("stderr-read-exception", result.StderrReadException.Message);
			}
			throw result.StderrReadException;
		}
		return result;
	}

	/// <summary>
	/// Returns an already started session. The caller owns it, must Dispose it, and may call
	/// WaitOne to wait for completion.
	/// </summary>
	public StreamSession StartStreaming(ProcessStartInfo startInfo, string stdinText, Action<string> stdoutLineAction, Action<string> stderrLineAction, Action<int> exitAction)
	{
		StreamSession streamSession = new StreamSession(startInfo, stdinText, stdoutLineAction, stderrLineAction, exitAction);
		streamSession.Start();
		return streamSession;
	}

	/// <summary>
	/// Stdin is written and closed before any reader thread starts.
	/// </summary>
	private static Process StartProcess(ProcessStartInfo startInfo, string stdinText)
	{
		Process process = new Process();
		process.StartInfo = startInfo;
		process.Start();
		WriteProcessInput(process, startInfo, stdinText);
		return process;
	}

	private static void StartReaderThreads(params Thread[] readerThreads)
	{
		if (readerThreads == null)
		{
			return;
		}
		foreach (Thread thread in readerThreads)
		{
			if (thread != null)
			{
				thread.Start();
			}
		}
	}

	/// <summary>
	/// Returns 0 without waiting when there is no process. afterProcessExit runs between the exit
	/// and the joins. The exit code is read only after both readers joined, so all output has been
	/// handled by then.
	/// </summary>
	private static int WaitForProcessAndReaders(Process process, Thread stdoutReaderThread, Thread stderrReaderThread, Action afterProcessExit = null)
	{
		if (process == null)
		{
			return 0;
		}
		process.WaitForExit();
		if (afterProcessExit != null)
		{
			afterProcessExit();
		}
		if (stdoutReaderThread != null)
		{
			stdoutReaderThread.Join();
		}
		if (stderrReaderThread != null)
		{
			stderrReaderThread.Join();
		}
		return process.ExitCode;
	}

	/// <summary>
	/// The returned delegate stores each line in LastStdoutLine or LastStderrLine, chosen by
	/// isStdout, before the caller's callback runs.
	/// </summary>
	private static Action<string> WrapLineAction(ExecutionResult result, bool isStdout, Action<string> nextAction)
	{
		return delegate(string line)
		{
			if (result != null)
			{
				if (isStdout)
				{
					result.LastStdoutLine = line;
				}
				else
				{
					result.LastStderrLine = line;
				}
			}
			if (nextAction != null)
			{
				nextAction(line);
			}
		};
	}

	/// <summary>
	/// Does nothing unless stdin is redirected. Text is sent as UTF-8 without a byte order mark,
	/// null counts as empty, and write errors are ignored. Stdin is closed in every case, so the
	/// child sees end of input.
	/// </summary>
	private static void WriteProcessInput(Process process, ProcessStartInfo startInfo, string stdinText)
	{
		if (process == null || startInfo == null || !startInfo.RedirectStandardInput)
		{
			return;
		}
		try
		{
			byte[] buffer = new UTF8Encoding(false).GetBytes(stdinText ?? "");
			process.StandardInput.BaseStream.Write(buffer, 0, buffer.Length);
			process.StandardInput.BaseStream.Flush();
		}
		catch
		{
		}
		finally
		{
			try
			{
				process.StandardInput.Close();
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Calls lineAction for each line until end of stream. Any exception, including one thrown by
	/// lineAction, is swallowed and ends this reader.
	/// </summary>
	private static Thread CreateLineReaderThread(StreamReader reader, Action<string> lineAction)
	{
		return new Thread(delegate()
		{
			try
			{
				if (reader == null)
				{
					return;
				}
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					if (lineAction != null)
					{
						lineAction(line);
					}
				}
			}
			catch
			{
			}
		})
		{
			IsBackground = true
		};
	}

	/// <summary>
	/// Reads the stream to the end and passes the bytes to bytesAction. A read error goes to
	/// exceptionAction instead, so the caller can rethrow it on its own thread.
	/// </summary>
	private static Thread CreateByteReaderThread(Stream stream, Action<byte[]> bytesAction, Action<Exception> exceptionAction)
	{
		return new Thread(delegate()
		{
			try
			{
				byte[] bytes = ReadAllBytes(stream);
				if (bytesAction != null)
				{
					bytesAction(bytes);
				}
			}
			catch (Exception ex)
			{
				if (exceptionAction != null)
				{
					exceptionAction(ex);
				}
			}
		})
		{
			IsBackground = true
		};
	}

	/// <summary>
	/// Null or empty input yields "" rather than null, so a text field is non-null after a
	/// successful read.
	/// </summary>
	private static string ConvertBytesToText(byte[] bytes)
	{
		if (bytes == null || bytes.Length == 0)
		{
			return "";
		}
		return new UTF8Encoding(false).GetString(bytes);
	}

	/// <summary>
	/// Treats CRLF, a lone CR and LF all as line breaks, skips empty lines and returns the last
	/// one, trimmed. Example: "10%\r50%\r100%\r\n" splits into three lines and returns "100%".
	/// Blank text returns "".
	/// </summary>
	private static string GetLastOutputLine(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return "";
		}
		string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
		if (lines.Length == 0)
		{
			return "";
		}
		return lines[lines.Length - 1].Trim();
	}

	/// <summary>
	/// Copies the stream in 8192-byte chunks until Read returns 0, which happens when the child
	/// closes that pipe.
	/// </summary>
	private static byte[] ReadAllBytes(Stream stream)
	{
		if (stream == null)
		{
			return new byte[0];
		}
		using (MemoryStream memoryStream = new MemoryStream())
		{
			byte[] buffer = new byte[8192];
			int count;
			while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				memoryStream.Write(buffer, 0, count);
			}
			return memoryStream.ToArray();
		}
	}
}

/// <summary>
/// Decides from curl exit codes, HTTP statuses and message text whether a failure is final, so that
/// a retry would not help, and formats failure messages.
/// </summary>
internal static class CurlFailureClassifier
{
	/// <summary>
	/// Codes 23 and 26 count as final regardless of HTTP status or message.
	/// </summary>
	public static bool IsNonRetryableExitCode(int exitCode)
	{
		return exitCode == 23 || exitCode == 26;
	}

	/// <summary>
	/// Examines one message line and returns true, with an exit code and the trimmed message, when
	/// that line shows a final failure. Local I/O wording wins and is reported as 23 even if the
	/// line names another code. Example: "curl: (22) The requested URL returned error: 404" gives
	/// 22, but the same line with 503 returns false.
	/// </summary>
	public static bool TryClassifyImmediateFailure(string curlMessage, out int exitCode, out string failureMessage)
	{
		exitCode = 0;
		failureMessage = null;
		if (string.IsNullOrWhiteSpace(curlMessage))
		{
			return false;
		}
		string message = curlMessage.Trim();
		if (IsFatalLocalIoMessage(message.ToLowerInvariant()))
		{
			exitCode = 23;
			failureMessage = message;
			return true;
		}
		int errorCode;
		string errorMessage;
		if (TryParseCurlErrorLine(message, out errorCode, out errorMessage) && IsImmediateCurlFailure(message, errorCode))
		{
			exitCode = errorCode;
			failureMessage = message;
			return true;
		}
		return false;
	}

	public static bool IsImmediateRequestFailure(CurlProcessRunner.ExecutionResult executionResult, int httpStatusCode)
	{
		if (executionResult == null)
		{
			return false;
		}
		return IsImmediateRequestFailure(executionResult.ExitCode, httpStatusCode, executionResult.StderrText);
	}

	/// <summary>
	/// True for exit 23 or 26, for exit 22 with a final 4xx status, or when stderr contains a local
	/// I/O phrase. Example: exit 22 with status 429 returns false unless stderr matches.
	/// </summary>
	public static bool IsImmediateRequestFailure(int exitCode, int httpStatusCode, string stderrText)
	{
		if (IsNonRetryableExitCode(exitCode))
		{
			return true;
		}
		if (exitCode == 22 && IsImmediateHttpFailureStatus(httpStatusCode))
		{
			return true;
		}
		if (!string.IsNullOrWhiteSpace(stderrText) && IsFatalLocalIoMessage(stderrText.ToLowerInvariant()))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Without a result, exit code 0 and the fallback text are used. Otherwise the diagnostic comes
	/// from GetBestDiagnosticLine.
	/// </summary>
	public static string BuildFailureMessage(CurlProcessRunner.ExecutionResult executionResult, int httpStatusCode, string fallbackDiagnostic = null)
	{
		if (executionResult == null)
		{
			return BuildFailureMessage(0, httpStatusCode, fallbackDiagnostic);
		}
		return BuildFailureMessage(executionResult.ExitCode, httpStatusCode, GetBestDiagnosticLine(executionResult, fallbackDiagnostic));
	}

	/// <summary>
	/// Example: exit 22, status 404 and stderr " curl: (22) x " give "curl exited with code 22,
	/// reason=" plus CurlClient's description, then ", http status code 404, stderr=curl: (22) x".
	/// A status of 0 or less and a blank stderr are left out.
	/// </summary>
	public static string BuildFailureMessage(int exitCode, int httpStatusCode, string stderrText)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("curl exited with code ").Append(exitCode).Append(", reason=")
			.Append(CurlClient.GetCurlExitCodeDescription(exitCode));
		if (httpStatusCode > 0)
		{
			stringBuilder.Append(", http status code ").Append(httpStatusCode);
		}
		if (!string.IsNullOrWhiteSpace(stderrText))
		{
			stringBuilder.Append(", stderr=").Append(stderrText.Trim());
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Tries, in order, the fallback, the last stderr line, the whole stderr text and the last
	/// stdout line, and returns the first non-blank one, trimmed.
	/// </summary>
	public static string GetBestDiagnosticLine(CurlProcessRunner.ExecutionResult executionResult, string fallbackDiagnostic = null)
	{
		if (!string.IsNullOrWhiteSpace(fallbackDiagnostic))
		{
			return fallbackDiagnostic.Trim();
		}
		if (executionResult == null)
		{
			return "";
		}
		if (!string.IsNullOrWhiteSpace(executionResult.LastStderrLine))
		{
			return executionResult.LastStderrLine.Trim();
		}
		if (!string.IsNullOrWhiteSpace(executionResult.StderrText))
		{
			return executionResult.StderrText.Trim();
		}
		if (!string.IsNullOrWhiteSpace(executionResult.LastStdoutLine))
		{
			return executionResult.LastStdoutLine.Trim();
		}
		return "";
	}

	/// <summary>
	/// Finds "curl: (" anywhere in the line, ignoring case, and requires one or more digits
	/// followed directly by ")". Example: "curl: (7) Failed to connect" gives code 7 and message
	/// "Failed to connect", while "curl: (x)" and "curl: (7" return false.
	/// </summary>
	private static bool TryParseCurlErrorLine(string line, out int errorCode, out string errorMessage)
	{
		errorCode = 0;
		errorMessage = null;
		if (string.IsNullOrWhiteSpace(line))
		{
			return false;
		}
		int prefixIndex = line.IndexOf("curl: (", StringComparison.OrdinalIgnoreCase);
		if (prefixIndex < 0)
		{
			return false;
		}
		int digitsStart = prefixIndex + "curl: (".Length;
		int digitsEnd = digitsStart;
		while (digitsEnd < line.Length && char.IsDigit(line[digitsEnd]))
		{
			digitsEnd++;
		}
		if (digitsEnd == digitsStart || digitsEnd >= line.Length || line[digitsEnd] != ')')
		{
			return false;
		}
		// Fails for digit runs too long to fit an int.
		if (!int.TryParse(line.Substring(digitsStart, digitsEnd - digitsStart), out errorCode))
		{
			return false;
		}
		int messageStart = digitsEnd + 1;
		errorMessage = ((messageStart < line.Length) ? line.Substring(messageStart).Trim() : "");
		return true;
	}

	private static bool TryExtractHttpStatusCode(string message, out int statusCode)
	{
		statusCode = 0;
		if (string.IsNullOrWhiteSpace(message))
		{
			return false;
		}
		// Takes the first standalone three-digit number from 100 to 599. The two-digit code in
		// "(22)" is skipped, but an earlier three-digit number elsewhere in the message would be
		// taken instead.
		Match match = Regex.Match(message, "\\b([1-5][0-9][0-9])\\b");
		if (!match.Success)
		{
			return false;
		}
		return int.TryParse(match.Groups[1].Value, out statusCode);
	}

	/// <summary>
	/// Only 4xx statuses are final, except 408 and 429, which stay retryable. Example: 404 gives
	/// true, while 429 and 500 give false.
	/// </summary>
	private static bool IsImmediateHttpFailureStatus(int statusCode)
	{
		if (statusCode >= 400 && statusCode < 500)
		{
			return statusCode != 408 && statusCode != 429;
		}
		return false;
	}

	private static bool IsImmediateCurlFailure(string curlMessage, int curlErrorCode)
	{
		if (IsNonRetryableExitCode(curlErrorCode))
		{
			return true;
		}
		int statusCode;
		if (curlErrorCode == 22 && TryExtractHttpStatusCode(curlMessage, out statusCode) && IsImmediateHttpFailureStatus(statusCode))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Expects already lowercased text and looks for fixed phrases anywhere in it.
	/// </summary>
	private static bool IsFatalLocalIoMessage(string lineLower)
	{
		if (string.IsNullOrEmpty(lineLower))
		{
			return false;
		}
		if (lineLower.Contains("failed to open the file") || lineLower.Contains("permission denied") || lineLower.Contains("access is denied") || lineLower.Contains("failed writing received data") || lineLower.Contains("failed writing body") || lineLower.Contains("no such file or directory") || lineLower.Contains("can't open") || lineLower.Contains("cannot open"))
		{
			return true;
		}
		return lineLower.Contains("couldn't open");
	}
}
