using System;
using System.Collections.Concurrent;

namespace GLib
{
	/// <summary>
	/// The process-wide registry of instances that a program hands in, such as its own settings,
	/// source agent or platform support.
	/// </summary>
	public static class Container
	{
		static readonly ConcurrentDictionary<Type, object> _Instances = new ConcurrentDictionary<Type, object>();

		/// <summary>
		/// Registers the instance for T; null takes the registration back.
		/// </summary>
		public static void Register<T>(T instance) where T : class
		{
			_Instances[typeof(T)] = instance;
		}

		public static T TryResolve<T>() where T : class
		{
			return _Instances.TryGetValue(typeof(T), out var val) ? val as T : null;
		}
	}

	public static class The<T> where T : class
	{
		/// <summary>
		/// The instance registered for T, or null.
		/// </summary>
		public static T May => Container.TryResolve<T>();
	}
}
