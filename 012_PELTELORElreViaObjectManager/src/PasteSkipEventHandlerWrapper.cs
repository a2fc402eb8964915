using System;

using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.ObjectManager
{
  /// <summary>
  /// Since the virtual project structure API provides events with different arg types, this class wraps the handler so that it is called with
  /// the handler arg of the virtual project structure.
  /// </summary>
  internal class PasteSkipEventHandlerWrapper
  {
    #region Construction

    /// <summary>
    /// Initializes a new instance of the PasteSkipEventHandlerWrapper class.
    /// </summary>
    /// <param name="projectStructure"> The project structure of this wrapper. </param>
    /// <param name="handler">The wrapped handler.</param>
    internal PasteSkipEventHandlerWrapper(ProjectStructure projectStructure,
      EventHandler<PSPasteSkipEventArgs> handler)
    {
      if (projectStructure == null) {
        throw new ArgumentNullException(nameof(projectStructure));
      }
      _projectStructure = projectStructure;
      _handler = handler;
    } //PasteSkipEventHandlerWrapper

    #endregion

    #region Methods

    /// <summary>
    /// Only the object names are forwarded to the handler; the project structure is not needed for
    /// this conversion.
    /// </summary>
    internal void Call(object sender, StructuredViewPasteSkipEventArgs e)
    {
      if (_handler == null)
          return;
      // When no handler was given, skip warnings are simply dropped.
      _handler(sender, new PSPasteSkipEventArgs(e.ObjectNames));
    } //Call

    #endregion

    #region Other members

    private readonly ProjectStructure _projectStructure;
    private readonly EventHandler<PSPasteSkipEventArgs> _handler;

    #endregion
  }
}
