namespace PELTELOR.ElreVia.LibManEditor
{
    using System;
    using PELTELOR.ElreVia.Core.Commands;
    using PELTELOR.ElreVia.Core.Components;

    /// <summary>
    /// The command category for all Library Manager commands.
    /// </summary>
    [TypeGuid("{AD0B4C59-2BDC-4c59-AF24-0347972CC4E8}")]
    public class LibraryManagerCommandCategory : ICommandCategory
    {
        #region ICommandCategory Members

        /// <summary>
        /// Gets the description text (tool tip) for this command category.
        /// </summary>
        public string Description
        {
            // The text is looked up by resource key, so renaming the resource entry breaks this
            // lookup.
            get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "LibraryManagerCommandCategory_Description"); }
        }

        /// <summary>
        /// Gets the display text for this command category.
        /// </summary>
        public string Text
        {
            get { return APEnvironment.Engine.ResourceManager.GetString(typeof(Strings), "LibraryManagerCommandCategory_Name"); }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the Library Manager command category GUID.
        /// </summary>
        public static Guid TypeGuid
        {
            get
            {
                // The GUID is read from this class's own TypeGuid attribute, so it always matches
                // the registered category. Index 0 relies on that attribute being present.
                return ((TypeGuidAttribute)typeof(LibraryManagerCommandCategory).GetCustomAttributes(typeof(TypeGuidAttribute), false)[0]).Guid;
            }
        }

        #endregion
    }
}
