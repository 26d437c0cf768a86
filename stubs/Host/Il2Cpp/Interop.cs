// Stand-in for Il2CppInterop and Il2CppSystem: managed objects play the Il2Cpp ones, each with a
// unique Pointer; Cast/TryCast are plain type checks; the arrays wrap managed arrays.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next = 0x1000;
        /// <summary>
        /// Pointer here is only a counter that steps by 16 for each new object; in Il2CppInterop it
        /// is the address of the native Il2Cpp object the wrapper stands for.
        /// </summary>
        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Add(ref _next, 16));
        /// <summary>
        /// Cast and TryCast only succeed when this managed object already is a T. Il2CppInterop
        /// checks the native object's class and builds a new wrapper of type T, so it can also
        /// narrow a wrapper that was made as a base type.
        /// </summary>
        public T Cast<T>() where T : Il2CppObjectBase => this as T ?? throw new InvalidCastException($"Can't cast {GetType().Name} to {typeof(T).Name}");
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) { Items = items ?? Array.Empty<T>(); }
        public int Length => Items.Length;
        public int Count => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public T[] ToArray() => (T[])Items.Clone();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
        public static implicit operator T[](Il2CppStructArray<T> a) => a?.ToArray();
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }

    public class Type : Object
    {
        public System.Type Managed { get; }
        public Type(System.Type t) { Managed = t; }
    }

    /// <summary>A multicast delegate: + and - combine and remove, as the interop's delegates do.</summary>
    public class Action<T1, T2> : Object
    {
        readonly System.Action<T1, T2>[] _parts;
        public Action(System.Action<T1, T2> a) { _parts = new[] { a }; }
        Action(System.Action<T1, T2>[] parts) { _parts = parts; }
        public static implicit operator Action<T1, T2>(System.Action<T1, T2> a) => a == null ? null : new Action<T1, T2>(a);
        public static Action<T1, T2> operator +(Action<T1, T2> a, Action<T1, T2> b)
        {
            if (a == null) return b;
            if (b == null) return a;
            var all = new System.Action<T1, T2>[a._parts.Length + b._parts.Length];
            a._parts.CopyTo(all, 0); b._parts.CopyTo(all, a._parts.Length);
            return new Action<T1, T2>(all);
        }
        public static Action<T1, T2> operator -(Action<T1, T2> a, Action<T1, T2> b)
        {
            if (a == null || b == null) return a;
            var left = new List<System.Action<T1, T2>>(a._parts);
            foreach (var p in b._parts) { int i = left.LastIndexOf(p); if (i >= 0) left.RemoveAt(i); }
            return left.Count == 0 ? null : new Action<T1, T2>(left.ToArray());
        }
        public void Invoke(T1 x, T2 y) { foreach (var p in _parts) p(x, y); }
    }
}
