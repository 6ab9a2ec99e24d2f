// Stand-in for the game's decs (see Localization.cs).
namespace Ascent.Entities
{
    public class NameListDec : Dec.Dec
    {
        public List<string> First = new();
        public List<string> Last = new();
        public List<string> Nick = new();
    }

    // The name lists in play, filled by the game once the decs are loaded.
    public static class NameListOf
    {
        public static NameListDec? MaleNames;
        public static NameListDec? FemaleNames;
    }

    public class ItemDec : Dec.Dec
    {
        public string label = "";
        public string description = "";
    }
}
