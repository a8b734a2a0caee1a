// Plain stand-in for the Il2CppInterop runtime that a MelonLoader mod sees in an Il2Cpp game: native
// object pointers, Il2Cpp arrays and class injection. Written from the mod's calls; no native side.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    // Every wrapped object has its own native pointer; a new one is handed out per object.
    public class Il2CppObjectBase
    {
        static long next = 0x10000;
        public IntPtr Pointer { get; private set; }
        protected Il2CppObjectBase() { Pointer = NewPointer(); }
        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer == IntPtr.Zero ? NewPointer() : pointer; }
        /// <summary>
        /// Pointers here are counter values, starting above 0x10000 and spaced 16 apart, and
        /// address no native memory. Real Il2CppInterop pointers refer to live Il2Cpp objects.
        /// </summary>
        internal static IntPtr NewPointer() => (IntPtr)Interlocked.Add(ref next, 16);
        internal void Repoint() { Pointer = NewPointer(); }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IList<T>, IReadOnlyList<T>
    {
        protected readonly T[] items;
        protected Il2CppArrayBase(T[] a) { items = a ?? new T[0]; }
        public int Length => items.Length;
        public int Count => items.Length;
        public bool IsReadOnly => false;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public bool Contains(T v) => IndexOf(v) >= 0;
        public int IndexOf(T v) { for (int i = 0; i < items.Length; i++) if (EqualityComparer<T>.Default.Equals(items[i], v)) return i; return -1; }
        public void CopyTo(T[] a, int i) => items.CopyTo(a, i);
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public void Add(T v) => throw new NotSupportedException();
        public void Clear() => throw new NotSupportedException();
        public void Insert(int i, T v) => throw new NotSupportedException();
        public bool Remove(T v) => throw new NotSupportedException();
        public void RemoveAt(int i) => throw new NotSupportedException();
        internal T[] ToArray() => (T[])items.Clone();
        public static implicit operator Il2CppArrayBase<T>(T[] a) => new Il2CppArrayBase<T>(a);
    }
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(T[] a) : base(a) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }
    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] a) : base(a) { }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    // A managed MonoBehaviour type must be registered before the engine will create it.
    public static class ClassInjector
    {
        static readonly HashSet<Type> registered = new HashSet<Type>();
        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            // Registration here only checks for an (IntPtr) constructor and records the type. The
            // real ClassInjector builds a native Il2Cpp class for the type.
            var ctor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            if (ctor == null) throw new ArgumentException(typeof(T).Name + " has no (IntPtr) constructor");
            registered.Add(typeof(T));
        }
        internal static bool IsRegistered(Type t) => registered.Contains(t);
        internal static void Reset() => registered.Clear();
    }
}
