// Stand-in for BoneLib: BoneMenu pages and elements whose changes call back, pop-up
// notifications, the level and gun hooks (raised by the Game), the player rig and crate spawning.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public struct LevelInfo
    {
        public string title;
        public string barcode;
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;
        public static event Action<Gun> OnPreFireGun;
        public static void RaiseLevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
        public static void RaiseLevelUnloaded() => OnLevelUnloaded?.Invoke();
        public static void RaisePreFireGun(Gun gun) => OnPreFireGun?.Invoke(gun);
    }

    /// <summary>The local player's rig, as the Game builds it.</summary>
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static Transform Head { get; set; }
        public static Transform Chest { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static BaseController LeftController { get; set; }
        public static BaseController RightController { get; set; }
    }

    public static class HelperMethods
    {
        /// <summary>Where the Game puts what a barcode spawns (null: nothing spawns).</summary>
        public static Func<string, GameObject> CrateFactory;

        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy, Action<GameObject> spawnAction, Action<GameObject> despawnAction)
        {
            // The barcode only names the spawned cube and is never looked up in a warehouse, and
            // ignorePolicy and despawnAction are never used. The object is ready and spawnAction
            // has run before the call returns, whereas the game's spawner loads crates
            // asynchronously.
            GameObject go = CrateFactory?.Invoke(barcode);
            if (go == null) return;
            go.transform.SetPositionAndRotation(position, rotation);
            go.transform.localScale = Vector3.Scale(go.transform.localScale, scale);
            spawnAction?.Invoke(go);
        }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public sealed class NotificationText
    {
        public string Text { get; }
        public NotificationText(string text) { Text = text; }
        public static implicit operator NotificationText(string s) => new NotificationText(s);
        public override string ToString() => Text;
    }

    public sealed class Notification
    {
        public NotificationText Title { get; set; } = "";
        public NotificationText Message { get; set; } = "";
        public bool ShowTitleOnPopup { get; set; }
        public float PopupLength { get; set; } = 2f;
        public NotificationType Type { get; set; }
    }

    public static class Notifier
    {
        public static event Action<Notification> Sent;
        /// <summary>
        /// Listeners get the notification at once and nothing is queued or timed, so PopupLength
        /// and ShowTitleOnPopup have no effect in this stub.
        /// </summary>
        public static void Send(Notification n) => Sent?.Invoke(n);
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName { get; set; }
        public Color ElementColor { get; set; }
        public string ElementTooltip { get; set; }
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
        /// <summary>What a press does (a button runs, a toggle flips, a number steps up).</summary>
        public abstract void OnElementSelected();
        public abstract string Kind { get; }
        public virtual string ValueText => "";
        /// <summary>Sets the value from typed text, as the menu's controls would; false when the text does not fit.</summary>
        public virtual bool SetFromText(string text) => false;
    }

    public sealed class FunctionElement : Element
    {
        readonly Action _callback;
        public FunctionElement(string name, Color color, Action callback) : base(name, color) { _callback = callback; }
        public override string Kind => "function";
        public override void OnElementSelected() => _callback?.Invoke();
    }

    public sealed class PageLinkElement : Element
    {
        public Page Link { get; }
        public PageLinkElement(Page link) : base(link.Name, link.Color) { Link = link; }
        public override string Kind => "page";
        public override void OnElementSelected() => Menu.OpenPage(Link);
    }

    public sealed class BoolElement : Element
    {
        readonly Action<bool> _callback;
        public bool Value { get; set; }
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; _callback = callback; }
        public override string Kind => "bool";
        public override string ValueText => Value ? "On" : "Off";
        public override void OnElementSelected() { Value = !Value; _callback?.Invoke(Value); }
        public override bool SetFromText(string t)
        {
            if (!bool.TryParse(t, out bool v)) { if (t == "on" || t == "1") v = true; else if (t == "off" || t == "0") v = false; else return false; }
            Value = v; _callback?.Invoke(v); return true;
        }
    }

    public sealed class IntElement : Element
    {
        readonly Action<int> _callback;
        public int Value { get; set; }
        public int Increment { get; } public int MinValue { get; } public int MaxValue { get; }
        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback) : base(name, color)
        { Value = value; Increment = increment; MinValue = min; MaxValue = max; _callback = callback; }
        public override string Kind => "int";
        public override string ValueText => Value.ToString();
        /// <summary>
        /// A press here only steps up, stopping at MaxValue; nothing steps the value down except
        /// SetFromText.
        /// </summary>
        public override void OnElementSelected() { Value = Math.Min(MaxValue, Value + Increment); _callback?.Invoke(Value); }
        public override bool SetFromText(string t)
        {
            if (!int.TryParse(t, out int v)) return false;
            Value = Math.Clamp(v, MinValue, MaxValue); _callback?.Invoke(Value); return true;
        }
    }

    public sealed class FloatElement : Element
    {
        readonly Action<float> _callback;
        public float Value { get; set; }
        public float Increment { get; } public float MinValue { get; } public float MaxValue { get; }
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        { Value = value; Increment = increment; MinValue = min; MaxValue = max; _callback = callback; }
        public override string Kind => "float";
        public override string ValueText => Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        public override void OnElementSelected() { Value = Math.Min(MaxValue, Value + Increment); _callback?.Invoke(Value); }
        public override bool SetFromText(string t)
        {
            if (!float.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v)) return false;
            Value = Math.Clamp(v, MinValue, MaxValue); _callback?.Invoke(Value); return true;
        }
    }

    public sealed class EnumElement : Element
    {
        readonly Action<Enum> _callback;
        public Enum Value { get; set; }
        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color) { Value = value; _callback = callback; }
        public override string Kind => "enum";
        public override string ValueText => Value?.ToString();
        /// <summary>Steps to the next value, wrapping round.</summary>
        public override void OnElementSelected()
        {
            var all = Enum.GetValues(Value.GetType()).Cast<Enum>().ToList();
            Value = all[(all.IndexOf(Value) + 1) % all.Count];
            _callback?.Invoke(Value);
        }
        public override bool SetFromText(string t)
        {
            var match = Enum.GetNames(Value.GetType()).FirstOrDefault(n => string.Equals(n, t, StringComparison.OrdinalIgnoreCase));
            if (match == null) return false;
            Value = (Enum)Enum.Parse(Value.GetType(), match); _callback?.Invoke(Value); return true;
        }
    }

    public sealed class StringElement : Element
    {
        readonly Action<string> _callback;
        public string Value { get; set; }
        public StringElement(string name, Color color, string value, Action<string> callback) : base(name, color) { Value = value; _callback = callback; }
        public override string Kind => "string";
        public override string ValueText => "\"" + Value + "\"";
        public override void OnElementSelected() => _callback?.Invoke(Value);
        public override bool SetFromText(string t) { Value = t; _callback?.Invoke(t); return true; }
    }

    public sealed class Page
    {
        public static Page Root { get; } = new Page("BoneMenu", Color.white, null);
        readonly List<Element> _elements = new List<Element>();
        public string Name { get; }
        public Color Color { get; }
        public Page Parent { get; }
        public IReadOnlyList<Element> Elements => _elements;

        Page(string name, Color color, Page parent) { Name = name; Color = color; Parent = parent; }

        T Add<T>(T e) where T : Element { _elements.Add(e); return e; }
        public Page CreatePage(string name, Color color) { var p = new Page(name, color, this); Add(new PageLinkElement(p)); return p; }
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
        public IntElement CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback) => Add(new IntElement(name, color, value, increment, min, max, callback));
        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) => Add(new FloatElement(name, color, value, increment, min, max, callback));
        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, color, value, callback));
        public StringElement CreateString(string name, Color color, string value, Action<string> callback) => Add(new StringElement(name, color, value, callback));
        public void RemoveAll() => _elements.Clear();
    }

    public static class Menu
    {
        public static Page CurrentPage { get; private set; } = Page.Root;
        public static event Action<Page> OnPageOpened;
        public static void OpenPage(Page page)
        {
            CurrentPage = page ?? Page.Root;
            OnPageOpened?.Invoke(CurrentPage);
        }
    }
}
