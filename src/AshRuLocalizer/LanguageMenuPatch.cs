using System.Reflection;
using RenriMex.NativeKit;
using Ascent.UI;
using Godot;
using HarmonyLib;

namespace AshRuLocalizer;

/// <summary>
/// Restores the main menu's language dropdown: after MainMenu.MakeMenuPanel
/// runs, the game's own MakeLanguageMenu is invoked via reflection and the
/// resulting dropdown is anchored to the viewport's top-right corner.
/// </summary>
[GamePatch(typeof(MainMenu), "MakeMenuPanel")]
internal static class LanguageMenuPatch
{
    /// <summary>
    /// Resolved once, when the type is first used. It stays null if the game has no
    /// MakeLanguageMenu(Node), and every call checks for that.
    /// </summary>
    private static readonly MethodInfo? MakeLangMenu =
        AccessTools.Method(typeof(MainMenu), "MakeLanguageMenu", [typeof(Node)]);
    /// <summary>
    /// Each flag lets its message be logged at most once per process.
    /// </summary>
    private static bool _saidOk;
    /// <summary>
    /// The not-found path and the failure path share this flag, so once either message is logged
    /// the other stays silent.
    /// </summary>
    private static bool _saidMissing;

    public static void Postfix(Node parent)
    {
        try
        {
            if (MakeLangMenu is null)
            {
                if (!_saidMissing)
                {
                    _saidMissing = true;
                    LocalizerMod.Log(
                        "MainMenu.MakeLanguageMenu not found — language dropdown NOT restored " +
                        "(game may have removed the dead method).");
                }
                return;
            }
            if (parent is null) return;
            // Only builds when "Language Select" is gone; a dropdown that is
            // queued for deletion gets renamed so the fresh instance takes the name.
            var existing = parent.GetNodeOrNull("Language Select");
            if (existing is not null)
            {
                if (!existing.IsQueuedForDeletion()) return;
                existing.Name = "Language Select (freeing)";
            }
            // The target is null, which only works while MakeLanguageMenu is static.
            MakeLangMenu.Invoke(null, [parent]);
            // This stays null if the game names its node differently. KeepOnScreen and LogGeometry
            // both accept null.
            var dropdown = parent.GetNodeOrNull<Godot.Control>("Language Select");
            KeepOnScreen(dropdown);
            LogGeometry(dropdown, parent);
            if (!_saidOk)
            {
                _saidOk = true;
                LocalizerMod.Log(
                    "Language dropdown restored on the main menu (native MakeLanguageMenu).");
            }
        }
        catch (Exception ex)
        {
            if (!_saidMissing)
            {
                _saidMissing = true;
                LocalizerMod.Log("language dropdown restore failed: " + ex.Message);
            }
        }
    }

    // Logs the dropdown's geometry, once per distinct minimum size.
    private static string? _loggedAt;
    private static void LogGeometry(Godot.Control? dropdown, Node parent)
    {
        try
        {
            // The key is "missing" or the minimum size, so a repeat build of the same size logs
            // nothing.
            var key = dropdown is null ? "missing" : dropdown.GetCombinedMinimumSize().ToString();
            if (key == _loggedAt) return;
            _loggedAt = key;
        }
        catch { /* reported below anyway */ }
        try
        {
            if (dropdown is null) { LocalizerMod.Log("[langmenu] dropdown MISSING right after creation."); return; }
            // The viewport size is only read when parent is a CanvasItem; otherwise it logs
            // "unknown".
            var vp = parent is CanvasItem ci && ci.GetViewport() != null
                ? ci.GetViewport().GetVisibleRect().Size.ToString() : "unknown";
            LocalizerMod.Log(
                $"[langmenu] pos={dropdown.Position} size={dropdown.Size} " +
                $"minsize={dropdown.GetCombinedMinimumSize()} growH={dropdown.GrowHorizontal} " +
                $"anchors=({dropdown.AnchorLeft},{dropdown.AnchorRight}) viewport={vp} " +
                $"visible={dropdown.Visible}");
        }
        catch (Exception ex) { LocalizerMod.Log("[langmenu] geometry log failed: " + ex.Message); }
    }

    /// <summary>
    /// Anchors the dropdown to the viewport's top-right corner with a 25px margin,
    /// growing left and down. A layout failure is logged and never reaches the
    /// game's UI-build path.
    /// </summary>
    private static void KeepOnScreen(Godot.Control? dropdown)
    {
        if (dropdown is null) return;
        try
        {
            // Minsize mode shrinks the control to its minimum size, and 25 is the margin from the
            // top and right edges.
            dropdown.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopRight, Control.LayoutPresetMode.Minsize, 25);
            // Growing from the start edge makes a wider dropdown extend leftward, so it stays
            // inside the right edge.
            dropdown.GrowHorizontal = Control.GrowDirection.Begin;
            dropdown.GrowVertical = Control.GrowDirection.End;
        }
        catch (Exception ex) { LocalizerMod.Log("language dropdown re-anchor skipped: " + ex.Message); }
    }
}
