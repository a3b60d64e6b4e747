// Stand-in for the interop layer between managed code and the game's native runtime
// (Il2CppInterop.Runtime.*) and the runtime's own base library (Il2CppSystem.*). Here every
// object is already managed: Pointer is a unique fake address, casts are managed casts and the
// native arrays and lists are managed arrays and lists.
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _nextPointer = 0x10000;
        IntPtr _pointer;
        public Il2CppObjectBase() => NewPointer();
        public Il2CppObjectBase(IntPtr pointer) { if (pointer != IntPtr.Zero) _pointer = pointer; else NewPointer(); }
        public IntPtr Pointer => _pointer;
        /// <summary>
        /// Addresses come from a shared counter stepped by 16 from a fixed base, so they are unique
        /// within the process but point at no memory; passing them to native code would not work as
        /// with Il2CppInterop.
        /// </summary>
        protected internal void NewPointer() => _pointer = (IntPtr)Interlocked.Add(ref _nextPointer, 16);
        public T Cast<T>() where T : class => this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");
        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IList<T>, IReadOnlyList<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) => Items = items ?? Array.Empty<T>();
        public int Length => Items.Length;
        public int Count => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public bool IsReadOnly => false;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public bool Contains(T item) => Array.IndexOf(Items, item) >= 0;
        public int IndexOf(T item) => Array.IndexOf(Items, item);
        public void CopyTo(T[] array, int index) => Items.CopyTo(array, index);
        void ICollection<T>.Add(T item) => throw new NotSupportedException();
        void ICollection<T>.Clear() => throw new NotSupportedException();
        bool ICollection<T>.Remove(T item) => throw new NotSupportedException();
        void IList<T>.Insert(int index, T item) => throw new NotSupportedException();
        void IList<T>.RemoveAt(int index) => throw new NotSupportedException();
        public static implicit operator Il2CppArrayBase<T>(T[] items) => items == null ? null : new Il2CppArrayBase<T>(items);
        public static implicit operator T[](Il2CppArrayBase<T> array) => (T[])array?.Items.Clone();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long length) : base(new T[length]) { }
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long length) : base(new T[length]) { }
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
        internal Il2CppReferenceArray(T[] items, bool share) : base(share ? items : (T[])items.Clone()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        /// <summary>
        /// Here the result wraps the managed System.Type and is cached per type, so two calls for
        /// one T give the same object; in Il2CppInterop it is the runtime's own type object for the
        /// interop class.
        /// </summary>
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));
    }

    public class Il2CppException : Exception
    {
        public Il2CppException(string message) : base(message) { }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>
        /// Empty body: nothing is registered, and every injected class simply stays a managed
        /// class, whereas Il2CppInterop builds a matching class in the native runtime so that game
        /// code can create and call it.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    /// <summary>
    /// No code here reads this attribute, since the injector above registers nothing;
    /// Il2CppInterop's injector leaves members marked with it out of the class it builds in the
    /// runtime.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => Type.From(GetType());
    }

    public sealed class Type : Object
    {
        static readonly System.Collections.Concurrent.ConcurrentDictionary<System.Type, Type> Cache = new();
        Type(System.Type managed) => Managed = managed;
        public System.Type Managed { get; }
        public string Name => Managed.Name;
        public string FullName => Managed.FullName;
        public static Type From(System.Type managed) => managed == null ? null : Cache.GetOrAdd(managed, t => new Type(t));
        public override string ToString() => Managed.FullName;
    }

    public class Action : Object
    {
        readonly System.Action _body;
        public Action(System.Action body) => _body = body;
        public void Invoke() => _body?.Invoke();
        public static implicit operator Action(System.Action body) => body == null ? null : new Action(body);
    }

    public class Action<T> : Object
    {
        readonly System.Action<T> _body;
        public Action(System.Action<T> body) => _body = body;
        public void Invoke(T value) => _body?.Invoke(value);
        public static implicit operator Action<T>(System.Action<T> body) => body == null ? null : new Action<T>(body);
    }

    public struct Nullable<T> where T : struct
    {
        public Nullable(T value) { Value = value; HasValue = true; }
        public T Value { get; }
        public bool HasValue { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> _items = new();
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
