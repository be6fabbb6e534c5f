/*
 * Runs tests for the Visual Studio test platform and turns a stream of engine packets into
 * recorded results. Each RunTests overload runs each distinct source through RunTestsInSource.
 * That method loads a TestContainer and gets packets from one of two places: it selects tests
 * locally and reads the container's report stream, or, when an environment variable names a pipe,
 * it sends a request down that pipe and reads packets back. ReportTestResults tracks one open test
 * and its worst outcome, and ReportTestCompletion turns that into a TestResult. Cancel sets an
 * event that is checked before each source and each packet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using ObraVik.TestEngine;
using static ObraVik.TestEngine.TestReportingProtocolReader;
using System.Threading;
using TestOutcome = ObraVik.TestEngine.TestReportingProtocolReader.TestOutcome;

namespace ObraVikTestExtensionShared
{
	[Export(typeof(ITestExecutor))]
	[ExtensionUri("executor://ObraVik/TestRunner")]
	public class ObraVikTestExecutor : ITestExecutor
	{
		/// <summary>
		/// Manual-reset and never reset, so once Cancel sets it, every later WaitOne(0) check on
		/// this executor returns true.
		/// </summary>
		ManualResetEvent _CancelEvent = new ManualResetEvent(false);
		/// <summary>
		/// Set by RunTestsInSource so that Cancel, called from another thread, can interrupt the
		/// container being run.
		/// </summary>
		TestContainer _CurrentContext;
		RemotePipe _RemoteCommunicationPipe;
		/// <summary>
		/// With a pipe, only the first source reaching RunTestsInSource is run; this flag makes
		/// every later call return early.
		/// </summary>
		bool _RemoteTestsStarted;

		public ObraVikTestExecutor()
		{
			// When this variable is set, results are read from the other end of the pipe instead
			// of from the container's own report stream.
			string pipeID = Environment.GetEnvironmentVariable("OBRAVIK_TEST_REPORTING_PIPE_ID");
			if(!string.IsNullOrEmpty(pipeID))
				_RemoteCommunicationPipe = PipeFactory.Connect(pipeID, System.IO.FileAccess.ReadWrite);
		}

		public void Cancel()
		{
			_CancelEvent.Set();
			// Interrupt failures are swallowed so Cancel never throws; the event is already set,
			// so the loops still stop at their next check.
			try
			{
				if(_CurrentContext != null)
					_CurrentContext.Interrupt();
			}
			catch
			{ }
		}

		public void RunTests(IEnumerable<string> sources, IRunContext runContext, IFrameworkHandle frameworkHandle)
		{
			foreach (var source in sources.ToArray().Distinct())
				RunTestsInSource(source, null, runContext, frameworkHandle);
		}

		public void RunTests(IEnumerable<TestCase> tests, IRunContext runContext, IFrameworkHandle frameworkHandle)
		{
			// Keyed by fully qualified name, so a later test case with the same name replaces an
			// earlier one; the whole dictionary, covering all sources, is passed for each source.
			var selectedTests = new Dictionary<string, TestCase>();
			foreach (var test in tests)
				selectedTests[test.FullyQualifiedName] = test;

			foreach (var source in tests.Select(t => t.Source).Distinct())
				RunTestsInSource(source, selectedTests, runContext, frameworkHandle);
		}

		private void RunTestsInSource(string source, Dictionary<string, TestCase> selectedTests, IRunContext runContext, IFrameworkHandle frameworkHandle)
		{
			// A cancelled run skips the remaining sources without reporting anything for them.
			if (_CancelEvent.WaitOne(0))
				return;

			if(_RemoteCommunicationPipe != null)
			{
				if (_RemoteTestsStarted)
					return;
				else
					_RemoteTestsStarted = true;
			}

			// The session is disposed after the container, which puts the previous engine logger
			// back.
			using (new ReportingSession(frameworkHandle))
			{
				frameworkHandle.SendMessage(TestMessageLevel.Informational, string.Format("Running tests from {0}...", source));
				using (var ctx = TestContainer.LoadFromSettingsFile(source, false))
				{
					_CurrentContext = ctx;
					// Enumerated before any test starts, so that start packets can be matched back
					// to discovered tests.
					List<DiscoveredTest> allTests = ctx.EnumerateTests();

					if (_RemoteCommunicationPipe != null)
					{
						// The request holds the source path on its first line, then either * for
						// all tests or one selected name per line. It is sent as UTF-8 followed by
						// a zero byte; for example, two selected tests give three lines and then
						// 0.
						var request = new System.Text.StringBuilder();
						request.AppendLine(source);
						if (selectedTests == null)
							request.Append("*");
						else
							foreach (var t in selectedTests.Keys)
								request.AppendLine(t);

						var bytes = System.Text.Encoding.UTF8.GetBytes(request.ToString()).Concat(new byte[] { 0 }).ToArray();
						_RemoteCommunicationPipe.Write(bytes, bytes.Length);
					}

					if (_RemoteCommunicationPipe == null)
					{
						if (selectedTests == null)
							ctx.SelectTests(t => true);
						else
							ctx.SelectTests(t => selectedTests.ContainsKey(t.Identifier));

						using (var rdr = ctx.OpenReportStream())
							ReportTestResults(source, ctx, rdr, selectedTests, allTests, frameworkHandle);
					}
					else
					{
						// The adapter is not disposed here, so the pipe it wraps stays open.
						ReportTestResults(source, ctx, new PipeStreamAdapter(_RemoteCommunicationPipe), selectedTests, allTests, frameworkHandle);
					}
				}
			}
		}

		private void ReportTestResults(string testContainer, TestContainer ctx, IBasicStream stream, Dictionary<string,TestCase> selectedTests, List<DiscoveredTest> tests, IFrameworkHandle frameworkHandle)
		{
			DiscoveredTest currentTest = default(DiscoveredTest);
			TestResult currentResult = null;
			// Outcomes are ordered so a larger value is worse; a test start resets this to Succeeded
			// and messages can only raise it.
			TestOutcome maxOutcome = TestOutcome.Failed;
			// Stays null until a failure packet arrives; once it is non-null, ReportTestCompletion
			// forces the outcome to Failed.
			List <TestFailedPacket.TestObject> failureDetails = null;

			for(;;)
			{
				if (_CancelEvent.WaitOne(0))
					return;

				var packet = TestReportingProtocolReader.ReadPacket(stream);
				// A null packet ends the stream; a test still open at that point is completed
				// after the loop.
				if (packet == null)
					break;

				if (packet is TestStartingPacket)
				{
					var spkt = packet as TestStartingPacket;
					// A NumericID of 0 means the test is matched by name only. No match yields a
					// default DiscoveredTest, whose null Identifier is checked next.
					var test = tests.FirstOrDefault(t => (t.NumericID != 0 && t.NumericID == spkt.TestID) || t.Identifier == spkt.TestName);
					if (test.Identifier == null)
						throw new Exception("Started unexpected test: " + spkt);

					TestCase vtc;
					if (selectedTests != null)
					{
						// With an explicit selection, a test started outside it throws and aborts
						// the rest of this source.
						if (!selectedTests.TryGetValue(test.Identifier, out vtc))
							throw new Exception("Started unexpected test: " + test.Identifier);
					}
					else
						vtc = TestTestDiscoverer.ObraVikTestDiscoverer.BuildTestCase(testContainer, ctx, test);


					frameworkHandle.RecordStart(vtc);
					currentResult = new TestResult(vtc);
					currentResult.StartTime = DateTime.Now;
					currentTest = test;
					maxOutcome = TestOutcome.Succeeded;
					failureDetails = null;
				}

				if (packet is TestMessagePacket)
				{
					var msg = packet as TestMessagePacket;
					TestOutcome messageOutcome;
					TestMessageLevel framewordMessageLevel;

					switch (msg.Severity)
					{
						// Info messages never worsen the outcome, warnings count as
						// SuccededWithWarnings, and any other severity fails the test.
						case TestMessageSeverity.tmsInfo:
							messageOutcome = TestOutcome.Succeeded;
							framewordMessageLevel = TestMessageLevel.Informational;
							break;

						case TestMessageSeverity.tmsWarning:
							messageOutcome = TestOutcome.SuccededWithWarnings;
							framewordMessageLevel = TestMessageLevel.Warning;
							break;

						default:
							messageOutcome = TestOutcome.Failed;
							framewordMessageLevel = TestMessageLevel.Error;
							break;
					}

					// For example, info then warning gives SuccededWithWarnings; a later info
					// keeps it, and an error raises it to Failed.
					if (messageOutcome > maxOutcome)
						maxOutcome = messageOutcome;

					frameworkHandle.SendMessage(framewordMessageLevel, msg.Message);
				}

				if (packet is TestFailedPacket)
				{
					var failure = packet as TestFailedPacket;
					if (failureDetails == null)
						failureDetails = new List<TestFailedPacket.TestObject>();
					failureDetails.AddRange(failure.Objects);
				}
				else if(packet is TestEndedPacket)
				{
					// An end packet with no open test is ignored.
					if (currentResult != null)
					{
						ReportTestCompletion(frameworkHandle, maxOutcome, failureDetails, currentTest, currentResult);
						currentTest = default(DiscoveredTest);
						currentResult = null;
					}
				}
			}

			if (currentResult != null)
				ReportTestCompletion(frameworkHandle, maxOutcome, failureDetails, currentTest, currentResult);
		}

		private void ReportTestCompletion(IFrameworkHandle frameworkHandle, TestOutcome outcome, List<TestFailedPacket.TestObject> failureDetails, DiscoveredTest currentTest, TestResult result)
		{
			// Failure details override the message outcomes, even when every message was
			// informational.
			if (failureDetails != null)
				outcome = TestOutcome.Failed;

			// SuccededWithWarnings counts as a pass, so a test with only expected warnings passes.
			if (outcome == TestOutcome.Succeeded || outcome == TestOutcome.SuccededWithWarnings)
				result.Outcome = Microsoft.VisualStudio.TestPlatform.ObjectModel.TestOutcome.Passed;
			else
				result.Outcome = Microsoft.VisualStudio.TestPlatform.ObjectModel.TestOutcome.Failed;

			result.EndTime = DateTime.Now;
			result.Duration = result.EndTime - result.StartTime;

			if (failureDetails != null)
			{
				var summary = new System.Text.StringBuilder();
				TestFailedPacket.TestObject.CodeLocation firstLocation = null;
				TestFailedPacket.TestObject.CallStack stack = null;

				// Summaries and details are joined in arrival order, while only the first code
				// location and the first call stack are kept.
				foreach (var item in failureDetails)
				{
					if (item is TestFailedPacket.TestObject.ErrorSummary || item is TestFailedPacket.TestObject.ErrorDetails)
						summary.AppendLine(item.ToString());
					else if (item is TestFailedPacket.TestObject.CodeLocation && firstLocation == null)
						firstLocation = (TestFailedPacket.TestObject.CodeLocation)item;
					else if (item is TestFailedPacket.TestObject.CallStack && stack == null)
						stack = (TestFailedPacket.TestObject.CallStack)item;
				}

				if (summary.Length > 0)
					result.ErrorMessage = summary.ToString();

				// Without a call stack, the first code location becomes a one-frame stack so that
				// a location is still reported.
				if (stack == null && firstLocation != null)
					stack = new TestFailedPacket.TestObject.CallStack(new[] { firstLocation });

				if (stack != null)
				{
					var locationDetails = new System.Text.StringBuilder();
					foreach (var location in stack.Frames)
						locationDetails.AppendLine($"at {location.Function} in {location.File}" + ":" + $"line {location.Line}");

					result.ErrorStackTrace = locationDetails.ToString();
				}
			}

			// RecordResult comes before RecordEnd, closing the RecordStart made when the test
			// began.
			frameworkHandle.RecordResult(result);
			frameworkHandle.RecordEnd(result.TestCase, result.Outcome);
		}

		/// <summary>
		/// Presents the pipe as an IBasicStream so the same packet reader serves both the local and
		/// the remote path.
		/// </summary>
		class PipeStreamAdapter : IBasicStream
		{
			RemotePipe _Pipe;
			public PipeStreamAdapter(RemotePipe pipe)
			{
				_Pipe = pipe;
			}

			public void Dispose()
			{
				_Pipe.Dispose();
			}

			public int Read(byte[] buffer, int offset, int count)
			{
				// Only reads into the start of the buffer are supported.
				if (offset != 0)
					throw new NotImplementedException();
				return (int)_Pipe.Read(buffer, count);
			}
		}
	}
}
