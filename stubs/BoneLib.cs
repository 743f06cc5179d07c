// Stand-in for BoneLib, the modding library that cannot be had here: the local player's rig and
// head, and BoneMenu's pages of bool, float, int and function elements. Setting an element's value
// runs its callback, as moving it in the game's menu does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static Transform Head { get { return RigManager != null ? RigManager.physicsRig.m_head : null; } }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string Name { get; protected set; }
        public Color Color { get; protected set; }
        public abstract string Value { get; }

        // Sets the element from text (a bool, int or float; a function ignores it) and runs the callback.
        public abstract void Set(string text);
    }

    public class Page : Element
    {
        public static Page Root { get; } = new Page("Root", Color.white);
        public List<Element> Elements { get; } = new List<Element>();

        public Page(string name, Color color) { Name = name; Color = color; }

        public override string Value { get { return ""; } }
        public override void Set(string text) { }

        public Page CreatePage(string name, Color color) { return Add(new Page(name, color)); }

        public Element CreateBool(string name, Color color, bool value, Action<bool> callback)
        {
            return Add(new ValueElement<bool>(name, color, value, false, true, callback, t => bool.Parse(t)));
        }

        public Element CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
        {
            return Add(new ValueElement<float>(name, color, value, min, max, callback, t => float.Parse(t, CultureInfo.InvariantCulture)));
        }

        public Element CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback)
        {
            return Add(new ValueElement<int>(name, color, value, min, max, callback, t => int.Parse(t, CultureInfo.InvariantCulture)));
        }

        public Element CreateFunction(string name, Color color, Action callback)
        {
            return Add(new FunctionElement(name, color, callback));
        }

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }

        // PATH is page titles and an element name joined by '/'; a name may hold a '/' itself.
        public Element Find(string path)
        {
            foreach (var e in Elements)
            {
                if (path == e.Name) return e;
                if (e is Page p && path.StartsWith(e.Name + "/"))
                {
                    var found = p.Find(path.Substring(e.Name.Length + 1));
                    if (found != null) return found;
                }
            }
            return null;
        }
    }

    public class ValueElement<T> : Element where T : IComparable<T>
    {
        private readonly T _min, _max;
        private readonly Action<T> _callback;
        private readonly Func<string, T> _parse;
        private T _value;

        public ValueElement(string name, Color color, T value, T min, T max, Action<T> callback, Func<string, T> parse)
        {
            Name = name; Color = color; _value = value; _min = min; _max = max; _callback = callback; _parse = parse;
        }

        public override string Value { get { return Convert.ToString(_value, CultureInfo.InvariantCulture); } }

        // A slider stops at its ends.
        public override void Set(string text)
        {
            T v = _parse(text);
            if (v.CompareTo(_min) < 0) v = _min;
            if (v.CompareTo(_max) > 0) v = _max;
            _value = v;
            _callback?.Invoke(v);
        }
    }

    public class FunctionElement : Element
    {
        private readonly Action _callback;

        public FunctionElement(string name, Color color, Action callback) { Name = name; Color = color; _callback = callback; }

        public override string Value { get { return "(function)"; } }
        public override void Set(string text) { _callback?.Invoke(); }
    }
}
