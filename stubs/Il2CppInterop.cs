// Stand-in for Il2CppInterop, the bridge between managed plugins and the game's IL2CPP runtime:
// type injection, casts, the runtime's arrays, and the Il2Cpp System types that the plugin uses.
// A runtime pointer here is a handle to the managed object that stands for the runtime object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime {

public static class IL2CPP {
    public static IntPtr ObjectToPointer(object target) => GCHandle.ToIntPtr(GCHandle.Alloc(target, GCHandleType.Weak));
    public static object PointerToObject(IntPtr pointer) => GCHandle.FromIntPtr(pointer).Target;
}
}

namespace Il2CppInterop.Runtime.Injection {

public static class ClassInjector {
    internal static readonly HashSet<Type> Registered = new();
    public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
}
}

namespace Il2CppInterop.Runtime.InteropTypes {

public abstract class Il2CppObjectBase {
    protected Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;
    public IntPtr Pointer { get; protected set; }
    public T TryCast<T>() where T : Il2CppObjectBase => this as T;
}
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays {

public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T> {
    private readonly T[] _items;

    protected Il2CppArrayBase(T[] items) : base(IntPtr.Zero) {
        _items = items;
        Pointer = IL2CPP.ObjectToPointer(this);
    }

    public int Length => _items.Length;

    public T this[int index] {
        get => _items[index];
        set => _items[index] = value;
    }

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged {
    public Il2CppStructArray(long size) : base(new T[size]) { }
}

public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase {
    public Il2CppReferenceArray(T[] items) : base(items) { }
}
}

namespace Il2CppSystem {

public class Object : Il2CppObjectBase {
    public Object(IntPtr pointer) : base(pointer) { }
}
}

namespace Il2CppSystem.Threading {

/// Locks the runtime object behind the pointer, the very one that the game's own threads lock.
public static class Monitor {
    public static void Enter(Object target) => System.Threading.Monitor.Enter(IL2CPP.PointerToObject(target.Pointer));
    public static void Exit(Object target) => System.Threading.Monitor.Exit(IL2CPP.PointerToObject(target.Pointer));
}
}

namespace Il2CppSystem.Collections.Generic {

public sealed class List<T> {
    private readonly System.Collections.Generic.List<T> _items = new();

    public void Add(T item) => _items.Add(item);
    public bool Remove(T item) => _items.Remove(item);
    public Enumerator GetEnumerator() => new(this);

    public sealed class Enumerator {
        private readonly List<T> _list;
        private int _index = -1;

        internal Enumerator(List<T> list) => _list = list;
        public T Current => _list._items[_index];
        public bool MoveNext() => ++_index < _list._items.Count;
    }
}
}
