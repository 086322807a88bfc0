// Stand-in for Unity's AssetBundle: reads a plain-text placeholder bundle instead of a built one.
// Each "asset <Name> <Type>" line starts an asset; "key = value" lines set its fields. A GameObject
// asset (a prefab, kept out of the scene) nests "+ ComponentType" and "- ChildName" lines by indent,
// and deeper "key = value" lines apply to the last of them (a child's own line may set its transform). Values: "@Asset" for another asset, a
// path ("." is the prefab root, "A/B" a child) for a GameObject or its component of the field's type,
// commas for arrays and vectors, enum names, numbers and plain text. "#" starts a comment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly string[] lines;
        private Dictionary<string, Object>? assets;
        /// <summary>Every bundle loaded, whose assets Resources.FindObjectsOfTypeAll also returns.</summary>
        internal static readonly List<AssetBundle> loaded = new List<AssetBundle>();

        private AssetBundle(string[] lines) { this.lines = lines; }

        public static AssetBundle? LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle(File.ReadAllLines(path)) { name = Path.GetFileName(path) };
            loaded.Add(bundle);
            return bundle;
        }

        internal IEnumerable<Object> Assets()
        {
            if (assets == null) Build();
            return assets!.Values;
        }

        public T? LoadAsset<T>(string name) where T : Object
        {
            if (assets == null) Build();
            return assets!.TryGetValue(name, out var a) ? a as T : null;
        }

        private void Build()
        {
            assets = new Dictionary<string, Object>();
            // First every asset, child and component is made, then the fields are set, so references may point forward.
            var sets = new List<(Object target, Object root, string key, string value)>();
            Object? root = null;
            var stack = new List<(int indent, Object item)>();
            foreach (var raw in lines)
            {
                var line = raw.Split('#')[0].TrimEnd();
                if (line.Trim().Length == 0) continue;
                int indent = line.Length - line.TrimStart().Length;
                line = line.Trim();
                if (line.StartsWith("asset "))
                {
                    var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var type = Find(parts[2]);
                    root = type == typeof(GameObject) ? new GameObject(parts[1], false) : (Object)Activator.CreateInstance(type, true);
                    root.name = parts[1];
                    assets[parts[1]] = root;
                    stack.Clear();
                    stack.Add((-1, root));
                    continue;
                }
                while (stack.Count > 1 && stack[stack.Count - 1].indent >= indent) stack.RemoveAt(stack.Count - 1);
                var owner = stack[stack.Count - 1].item;
                var holder = owner as GameObject ?? (owner as Component)?.gameObject;
                if (line.StartsWith("+ "))
                    stack.Add((indent, holder!.AddComponent(Find(line.Substring(2).Trim()))));
                else if (line.StartsWith("- "))
                {
                    var child = new GameObject(line.Substring(2).Trim(), false);
                    child.transform.SetParent(holder!.transform);
                    stack.Add((indent, child));
                }
                else
                {
                    int eq = line.IndexOf('=');
                    sets.Add((stack[stack.Count - 1].item, root!, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
                }
            }
            foreach (var (target, at, key, value) in sets) Set(target, at, key, value);
        }

        private static Type Find(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .FirstOrDefault(t => t.FullName == name || t.Name == name) ?? throw new InvalidDataException("No type " + name);

        private void Set(Object target, Object at, string key, string value)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(key, all | BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(target, Parse(f.FieldType, value, at)); return; }
                var p = t.GetProperty(key, all | BindingFlags.DeclaredOnly);
                if (p != null && p.CanWrite) { p.SetValue(target, Parse(p.PropertyType, value, at)); return; }
            }
            // A GameObject's own line may set its transform (localPosition and such).
            if (target is GameObject g) { Set(g.transform, at, key, value); return; }
            throw new InvalidDataException(target.name + " has no field " + key);
        }

        private object? Parse(Type type, string value, Object at)
        {
            if (type.IsArray)
            {
                var items = value.Length == 0 ? new string[0] : value.Split(',');
                var array = Array.CreateInstance(type.GetElementType()!, items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(Parse(type.GetElementType()!, items[i].Trim(), at), i);
                return array;
            }
            if (type == typeof(string)) return value;
            if (type == typeof(AnimatorControllerParameter)) return new AnimatorControllerParameter { name = value };
            if (type.IsEnum) return Enum.Parse(type, value);
            if (type == typeof(Vector3))
            {
                var v = value.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(v[0], v[1], v[2]);
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (value == "null") return null;
                Object? found = value.StartsWith("@") ? assets![value.Substring(1)] : AtPath(at, value);
                if (found is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
                return found;
            }
            return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }

        private static GameObject AtPath(Object at, string path)
        {
            var go = at as GameObject ?? throw new InvalidDataException("Path " + path + " outside a prefab");
            return path == "." ? go : go.transform.Find(path)?.gameObject ?? throw new InvalidDataException("No child " + path);
        }
    }
}
