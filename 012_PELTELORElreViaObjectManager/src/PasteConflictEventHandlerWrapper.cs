using System;

using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.ObjectManager
{
  /// <summary>
  /// Since the virtual project structure API provides events with different arg types, this class wraps the handler so that it is called with
  /// the handler arg of the virtual project structure.
  /// </summary>
  internal class PasteConflictEventHandlerWrapper
  {
    #region Construction

    /// <summary>
    /// Initializes a new instance of the PasteConflictEventHandlerWrapper class.
    /// </summary>
    /// <param name="projectStructure"> The project structure of this wrapper. </param>
    /// <param name="handler">The wrapped handler.</param>
    internal PasteConflictEventHandlerWrapper(ProjectStructure projectStructure,
      EventHandler<PSPasteConflictEventArgs> handler)
    {
      if (projectStructure == null) {
        throw new ArgumentNullException(nameof(projectStructure));
      }
      _projectStructure = projectStructure;
      _handler = handler;
    } //PasteConflictEventHandlerWrapper

    #endregion

    #region Methods

    /// <summary>
    /// This is a two-way adapter: the overwrite flags and Cancel go out to the handler and then
    /// come back into e.
    /// </summary>
    internal void Call(object sender, StructuredViewPasteConflictEventArgs e)
    {
      if (_handler == null)
          return;
      // The converted array has the same length and order as e.Conflicts, so index i refers to the
      // same conflict on both sides.
      PSPasteConflict[] conflicts = new PSPasteConflict[e.Conflicts.Length];
      for (int i = 0; i < conflicts.Length; i++) {
        PasteConflict svConflict = e.Conflicts[i];
        conflicts[i] = new PSPasteConflict(svConflict.Name, _projectStructure.FindNode(svConflict.ExistingObjectGuid, true),
          _projectStructure.FindNode(svConflict.NewParentSVNodeGuid, true), svConflict.NewObjectGuid,
          svConflict.NewObject, svConflict.NewProperties, svConflict.InternalData);
        // The current overwrite choice is seeded first, so a handler that leaves a conflict
        // untouched keeps the existing choice.
        conflicts[i].Overwrite = e.GetOverwriteFlag(i);
      }
      var eventArgs = new PSPasteConflictEventArgs(conflicts);
      eventArgs.Cancel = e.Cancel;

      _handler(sender, eventArgs);

      // Results must be copied back after the handler runs, otherwise its decisions never reach
      // the paste operation.
      e.Cancel = eventArgs.Cancel;

      for (int i = 0; i < conflicts.Length; i++) {
        e.SetOverwriteFlag(i, eventArgs.GetOverwriteFlag(i));
      }
    } //Call

    #endregion

    #region Other members

    private readonly ProjectStructure _projectStructure;
    private readonly EventHandler<PSPasteConflictEventArgs> _handler;

    #endregion
  }
}
