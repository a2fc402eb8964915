namespace PELTELOR.ElreVia.LibManEditor.PlaceholdersDialog
{
    /// <summary>The table model of the placeholder view (the view itself is not part of this plug-in).</summary>
    internal class PlaceholderModel2
    {
    }

    /// <summary>Receives the outcome of the placeholder dialog.</summary>
    internal interface IPlaceholderDialogConsumer
    {
    }
}
