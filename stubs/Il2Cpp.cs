// Stand-in for Il2CppInterop and Il2CppSystem: the managed wrapper base that every game and
// engine object derives from (a Pointer unique to each object, TryCast, Cast, GetIl2CppType),
// type injection, and the Il2CppSystem collections, which here are the System ones.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long nextPointer = 0x10000;

        /// <summary>The native object's address; here a number no other object has.</summary>
        public IntPtr Pointer { get; }

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : new IntPtr(Interlocked.Add(ref nextPointer, 16));
        }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");

        public Type GetIl2CppType() => GetType();
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A native array; the plugin only imports its namespace.</summary>
    public class Il2CppReferenceArray<T> : List<T> { }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>Native type lookups; the plugin only imports this namespace.</summary>
    public static class Il2CppType { }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>The managed types made known to the native runtime, so it can create them.</summary>
        public static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() => Registered.Add(typeof(T));
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(IEnumerable<T> items) : base(items) { }
    }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }
}

namespace Il2CppSystem
{
    /// <summary>The base of every wrapped game object that is not an engine object.</summary>
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() : base(System.IntPtr.Zero) { }
    }
}
