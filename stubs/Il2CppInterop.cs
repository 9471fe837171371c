// Stand-in for the interop layer between the game's IL2CPP runtime and .NET (Il2CppInterop*,
// Il2CppSystem*): a small working replacement. Every object gets a unique Pointer, TryCast/Cast test
// the .NET type, and the array, list and delegate wrappers hold plain .NET values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x1000;
        public Il2CppObjectBase() { Pointer = (nint)Interlocked.Add(ref _next, 16); }
        /// <summary>
        /// The pointer argument is ignored and a fresh counter value is taken, whereas the real
        /// wrapper keeps the native address it is given.
        /// </summary>
        public Il2CppObjectBase(nint pointer) : this() { }
        public nint Pointer { get; }
        public T TryCast<T>() where T : class => this as T;
        public T Cast<T>() where T : class => this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");
        public Il2CppSystem.Type GetIl2CppType() => new(GetType());
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) { Items = items ?? Array.Empty<T>(); }
        public int Length => Items.Length;
        public int Count => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        /// <summary>
        /// The backing array itself is handed out, so writes to the result change this wrapper; the
        /// real conversion copies the elements out into a new managed array.
        /// </summary>
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.Items;
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        /// <summary>
        /// Wraps the given array without copying it, while the real conversion copies the elements
        /// into a new native array.
        /// </summary>
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(nint pointer) : base(pointer) { }
    }

    public sealed class Type : Object
    {
        private readonly System.Type _type;
        public Type(System.Type type) { _type = type; }
        public string Name => _type.Name;
        public string FullName => _type.FullName;
    }

    /// <summary>Wraps a .NET delegate; game events hold these and call Invoke.</summary>
    public class Action<T> : Object
    {
        private readonly System.Action<T> _action;
        public Action(System.Action<T> action) { _action = action; }
        public void Invoke(T value) => _action?.Invoke(value);
        public static implicit operator Action<T>(System.Action<T> action) => action == null ? null : new(action);
        public static Action<T> operator +(Action<T> a, Action<T> b) => a == null ? b : b == null ? a : new(a._action + b._action);
        public static Action<T> operator -(Action<T> a, Action<T> b) => a == null || b == null ? a : (a._action - b._action) is { } rest ? new(rest) : null;
    }

    public class Action : Object
    {
        private readonly System.Action _action;
        public Action(System.Action action) { _action = action; }
        public void Invoke() => _action?.Invoke();
        public static implicit operator Action(System.Action action) => action == null ? null : new(action);
    }
}

namespace Il2CppSystem.Collections
{
    public class IEnumerator : Il2CppSystem.Object
    {
        private readonly System.Collections.IEnumerator _inner;
        public IEnumerator(System.Collections.IEnumerator inner) { _inner = inner; }
        public bool MoveNext() => _inner != null && _inner.MoveNext();
        public object Current => _inner?.Current;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public bool Contains(T item) => _items.Contains(item);
        public void Clear() => _items.Clear();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

// src imports these two namespaces without calling into them; each needs one type so the namespace exists.
namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector { }
}

namespace Il2CppInterop.Runtime.Runtime
{
    public static class Il2CppRuntime { }
}
