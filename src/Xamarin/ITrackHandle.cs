/*
 * Public handle that can be started, stopped and disposed, and that exposes string data.
 */
namespace Xamarin
{
	using System;
	using System.Collections.Generic;

	public interface ITrackHandle : IDisposable
	{
		void Start ();
		void Stop ();
		IDictionary<string, string> Data {
			get;
		}
	}
}
