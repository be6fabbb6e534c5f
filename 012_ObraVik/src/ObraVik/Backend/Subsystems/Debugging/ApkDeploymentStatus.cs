/*
 * Records which APK went to which device, and when.
 */
using System;

namespace ObraVik.Backend.Subsystems.Debugging
{
	public struct ApkDeploymentStatus
	{
		public string ApkFile;
		public string DeviceID;
		public DateTime ApkTimestamp;
		public DateTime LastDeployment;
	}
}
