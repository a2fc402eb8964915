/*
 * Exposes the engine, object manager, message storage, option storage and the compiler and
 * precompile message categories as static properties. Each property reads its value from a
 * provider held by one shared DependencyBag, which is created lazily on first use.
 */
namespace PELTELOR.ElreVia.MessageView
{
	using System;

	using PELTELOR.ElreVia.Core;
	using PELTELOR.ElreVia.Core.Objects;
	using PELTELOR.ElreVia.Core.Messages;
	using PELTELOR.ElreVia.Core.Options;

	/// <summary>
	/// This class provides access to singleton instances, which are not provided by
	/// the <see cref="PELTELOR.ElreVia.Core.IEngine"/> interface.
	/// </summary>
	internal static class APEnvironment
	{
		/// <summary>
		/// The default Lazy mode builds the bag once, even when the first reads race on several
		/// threads. If the DependencyBag constructor throws, Lazy keeps that exception and every
		/// later property read rethrows it.
		/// </summary>
		private static readonly Lazy<DependencyBag> s_bag = new Lazy<DependencyBag>(() => { return new DependencyBag(); });

		public static IObjectManager6 ObjectMgr
		{
			get {
				return s_bag.Value.ObjectMgrProvider.Value;
			}
		}

		public static IMessageStorage3 MessageStorage
		{
			get {
				return s_bag.Value.MessageStorageProvider.Value;
			}
		}

		public static IOptionStorage OptionStorage
		{
			get {
				return s_bag.Value.OptionStorageProvider.Value;
			}
		}

		public static IEngine Engine
		{
			get {
				return s_bag.Value.EngineProvider.Value;
			}
		}

		public static IMessageCategory CompilerMessageCategory
		{
			get {
				return s_bag.Value.CompilerMessageCategoryProvider.Value;
			}
		}

		public static IMessageCategory PreCompileMessageCategory
		{
			get {
				return s_bag.Value.PreCompileMessageCategoryProvider.Value;
			}
		}
	}
}
