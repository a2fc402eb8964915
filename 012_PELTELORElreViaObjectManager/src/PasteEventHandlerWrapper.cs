using System;

using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.ObjectManager
{
  /// <summary>
  /// Since the virtual project structure API provides events with different arg types, this class wraps the handler so that it is called with
  /// the handler arg of the virtual project structure.
  /// </summary>
  internal class PasteEventHandlerWrapper
  {
    #region Construction

    /// <summary>
    /// Initializes a new instance of the PasteEventHandlerWrapper class.
    /// </summary>
    /// <param name="projectStructure"> The project structure of this wrapper. </param>
    /// <param name="handler">The wrapped handler.</param>
    internal PasteEventHandlerWrapper(ProjectStructure projectStructure,
      EventHandler<PSPasteEventArgs> handler)
    {
      if (projectStructure == null) {
        throw new ArgumentNullException(nameof(projectStructure));
      }
      _projectStructure = projectStructure;
      _handler = handler;
    } //PasteEventHandlerWrapper

    #endregion

    #region Methods

    /// <summary>
    /// Converts the structured-view arguments into project-structure arguments and resolves the
    /// parent by its GUID.
    /// </summary>
    internal void Call(object sender, StructuredViewPasteNodeEventArgs e)
    {
      // A null handler is allowed, so the wrapper can always be subscribed even when there is no
      // callback.
      if (_handler == null)
          return;
      // This is a new argument object, so any change the handler makes to it is not copied back to
      // e.
      _handler(sender, new PSPasteEventArgs
        (e.Name, _projectStructure.FindNode(e.ParentSVNodeGuid, true), e.ObjectGuid, e.Object,
          e.Properties, e.Exception));
    } //Call

    #endregion

    #region Other members

    private readonly ProjectStructure _projectStructure;
    private readonly EventHandler<PSPasteEventArgs> _handler;

    #endregion
  }
}
