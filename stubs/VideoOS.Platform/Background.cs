// Stand-in for the host's SDK (VideoOS.Platform.Background): a plug-in the client runs without a UI.
using System;
using System.Collections.Generic;

namespace VideoOS.Platform.Background
{
	public abstract class BackgroundPlugin
	{
		public abstract Guid Id { get; }
		public abstract string Name { get; }
		public virtual List<EnvironmentType> TargetEnvironments => new List<EnvironmentType>();
		public abstract void Init();
		public abstract void Close();
	}
}
