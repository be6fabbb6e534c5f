/*
 * Settings for a test hook: common fields sit on the abstract base, and the XmlInclude attributes
 * let XmlSerializer round-trip both nested subclasses through a TestHook-typed reference.
 */
using System.Xml.Serialization;

namespace ObraVik.TestEngine
{
    [XmlInclude(typeof(TestHook.TestsCompletedHook))]
    [XmlInclude(typeof(TestHook.GenericFailHook))]
    public abstract class TestHook
    {
        public class GenericFailHook : TestHook
        {
            public string FailMessage;
            public bool AbortFurtherTests;
        }

        public class TestsCompletedHook : TestHook
        {
        }

        public string Expression;
        public bool Required;
        public int SkippedFrames;
    }
}
