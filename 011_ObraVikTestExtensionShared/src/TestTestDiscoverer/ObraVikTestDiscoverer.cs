/*
 * Discovers tests in settings and test-container files for the Visual Studio test platform. It
 * loads each source as a TestContainer and turns each enumerated test into a TestCase. The
 * executor reuses BuildTestCase when running all tests, so its test cases match the discovered
 * ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using ObraVik;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using ObraVik.TestEngine;
using static ObraVik.TestEngine.TestReportingProtocolReader;

namespace TestTestDiscoverer
{
	[Export(typeof(ITestDiscoverer))]
	[DefaultExecutorUri("executor://ObraVik/TestRunner")]
	[FileExtension(".vgdbtestcontainer")]
	[FileExtension(".vgdbsettings")]
	public class ObraVikTestDiscoverer : ITestDiscoverer
	{
		public void DiscoverTests(IEnumerable<string> sources, IDiscoveryContext discoveryContext, IMessageLogger logger, ITestCaseDiscoverySink discoverySink)
		{
			try
			{
				using (new ReportingSession(logger))
				{
					foreach (var source in sources)
					{
						logger.SendMessage(TestMessageLevel.Informational, $"Loading {source}...");
						try
						{
							// A source that fails to load or enumerate is skipped silently, so one
							// bad file does not stop the rest.
							using (var ctx = TestContainer.LoadFromSettingsFile(source, false))
							{
								if (ctx == null)
									continue;

								var tests = ctx.EnumerateTests();
								if (tests != null)
									foreach (var test in tests)
										discoverySink.SendTestCase(BuildTestCase(source, ctx, test));
							}
						}
						catch {
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Only failures outside the per-source handling, such as creating the session,
				// reach the logger.
				logger.SendMessage(TestMessageLevel.Error, ex.Message);
			}
		}

		public static TestCase BuildTestCase(string settingsFile, TestContainer ctx, DiscoveredTest test)
		{
			// The identifier becomes the fully qualified name, which the executor uses as its
			// selection key.
			return new TestCase(test.Identifier, new Uri("executor://ObraVik/TestRunner"), settingsFile)
			{
				DisplayName = test.Name,
				Id = ctx.StorageBase.GetTestID(test.Identifier),
				CodeFilePath = test.FilePath,
				LineNumber = test.Line,
			};
		}
	}
}
