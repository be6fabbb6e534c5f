/*
 * Records, as XML, when a sysroot was updated, from which host, and which directories were
 * synchronized.
 */
using System;
using System.Xml.Serialization;

namespace VisualTTY
{
    public class SysrootInfo
    {
        [XmlIgnore]
        public const string FileName = "SysrootInfo.xml";
        public DateTime UpdateTime;
        public string HostNameOfOrigin;
        public string[] SynchronizedDirectories;
    }
}
