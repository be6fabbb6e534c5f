/*
 * Sends diagnostic entries to DiagnosticsConsole and, when a StreamWriter is given, also writes
 * their formatted text to it. Contexts created by CreateContext tag each entry with a Component
 * and can log entry and exit of a named scope with its duration. BeginOperation opens a busy scope
 * and writes timed start and completion entries. Failures while writing or formatting are
 * swallowed, so logging never throws to the caller.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

internal class Logger
{
	/// <summary>
	/// The console produces the entries; the file gets one line per entry. Locking on the writer
	/// serializes lines from all threads sharing it, and write errors are ignored.
	/// </summary>
	public void Log(EntryType type, Component component, string message, System.Exception exception = null, TimeSpan? duration = default(TimeSpan?))
	{
		var entries = DiagnosticsConsole.WriteEntries(type, component, message, DateTime.Now, duration, exception);

		if (this.writer != null && entries != null)
		{
			lock (this.writer)
			{
				try
				{
					foreach(var entry in entries)
						this.writer.WriteLine(entry.Format(true, true));
				}
				catch {}
			};
		}
	}

	/// <summary>
	/// Same as Log, but with a caller-supplied time and no exception or duration.
	/// </summary>
	public void LogAt(EntryType type, Component component, string message, System.DateTime time)
	{
		var entries = DiagnosticsConsole.WriteEntries(type, component, message, time, default(TimeSpan?), null);

		if (this.writer != null && entries != null)
		{
			lock (this.writer)
			{
				try
				{
					foreach(var entry in entries)
						this.writer.WriteLine(entry.Format(true, true));
				}
				catch {}
			};
		}
	}

	public Logger(StreamWriter writer)
	{
		this.writer = writer;
	}

	public Logger.ILogContext CreateContext(Component component, string name = null, bool measureTime = false)
	{
		return new LogContext(component, this, name, measureTime);
	}

	private static NullLogContext nullContext = new NullLogContext();

	/// <summary>
	/// IsEnabled reports true, while every logging call does nothing.
	/// </summary>
	private class NullLogContext: Logger.ILogContext
	{
		public bool IsEnabled
		{
			get
			{
				return true;
			}
		}

		public void Info2(string message)
		{
		}

		public void InfoFormat(string format, params object[] args)
		{
		}

		public void Dispose()
		{
		}

		public void LogException(Exception exception, string details = null)
		{
		}

		public void WarningFormat(string format, params object[] args)
		{
		}

		/// <summary>
		/// Returns null, which a using statement accepts.
		/// </summary>
		public IDisposable BeginOperation(string name, params object[] args)
		{
			return null;
		}
	}

	private class LogContext: Logger.ILogContext
	{
		/// <summary>
		/// Always false, and the interface's IsEnabled returns it.
		/// </summary>
		public bool IsEnabled2
		{
			get
			{
				return false;
			}
		}

		bool Logger.ILogContext.IsEnabled
		{
			get
			{
				return this.IsEnabled2;
			}
		}

		public LogContext(Logger.Component component, Logger logger, string name, bool measureTime)
		{
			this.component = component;
			this.logger = logger;
			this.name = name;

			// Without measureTime, startTime stays DateTime.MinValue, and Dispose then logs no
			// duration.
			if (measureTime)
			{
				this.startTime = DateTime.Now;
			}

			if (name != null)
			{
				this.logger.Log(EntryType.Lifecycle, this.component, "Entering context: " + name);
			}
		}

		/// <summary>
		/// Logs the message as is, so braces in it are never read as format items.
		/// </summary>
		public void Info2(string message)
		{
			try {
				this.logger.Log(EntryType.Info, this.component, message);
			} catch {}
		}

		public void InfoFormat(string format, params object[] args)
		{
			Write(EntryType.Info, format, args);
		}

		/// <summary>
		/// Null arguments are replaced with "(null)" inside the caller's array before formatting.
		/// If the format string is malformed, the raw format is logged with the FormatException,
		/// followed by one entry per argument.
		/// </summary>
		private void Write(EntryType type, string format, object[] args, System.TimeSpan? duration = default(System.TimeSpan?))
		{
			try
			{
				if (args != null)
				{
					for (int i = 0; i < args.Length; i++)
					{
						if (args[i] == null)
							args[i] = "(null)";
					}
				}

				this.logger.Log(type, this.component, string.Format(format, args), null, duration);
			}
			catch (FormatException ex)
			{
				try
				{
					this.logger.Log(type, component, format, ex, duration);
					if (args != null)
						foreach (var obj in args)
							if (obj != null)
								this.logger.Log(type, component, "arg: " + obj.ToString());
				}
				catch { }
			}
			catch {}
		}

		public void Dispose()
		{
			try
			{
				TimeSpan? duration;
				duration = default(TimeSpan?);
				if (this.startTime != DateTime.MinValue)
				{
					duration = new TimeSpan(DateTime.Now.Ticks - this.startTime.Ticks);
				}
				if (this.name != null)
				{
					this.logger.Log(EntryType.Lifecycle, this.component, "Exiting context: " + this.name, null, duration);
				}
			}
			catch
			{
			}
		}

		public void LogException(System.Exception exception, string details = null)
		{
			// Cancellations and null exceptions produce no entry; a null details adds only a
			// trailing space.
			if (exception == null || exception is System.OperationCanceledException)
				return;

			this.logger.Log(EntryType.Exception, this.component, exception.Message + " " + details, exception);
		}

		public void WarningFormat(string format, params object[] args)
		{
			this.Write(EntryType.Warning, format, args);
		}

		public IDisposable BeginOperation(string name, params object[] args)
		{
			return new OperationScope(this, name, args);
		}

		private Logger logger;
		private Logger.Component component;
		private string name;
		private DateTime startTime;

		private class OperationScope: IDisposable
		{
			public OperationScope(Logger.LogContext owner, string name, params object[] args)
			{
				// The busy scope is opened before the start entry, and the clock starts after it,
				// so the measured duration excludes that first write.
				this.busyScope = DiagnosticsConsole.BeginBusyScope();
				this.owner = owner;
				this.name = name;
				this.args = args;
				this.owner.Write(Logger.EntryType.TimeTracking, "Starting operation: " + name, args);
				this.startTime = DateTime.Now;
			}

			public void Dispose()
			{
				this.owner.Write(Logger.EntryType.TimeTracking, "Operation completed: " + this.name, this.args, DateTime.Now - this.startTime);
				// Clearing busyScope disposes it only once, though a repeated Dispose still writes
				// another completion entry.
				if (this.busyScope != null)
				{
					this.busyScope.Dispose();
					this.busyScope = null;
				}
			}

			private Logger.LogContext owner;
			private string name;
			private object[] args;
			private DateTime startTime;
			private IDisposable busyScope;
		}
	}

	public enum Component
	{
		Unknown,
		ProjectLifetimeTracker,
		CppFileServiceHook,
		ProjectBackend,
		CppEngine,
		RemotingEngine,
		CodeDatabase,
		CppParser,
		CodeCompletion,
		FileOperations,
		Preprocessor,
		Formatting,
		SmartTags,
		CodeGeneration,
		CodeMap,
		External,
		HeaderDiscovery,
	}

	public enum EntryType
	{
		Exception,
		Error,
		Warning,
		Info,
		Lifecycle,
		TimeTracking
	}

	public interface ILogContext: IDisposable
	{
		bool IsEnabled
		{
			get;
		}

		void Info2(string message);

		void InfoFormat(string format, params object[] args);

		void LogException(System.Exception exception, string details = null);

		void WarningFormat(string format, params object[] args);

		IDisposable BeginOperation(string name, params object[] args);
	}

	/// <summary>
	/// May be null, in which case entries go only to DiagnosticsConsole.
	/// </summary>
	private readonly StreamWriter writer;
}
