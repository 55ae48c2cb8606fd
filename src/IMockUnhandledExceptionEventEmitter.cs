/*
 * Exposes a single unhandled-exception event, handed to platform services through
 * InjectMockEventEmitter.
 */
namespace Xamarin.InsightsCore
{
	using System;

	internal interface IMockUnhandledExceptionEventEmitter
	{
		event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
	}
}
