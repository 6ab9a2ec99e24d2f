// Stand-in for the Dec library, which no package registry here serves: a small working
// replacement written from its callers. Decs are declared in XML as
// <Decs><ClassName decName="...">...</ClassName></Decs>; the Parser creates them, and the
// Database hands them out once every folder is read.
using System.Reflection;
using System.Xml.Linq;

namespace Dec
{
    public class Dec
    {
        public string DecName { get; internal set; } = "";

        // Called by the Parser on every dec once all of them are registered.
        public virtual void PostLoad(Action<string> reporter) { }
    }

    public static class Database
    {
        internal static readonly List<Dec> All = new();

        public static IEnumerable<Dec> List => All;
    }

    public static class Database<T> where T : Dec
    {
        public static T? Get(string name) =>
            Database.All.OfType<T>().FirstOrDefault(d => d.DecName == name);
    }

    // The loader the game runs: AddDirectory for each folder of dec files, then Finish.
    public sealed class Parser(Action<string> reporter)
    {
        private readonly List<Dec> _read = new();

        public void AddDirectory(string path)
        {
            foreach (var file in Directory.GetFiles(path, "*.xml", SearchOption.AllDirectories).Order())
            {
                try
                {
                    foreach (var element in XDocument.Load(file).Root!.Elements()) Read(element, file);
                }
                catch (Exception e) { reporter($"{file}: {e.Message}"); }
            }
        }

        public void Finish()
        {
            Database.All.AddRange(_read);
            foreach (var dec in _read) dec.PostLoad(reporter);
            _read.Clear();
        }

        private void Read(XElement element, string file)
        {
            string className = element.Name.LocalName;
            string? decName = (string?)element.Attribute("decName");
            Type? type = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); } })
                .FirstOrDefault(t => t.Name == className && t.IsSubclassOf(typeof(Dec)) && !t.IsAbstract);
            if (type == null) { reporter($"{file}: no Dec class named {className}; skipped."); return; }
            if (string.IsNullOrEmpty(decName)) { reporter($"{file}: a {className} without decName; skipped."); return; }

            var dec = (Dec)Activator.CreateInstance(type)!;
            dec.DecName = decName;
            foreach (var child in element.Elements())
            {
                var field = type.GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.Instance);
                if (field?.FieldType == typeof(string)) field.SetValue(dec, child.Value.Trim());
                else if (field?.FieldType == typeof(List<string>)) field.SetValue(dec, child.Elements("li").Select(li => li.Value.Trim()).ToList());
                else reporter($"{file}: {className}.{decName} has no string or List<string> field {child.Name.LocalName}.");
            }
            _read.Add(dec);
        }
    }
}
