// Stand-in for the Godot engine (assembly GodotSharp 4.4.1.0). The real GodotSharp only works
// inside the running engine, which can't run here, so these are plain managed classes: each
// member the mod uses keeps Godot's own signature, and does just enough for the stand-in game,
// the example and the tests. Nothing is drawn; sizes come from a fixed measure of the text.
using System.Runtime.CompilerServices;

namespace Godot
{
    public enum Error : long { Ok = 0, FileNotFound = 7, FileUnrecognized = 15 }

    public enum Key : long { None = 0 }

    public static class GD
    {
        public static void Print(string what) => Console.WriteLine(what);
    }

    public struct Vector2(float x, float y)
    {
        public float X = x;
        public float Y = y;
        public override readonly string ToString() => $"({X}, {Y})";
    }

    public struct Rect2(Vector2 size)
    {
        public Vector2 Size { get; set; } = size;
    }

    public sealed class StringName(string value)
    {
        private readonly string _value = value ?? "";
        public static implicit operator StringName(string from) => new(from);
        public static implicit operator string(StringName from) => from._value;
        public override string ToString() => _value;
    }

    public sealed class NodePath(string value)
    {
        private readonly string _value = value ?? "";
        public static implicit operator NodePath(string from) => new(from);
        public static implicit operator string(NodePath from) => from._value;
    }

    public class GodotObject
    {
        private static ulong _lastId;
        private readonly ulong _id = Interlocked.Increment(ref _lastId);
        private protected bool Queued;

        public ulong GetInstanceId() => _id;
        public bool IsQueuedForDeletion() => Queued;
        public void Free() => OnFree();
        private protected virtual void OnFree() { }
    }

    public class RefCounted : GodotObject { }

    public class Resource : RefCounted { }

    public class Node : GodotObject
    {
        private readonly List<Node> _children = new();
        private Node? _parent;
        private StringName? _name;

        public StringName Name { get => _name ?? GetType().Name; set => _name = value; }

        public void AddChild(Node node)
        {
            node._parent = this;
            _children.Add(node);
        }

        public Collections.Array<Node> GetChildren() => new(_children);
        public Node? GetParent() => _parent;

        // A path of child names separated by '/'; the first child of a name is taken.
        public Node? GetNodeOrNull(NodePath path)
        {
            Node? node = this;
            foreach (var part in ((string)path).Split('/', StringSplitOptions.RemoveEmptyEntries))
                node = node?._children.FirstOrDefault(c => (string)c.Name == part);
            return node;
        }

        public T? GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;

        // The nearest Viewport at or above this node.
        public Viewport? GetViewport()
        {
            for (Node? n = this; n != null; n = n._parent)
                if (n is Viewport viewport) return viewport;
            return null;
        }

        // The game's frame end frees what is queued; the stand-in has no frame loop.
        public void QueueFree() => Queued = true;

        private protected override void OnFree()
        {
            _parent?._children.Remove(this);
            _parent = null;
            foreach (var child in _children.ToList()) child.Free();
        }
    }

    public class Viewport : Node
    {
        // No screen here: the visible rect is Godot's default window size.
        public Rect2 GetVisibleRect() => new(new Vector2(1152, 648));
    }

    public class Window : Viewport { }

    public class Popup : Window { }

    public class PopupMenu : Popup
    {
        private readonly List<string> _items = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddItem(string label, int id = -1, Key accel = Key.None) => _items.Add(label);

        public string GetItemText(int idx) => _items[idx];
    }

    public class CanvasItem : Node
    {
        public bool Visible { get; } = true;
    }

    public class Control : CanvasItem
    {
        public enum LayoutPreset : long { TopRight = 1 }
        public enum LayoutPresetMode : long { Minsize = 0 }
        public enum GrowDirection : long { Begin = 0, End = 1 }

        private string _tooltipText = "";

        public Vector2 Position { get; set; }
        public Vector2 Size { get; set; }
        public float AnchorLeft { get; set; }
        public float AnchorRight { get; set; }
        public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
        public GrowDirection GrowVertical { get; set; } = GrowDirection.End;

        public string TooltipText
        {
            get => _tooltipText;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _tooltipText = value;
        }

        // The stand-in's measure: 8 px a character of the text shown, 16 px of padding, 24 px high.
        private protected virtual string? MeasuredText => null;

        public Vector2 GetCombinedMinimumSize() =>
            MeasuredText is { } text ? new Vector2(8 * text.Length + 16, 24) : new Vector2(0, 0);

        // Only TopRight, the preset the mod uses: anchors on the right, margin px in from the
        // parent's top-right corner.
        public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
        {
            AnchorLeft = AnchorRight = 1;
            if (resizeMode == LayoutPresetMode.Minsize) Size = GetCombinedMinimumSize();
            float parentWidth = GetParent() is Control parent ? parent.Size.X : GetViewport()?.GetVisibleRect().Size.X ?? 0;
            Position = new Vector2(parentWidth - margin - Size.X, margin);
        }
    }

    public class Label : Control
    {
        private string _text = "";

        public string Text
        {
            get => _text;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _text = value;
        }

        private protected override string? MeasuredText => _text;
    }

    public class RichTextLabel : Control
    {
        private string _text = "";

        public string Text
        {
            get => _text;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _text = value;
        }

        private protected override string? MeasuredText => _text;
    }

    public class BaseButton : Control { }

    public class Button : BaseButton
    {
        private string _text = "";

        public string Text
        {
            get => _text;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _text = value;
        }

        private protected override string? MeasuredText => _text;
    }

    public class OptionButton : Button
    {
        private readonly List<string> _items = new();

        public int ItemCount => _items.Count;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddItem(string label, int id = -1)
        {
            _items.Add(label);
            if (_items.Count == 1) Text = label;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetItemText(int idx, string text) => _items[idx] = text;

        public string GetItemText(int idx) => _items[idx];

        // Wide enough for its longest item.
        private protected override string? MeasuredText => _items.OrderByDescending(i => i.Length).FirstOrDefault() ?? Text;
    }

    // World-space text; the stand-in leaves out the 3D node chain between it and Node.
    public class Label3D : Node
    {
        private string _text = "";

        public string Text
        {
            get => _text;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _text = value;
        }
    }

    public class Font : Resource
    {
        private Collections.Array<Font> _fallbacks = new();

        // Godot hands out a copy: a change counts only once it is assigned back.
        public Collections.Array<Font> Fallbacks
        {
            get => new(_fallbacks);
            set => _fallbacks = new(value);
        }
    }

    public class FontFile : Font
    {
        // Accepts a file with a TrueType, OpenType or WOFF signature; nothing is rasterised.
        public Error LoadDynamicFont(string path)
        {
            if (!File.Exists(path)) return Error.FileNotFound;
            var head = new byte[4];
            using (var stream = File.OpenRead(path)) stream.ReadExactly(head, 0, Math.Min(4, (int)stream.Length));
            string tag = System.Text.Encoding.ASCII.GetString(head);
            bool font = head.SequenceEqual(new byte[] { 0, 1, 0, 0 }) || tag is "OTTO" or "true" or "wOFF" or "wOF2";
            return font ? Error.Ok : Error.FileUnrecognized;
        }
    }

    public class FontVariation : Font
    {
        public Font? BaseFont { get; set; }
    }

    public class Theme : Resource
    {
        private readonly Dictionary<(string Type, string Name), Font> _fonts = new();

        public Font? DefaultFont { get; set; }

        public void SetFont(StringName name, StringName themeType, Font font) => _fonts[(themeType, name)] = font;
        public Font? GetFont(StringName name, StringName themeType) => _fonts.GetValueOrDefault((themeType, name));
        public string[] GetFontTypeList() => _fonts.Keys.Select(k => k.Type).Distinct().ToArray();
        public string[] GetFontList(string themeType) => _fonts.Keys.Where(k => k.Type == themeType).Select(k => k.Name).ToArray();
    }

    public static class ThemeDB
    {
        private static Theme? _projectTheme;

        public static Font FallbackFont { get; } = new FontFile();
        public static Theme? GetProjectTheme() => _projectTheme;

        // Stand-in only: the engine reads the project theme from the project settings.
        public static void SetProjectTheme(Theme theme) => _projectTheme = theme;
    }
}

namespace Godot.Collections
{
    public sealed class Array<T> : IEnumerable<T>
    {
        private readonly List<T> _items;

        public Array() => _items = new();
        public Array(IEnumerable<T> items) => _items = new(items);

        public void Add(T item) => _items.Add(item);
        public bool Contains(T item) => _items.Contains(item);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
