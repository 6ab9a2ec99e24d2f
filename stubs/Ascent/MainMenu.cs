// Stand-in for the game's main menu (see Localization.cs).
using Ascent.Engine;
using Godot;

namespace Ascent.UI
{
    public static class MainMenu
    {
        public static void MakeMenuPanel(Node parent)
        {
            parent.AddChild(new Label { Name = "Title", Text = Localization.Localize("Menu_Title") });
            AddButton(parent, "New Game", "Menu_NewGame", "Start a new colony");
            AddButton(parent, "Load Game", "Menu_Load", "Saves found: 3");
            AddButton(parent, "Quit", "Menu_Quit", "Quit to desktop");
        }

        private static void AddButton(Node parent, string name, string key, string tooltip) =>
            parent.AddChild(new Button { Name = name, Text = Localization.Localize(key), TooltipText = tooltip });

        // No longer called by MakeMenuPanel.
        private static void MakeLanguageMenu(Node parent)
        {
            var dropdown = new OptionButton { Name = "Language Select" };
            int index = 0;
            foreach (var language in Localization.Languages) dropdown.AddItem(language.DisplayName, index++);
            parent.AddChild(dropdown);
        }
    }
}
