/*
 * Loads an MCU definition from an XML file, throwing if it cannot be loaded, and walks every
 * register in its register sets. Registers without a GDB expression get one built from their
 * address and a C type name chosen by byte size, and every register's expression is recorded by
 * name in ExpressionDictionary. Sub-registers get a link back to their parent. The nested
 * TypeSizeHelper supplies those type names and should be filled through RememberType before the
 * constructor runs, since it presets only the 1-byte name.
 */
using System;
using System.Collections.Generic;

namespace BSPEngine
{
    public class LoadedMCUDefinition
    {
        public readonly MCUDefinition MCU;
        public Dictionary<string,string> ExpressionDictionary = new Dictionary<string, string>();

        public LoadedMCUDefinition(string file, TypeSizeHelper typeSizes)
        {
            MCU = XmlTools.LoadObject<MCUDefinition>(file);
            if (MCU == null)
                throw new Exception("Cannot load MCU definition");

            if (MCU.RegisterSets != null)
            {
                foreach (var set in MCU.RegisterSets)
                {
                    foreach (var register in set.Registers)
                    {
                        string expression = register.GDBExpression;
                        if (expression == null)
                        {
                            // Rounds bits up to whole bytes: 12 bits gives (12+7)/8 = 2, 32 bits
                            // gives 4.
                            int size = (register.SizeInBits + 7)/8;
                            string typename = typeSizes.FindNameForSize(size);
                            // Sizes with no remembered name, including anything above 8 bytes,
                            // fall back to plain unsigned.
                            if (typename == null)
                                typename = "unsigned";

                            // If Address is an integer, the x specifier writes it as lowercase hex
                            // with no 0x prefix, so a 4-byte register at 0x20 with type name
                            // unsigned int becomes ((*((unsigned int *)20))).
                            expression = string.Format("((*(({0} *){1:x})))", typename, register.Address);
                            // Writing the expression back means the loaded MCU object keeps the
                            // generated value too.
                            register.GDBExpression = expression;
                        }
                        // A later register with the same name replaces the earlier entry.
                        ExpressionDictionary[register.Name] = expression;
                        if (register.SubRegisters != null)
                        {
                            foreach (var sr in register.SubRegisters)
                                sr.ParentRegister = register;
                        }
                    }
                }
            }
        }

        public class TypeSizeHelper
        {
            /// <summary>
            /// Slot i holds the type name for a size of i+1 bytes, so sizes 1 to 8 are covered.
            /// </summary>
            private string[] TypeNames = new string[8];

            public TypeSizeHelper()
            {
                TypeNames[0] = "unsigned char";
            }

            public void RememberType(string name, int sizeInBytes)
            {
                // Sizes of 0 or above 8 bytes are ignored; a repeated size replaces the earlier
                // name.
                if (sizeInBytes > TypeNames.Length || sizeInBytes == 0)
                    return;
                TypeNames[sizeInBytes - 1] = name;
            }

            public string FindNameForSize(int sizeInBytes)
            {
                // Returns null for sizes of 0 or above 8, and for sizes never remembered.
                if (sizeInBytes > TypeNames.Length || sizeInBytes == 0)
                    return null;
                return TypeNames[sizeInBytes - 1];
            }
        }

    }
}
