// Stands in for Data Bind for Unity's setter bases (Slash.Unity.DataBind.Foundation.Setters). Nothing binds by path
// here: the host pushes a value with SetValue, or the items with SetItems.
using System.Collections;
using System.Collections.Generic;
using Slash.Unity.DataBind.Core.Data;
using Slash.Unity.DataBind.Core.Presentation;
using UnityEngine;

namespace Slash.Unity.DataBind.Foundation.Setters
{
    public abstract class SingleSetter<T> : MonoBehaviour
    {
        public void Awake() { }
        protected virtual void OnDisable() { }
        protected abstract void OnValueChanged(T newValue);

        // Host API: what the binding does when the bound value changes.
        public void SetValue(T value) => OnValueChanged(value);
    }

    public abstract class ComponentSingleSetter<TComponent, TData> : SingleSetter<TData> where TComponent : Component
    {
        public TComponent Target;

        public new void Awake()
        {
            base.Awake();
            if (Target == null) Target = GetComponent<TComponent>();
        }
    }

    public abstract class GameObjectItemsSetter<TBehaviour> : MonoBehaviour where TBehaviour : MonoBehaviour
    {
        // The item template; each item gets an empty object with a ContextHolder when it is not set.
        public GameObject Prefab;

        readonly List<GameObject> items = new List<GameObject>();
        Collection collection;

        protected IEnumerable<GameObject> ItemGameObjects => items;

        public void Start() { }

        // Host API: what the binding does when the bound collection is set; later changes of a Collection follow.
        public void SetItems(IEnumerable source)
        {
            if (collection != null)
            {
                collection.ItemAdded -= AddItem;
                collection.ItemRemoved -= RemoveItem;
                collection.Cleared -= ClearItems;
            }
            ClearItems();
            collection = source as Collection;
            if (source == null) return;
            foreach (object item in source) AddItem(item, items.Count);
            if (collection != null)
            {
                collection.ItemAdded += AddItem;
                collection.ItemRemoved += RemoveItem;
                collection.Cleared += ClearItems;
            }
        }

        void AddItem(object itemContext, int index)
        {
            GameObject itemObject = Prefab != null ? Instantiate(Prefab, transform) : new GameObject("Item");
            if (Prefab == null) itemObject.transform.SetParent(transform, false);
            if (itemObject.GetComponent<ContextHolder>() == null) itemObject.AddComponent<ContextHolder>();
            items.Insert(index, itemObject);
            OnItemCreated(itemContext, itemObject);
        }

        void RemoveItem(object itemContext, int index)
        {
            Destroy(items[index]);
            items.RemoveAt(index);
        }

        protected virtual void OnItemCreated(object itemContext, GameObject itemObject)
        {
            itemObject.GetComponent<ContextHolder>().Context = itemContext;
        }

        protected virtual void ClearItems()
        {
            foreach (GameObject item in items) Destroy(item);
            items.Clear();
        }
    }
}
