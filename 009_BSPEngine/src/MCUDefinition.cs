using System.Xml.Serialization;

namespace BSPEngine
{
    /// <summary>
    /// A device's register map as stored in XML: sets of registers, each register with its address (text, e.g.
    /// "0x40021000"), width and optional sub-registers.
    /// </summary>
    public class MCUDefinition
    {
        public HardwareRegisterSet[] RegisterSets;
    }

    public class HardwareRegisterSet
    {
        /// <summary>The peripheral's name, as the register window shows it</summary>
        public string UserFriendlyName;
        public HardwareRegister[] Registers;
    }

    public class HardwareRegister
    {
        public string Name;
        public string Address;
        public int SizeInBits;

        /// <summary>
        /// The GDB expression that reads the register; made from the address and size when the XML has none.
        /// </summary>
        public string GDBExpression;

        public HardwareSubRegister[] SubRegisters;
    }

    public class HardwareSubRegister
    {
        public string Name;
        /// <summary>The field's bits within its register</summary>
        public int FirstBit, SizeInBits;

        [XmlIgnore]
        public HardwareRegister ParentRegister;
    }
}
