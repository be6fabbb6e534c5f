/*
 * Scalar display types: unsigned, signed and hex integers from 8 to 64 bits, plus floats.
 */
using System;

namespace ObraVik.Backend.Subsystems.Debugging
{
	public enum ScalarVariableType
	{
		Invalid,
		UInt8, SInt8, HexInt8,
		UInt16, SInt16, HexInt16,
		UInt32, SInt32, HexInt32,
		UInt64, SInt64, HexInt64,
		Float32,
		Float64
	}
}
