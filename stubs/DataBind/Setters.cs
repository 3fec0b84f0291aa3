// Stands in for Data Bind for Unity's setter bases (Slash.Unity.DataBind.Foundation.Setters). Nothing binds by path
// here, so no value reaches a single setter; an items setter reads its collection through `Data`, set by the host.
using System;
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
        readonly List<GameObject> items = new List<GameObject>();
        Collection collection;

        // The binding of the items (host API): read every frame; a replaced collection replaces the items.
        public Func<Collection> Data;
        public GameObject Prefab;

        protected IEnumerable<GameObject> ItemGameObjects => items;

        public void Start() { }

        void Update()
        {
            Collection value = Data?.Invoke();
            if (value == collection) return;
            ClearItems();
            collection = value;
            if (value == null) return;
            foreach (object itemContext in value)
            {
                GameObject item = Instantiate(Prefab, transform);
                item.SetActive(true);
                items.Add(item);
                OnItemCreated(itemContext, item);
            }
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
