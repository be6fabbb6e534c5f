/*
 * Holds the scalar type and element count for a graph visual watch.
 */
using System;
using System.Xml.Serialization;
using ObraVik.Backend.Subsystems.Debugging;

namespace ObraVik.Add_In.VisualWatch
{
	public class GraphVisualWatchSettings
	{
		public ScalarVariableType Type;
		public int ElementCount;
	}
}
