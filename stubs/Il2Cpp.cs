// Stand-in for Il2CppInterop and Il2CppSystem: every game and Unity object is an Il2CppObjectBase
// with a unique non-zero Pointer and TryCast; injected types are recorded; delegates are wrapped.
using System;
using System.Collections.Generic;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long _next;

        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Increment(ref _next));

        /// <summary>This object as T, or null on a mismatch.</summary>
        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T>(IEnumerable<T> items) : List<T>(items);
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        /// <summary>A plugin MonoBehaviour must be registered first, as in the game.</summary>
        public static Il2CppSystem.Type From(Type type)
        {
            if (type.Assembly != typeof(Il2CppType).Assembly && !Injection.ClassInjector.Registered.Contains(type))
                throw new ArgumentException($"{type.FullName} is not registered in IL2CPP (ClassInjector.RegisterTypeInIl2Cpp).");
            return new Il2CppSystem.Type(type);
        }

        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }

    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Il2CppSystem.Delegate
            => (T)Activator.CreateInstance(typeof(T), @delegate);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Type GetIl2CppType() => new(GetType());
    }

    public class Type(System.Type type) : Object
    {
        public System.Type Managed { get; } = type;
        public string Name => Managed.Name;
    }

    /// <summary>An IL2CPP delegate around a managed one.</summary>
    public abstract class Delegate(System.Delegate target) : Object
    {
        protected readonly System.Delegate Target = target;
    }

    public class Action<T>(System.Delegate target) : Delegate(target)
    {
        public void Invoke(T arg) => Target.DynamicInvoke(arg);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>;

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>;
}
