/*
 * Settings for the channel a test uses to report results, kept as nested subclasses of one
 * abstract base so XmlSerializer can pick the concrete type through the XmlInclude list. Fields
 * pile up along the inheritance chain, so each derived channel also carries the fields of its
 * bases.
 */
using System.Xml.Serialization;

namespace ObraVik.TestEngine
{
    [XmlInclude(typeof(TestReportChannelBase.SemihostingBasedTestChannel))]
    [XmlInclude(typeof(TestReportChannelBase.PipeBasedTestChannelWithEnv))]
    [XmlInclude(typeof(TestReportChannelBase.LocalSocketTestChannelWithHook))]
    [XmlInclude(typeof(TestReportChannelBase.LocalSocketTestChannelWithEnv))]
    public abstract class TestReportChannelBase
    {
        public class SemihostingBasedTestChannel : TestReportChannelBase
        {
            public int ChannelNumber;
        }

        public class PipeBasedTestChannelBase : TestReportChannelBase
        {
            public string PipeTimestampVariableName;
        }

        public class PipeBasedTestChannelWithEnv : PipeBasedTestChannelBase
        {
            public string EnvironmentVariableName;
        }

        /// <summary>
        /// Derives from the env-variable pipe channel, so it carries PipeTimestampVariableName and
        /// EnvironmentVariableName as well as its own SocketReadyHook.
        /// </summary>
        public class LocalSocketTestChannelWithEnv : PipeBasedTestChannelWithEnv
        {
            public string SocketReadyHook;
        }

        /// <summary>
        /// Derives straight from PipeBasedTestChannelBase, so it has no EnvironmentVariableName,
        /// and its SocketReadyHook is a separate field from the one on
        /// LocalSocketTestChannelWithEnv.
        /// </summary>
        public class LocalSocketTestChannelWithHook : PipeBasedTestChannelBase
        {
            public string ChannelSelectionHook;
            public string PipeNameAreaAddress;
            public string SocketReadyHook;
        }
    }
}
