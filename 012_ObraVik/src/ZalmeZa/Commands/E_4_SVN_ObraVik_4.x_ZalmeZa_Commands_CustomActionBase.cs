/*
 * Base types for user-defined command actions. Every action has a flag for skipping it during
 * command-list runs and an icon index that is 0 unless a subclass overrides it.
 */
using System.Windows;
using System.Xml.Serialization;
using Dravidor;
using ZalmeZa;
using ZalmeZa.Commands;
namespace ZalmeZa.Commands
{
	public abstract class CustomActionWithSingleHost : CustomActionBase
	{
		public RemoteHostSettings RemoteHost;

		[XmlIgnore]
		public bool IsRemote
		{
			get
			{
				// A host that is present but not Valid counts as local.
				return RemoteHost != null && RemoteHost.Valid;
			}
		}

		[XmlIgnore]
		public string UserFriendlyComputerName
		{
			get
			{
				return RemoteHostSettings.GetUserFriendlyComputerName(RemoteHost);
			}
		}
	}

	public abstract class CustomActionBase
	{
		public bool SkipWhenRunningCommandList;

		[XmlIgnore]
		public virtual int IconIndex
		{
			get
			{
				return 0;
			}
		}
	}
}
