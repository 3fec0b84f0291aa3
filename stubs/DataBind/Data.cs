// Stands in for Data Bind for Unity (Slash.Unity.DataBind): the data side (Context, Property<T>, Collection,
// Collection<T>) and ContextHolder, which ties a context to a GameObject.
using System;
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

        public event Action ValueChanged;

        public T Value
        {
            get { return value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ValueChanged?.Invoke();
            }
        }

        public override string ToString() => value?.ToString();
    }

    public abstract class Collection : IEnumerable
    {
        public event Action<object, int> ItemAdded;
        public event Action<object, int> ItemRemoved;
        public event Action Cleared;

        public abstract int Count { get; }
        public IEnumerator GetEnumerator() => Enumerate();
        protected abstract IEnumerator Enumerate();

        protected void OnItemAdded(object item, int index) => ItemAdded?.Invoke(item, index);
        protected void OnItemRemoved(object item, int index) => ItemRemoved?.Invoke(item, index);
        protected void OnCleared() => Cleared?.Invoke();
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

        public void Add(T item) => Insert(items.Count, item);

        public void Insert(int index, T item)
        {
            items.Insert(index, item);
            OnItemAdded(item, index);
        }

        public bool Remove(T item)
        {
            int index = items.IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            T item = items[index];
            items.RemoveAt(index);
            OnItemRemoved(item, index);
        }

        public void Clear()
        {
            items.Clear();
            OnCleared();
        }
    }
}

namespace Slash.Unity.DataBind.Core.Presentation
{
    public class ContextHolder : MonoBehaviour
    {
        public object Context { get; set; }
    }
}
