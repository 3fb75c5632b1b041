/*
 * Post-processes each app logic object. An object implementing IGConfigurable is first configured
 * with a per-call system configuration, then with a scoped vault built on that same configuration.
 * Every object is returned unchanged.
 */
using Telvovio.General;

namespace Telvovio.Aib.Server
{
	public sealed class AibAppLogicPostProcessor : IGAppLogicPostProcessor
	{
		private readonly IAibCallContext AibCallContext;

		public AibAppLogicPostProcessor(IAibCallContext aibCallContext)
		{
			AibCallContext = aibCallContext;
		}

		object IGAppLogicPostProcessor.PostProcess(object appLogic)
		{
			if (appLogic is IGConfigurable configurable)
			{
				var configuration = new AibSystemConfigurationAppLogicExternal(AibCallContext);
				configurable.Configure(configuration);

				configurable.Configure(new AibScopedVault(configuration, AibCallContext));
			}

			return appLogic;
		}
	}
}
