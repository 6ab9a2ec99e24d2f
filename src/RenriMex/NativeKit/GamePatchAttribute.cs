namespace RenriMex.NativeKit;

/// <summary>
/// Declares one game member to patch: the declaring game type, the member name,
/// optional parameter types (<see cref="Args"/>) to pick an overload, and the kind
/// of member (<see cref="GamePatchKind.Method"/> by default).
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
internal sealed class GamePatchAttribute : Attribute {
    public Type Type { get; }
    public string Member { get; }
    public Type[]? Args { get; }
    public GamePatchKind Kind { get; }

    public GamePatchAttribute() { }
    /// <summary>
    /// The shorter constructors chain to the four-argument one, so an omitted Args stays null and
    /// an omitted Kind becomes GamePatchKind.Method.
    /// </summary>
    public GamePatchAttribute(Type type, string member) : this(type, member, null, GamePatchKind.Method) { }
    public GamePatchAttribute(Type type, string member, Type[]? args) : this(type, member, args, GamePatchKind.Method) { }
    public GamePatchAttribute(Type type, string member, GamePatchKind kind) : this(type, member, null, kind) { }
    public GamePatchAttribute(Type type, string member, Type[]? args, GamePatchKind kind) {
        Type = type; Member = member; Args = args; Kind = kind;
    }
}
