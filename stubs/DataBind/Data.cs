// Stands in for Data Bind for Unity (Slash.Unity.DataBind): the data side (Context, Property<T>, Collection,
// Collection<T>) and ContextHolder, which ties a context to a GameObject.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Slash.Unity.DataBind.Core.Data
{
    public class Context { }

    public class Property<T>
    {
        T value;

        public Property() { }
        public Property(T value) { this.value = value; }

        public T Value
        {
            get { return value; }
            // Setting the value raises no change event in this stub, unlike Data Bind's Property,
            // which notifies its bindings.
            set { this.value = value; }
        }

        public override string ToString() => value?.ToString();
    }

    public abstract class Collection : IEnumerable
    {
        public abstract int Count { get; }
        public IEnumerator GetEnumerator() => Enumerate();
        protected abstract IEnumerator Enumerate();
    }

    public class Collection<T> : Collection, IEnumerable<T>
    {
        readonly List<T> items = new List<T>();

        public Collection() { }
        public Collection(IEnumerable<T> items) { this.items.AddRange(items); }

        public override int Count => items.Count;
        public T this[int index] => items[index];
        public new IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        protected override IEnumerator Enumerate() => items.GetEnumerator();

        public void Add(T item) => items.Add(item);
        public void Insert(int index, T item) => items.Insert(index, item);
        public bool Remove(T item) => items.Remove(item);
        public void RemoveAt(int index) => items.RemoveAt(index);
        public void Clear() => items.Clear();
    }
}

namespace Slash.Unity.DataBind.Core.Presentation
{
    public class ContextHolder : MonoBehaviour
    {
        public object Context { get; set; }
    }
}
