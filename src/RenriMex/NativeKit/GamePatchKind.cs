namespace RenriMex.NativeKit
{
    /// <summary>
    /// Which part of the target member a patch replaces (used when the member is a property).
    /// </summary>
    internal enum GamePatchKind
    {
        /// <summary>The patched target is a method.</summary>
        Method,
        /// <summary>The patched target is the property getter.</summary>
        Getter,
        /// <summary>The patched target is the property setter.</summary>
        Setter,
        /// <summary>The patched target is a constructor.</summary>
        Constructor
    }
}
