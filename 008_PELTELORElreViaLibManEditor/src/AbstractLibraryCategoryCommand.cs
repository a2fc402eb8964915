namespace PELTELOR.ElreVia.LibManEditor
{
    using System;

    /// <summary>
    /// Base of the library manager's commands: they belong to the library manager category.
    /// </summary>
    public abstract class AbstractLibraryCategoryCommand
    {
        public Guid Category
        {
            get { return LibraryManagerCommandCategory.TypeGuid; }
        }

        public void AddedToUI()
        {
        }

        public void RemovedFromUI()
        {
        }
    }
}
