/*
 * Static helpers for the commands. They find the first open message view, test whether the frame's
 * active view is a message view, and recognise the precompile and compiler message categories by
 * their type GUIDs. Each category check stores the first matching instance in a static field, and
 * from then on compares by reference.
 */
namespace PELTELOR.ElreVia.MessageView {
	using System;

	using PELTELOR.ElreVia.Core.Components;
	using PELTELOR.ElreVia.Core.Messages;

	internal abstract class Common
	{
		#region static properties

		#region TheMessageView

		public static MessageView TheMessageView
		{
			get {
				var views = APEnvironment.Engine.Frame.GetViews(MessageViewFactory.TypeGuid);
				System.Diagnostics.Debug.Assert(views != null);
				if (views.Length == 0) {
					return null;
				}
				// Only the first view of the factory's type counts. With none open the result is
				// null, which the commands treat as disabled.
				return views[0] as MessageView;
			}
		}
		
		#endregion

		#region IsMessageViewFocused
		public static bool IsMessageViewFocused {
			get {
				Core.Views.IView focusedView = APEnvironment.Engine.Frame.ActiveView;
				return focusedView != null && focusedView is MessageView;
			}
		}
		#endregion

		#region private fields

		public static readonly Guid GUID_PRECOMPILEMESSAGECATEGORY = new Guid("{217bc73e-759b-4a3c-bfa1-991c938a6541}");
		public static readonly Guid GUID_COMPILERMESSAGECATEGORY = new Guid("{97f48d64-a2a3-4856-b640-75c046e37ea9}");
		
		public static IMessageCategory s_precompileMessageCategory;
		public static IMessageCategory s_compilerMessageCategory;

		#endregion


		#endregion

		#region static methods

		internal static bool IsPrecompileMessageCategory(IMessageCategory category)
		{
			if (category == null) return false;

			// Once an instance is stored, only that same reference matches. A different object
			// that carries the same type GUID then returns false.
			if (s_precompileMessageCategory != null) {
				return category == s_precompileMessageCategory;
			}

			// The first category found with the precompile GUID is stored here and answers every
			// later call.
			if (TypeGuidAttribute.FromObject(category).Guid == GUID_PRECOMPILEMESSAGECATEGORY) {
				s_precompileMessageCategory = category;
				return true;
			}

			return false;
		}

		internal static bool IsCompilerMessageCategory(IMessageCategory category)
		{
			if (category == null) return false;

			if (s_compilerMessageCategory != null) {
				return category == s_compilerMessageCategory;
			}

			// Works the same way as the precompile check, but uses its own field and GUID.
			if (TypeGuidAttribute.FromObject(category).Guid == GUID_COMPILERMESSAGECATEGORY) {
				s_compilerMessageCategory = category;
				return true;
			}

			return false;
		}

		#endregion
	}
}
