// Stands in for Data Bind for Unity's setter bases (Slash.Unity.DataBind.Foundation.Setters). Nothing binds by path
// here, so no value or item reaches a setter.
using System.Collections.Generic;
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

        protected IEnumerable<GameObject> ItemGameObjects => items;

        public void Start() { }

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
