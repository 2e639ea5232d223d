// Stand-in for Il2CppInterop, which no registry serves: the parts of the IL2CPP bridge the plug-ins
// call. Types a plug-in injects are recorded so that adding an unregistered one fails as under
// IL2CPP; arrays and lists are thin wrappers over managed ones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> registered = new HashSet<Type>();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => registered.Add(typeof(T));
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>A delegate of type T that calls the same method on the same target.</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate =>
            (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    internal interface ICopyable
    {
        object CopyRemapped(Func<object, object> remap);
    }

    public abstract class Il2CppArrayBase<T> : IEnumerable<T>, ICopyable
    {
        private protected readonly T[] items;
        private protected Il2CppArrayBase(T[] items) { this.items = items; }

        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.items.ToArray();
        object ICopyable.CopyRemapped(Func<object, object> remap) => new Il2CppReferenceArray<T>(items.Select(i => (T)remap(i)).ToArray());
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T>
    {
        private readonly System.Collections.Generic.List<T> items = new System.Collections.Generic.List<T>();
        public void Add(T item) => items.Add(item);
        public void Clear() => items.Clear();
        public Enumerator GetEnumerator() => new Enumerator(items);

        public class Enumerator
        {
            private readonly System.Collections.Generic.List<T> items;
            private int index = -1;
            internal Enumerator(System.Collections.Generic.List<T> items) { this.items = items; }
            public T Current => items[index];
            public bool MoveNext() => ++index < items.Count;
        }
    }
}
