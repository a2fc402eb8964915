namespace PELTELOR.ElreVia.LibManObject {

    ///<summary>
    ///Result of a consistency check
    ///</summary>
    ///<exclude/>
    public enum EConsistencyResult {
        ///<summary>
        ///The checked object is inconsistent
        ///</summary>
        Inconsistent = 0,
        ///<summary>
        ///The checked object is consistent
        ///</summary>
        Consistent = 1,
        ///<summary>
        ///The associated folder does not exist or can't be found
        ///</summary>
        ExpectedFolderMissing = 2,
        ///<summary>
        ///The cached repository info could not be read.
        ///</summary>
        InvalidCache = 3,
        ///<summary>
        ///A local version of the library is newer than the cached version.
        ///</summary>
        OutdatedCache = 4,
    }
}
