/*
 * Creates NumInstances copies of Prefab under this object and lends them out. Start parks each
 * copy off-screen through PushInstance, and PopInstance hands out the oldest unused one, or null
 * when none are left. The pool never grows.
 */
using System.Collections.Generic;
using UnityEngine;

public class TextPool : MonoBehaviour
{
    public GameObject Prefab;
    public int NumInstances = 20;

    /// <summary>
    /// Holds every object created in Start; only unusedInstances changes afterward.
    /// </summary>
    private List<GameObject> instances;
    private List<GameObject> unusedInstances;
    private Vector3 OFFSCREEN = new Vector3(10000, 10000, 10000);

    public void Start()
    {
        instances = new List<GameObject>(NumInstances);
        unusedInstances = new List<GameObject>(NumInstances);

        for (var i = 0; i < NumInstances; i++)
        {
            GameObject instance = Instantiate(Prefab, transform.position, Quaternion.identity);
            instance.transform.SetParent(transform);

            instances.Add(instance);
            PushInstance(instance);
        }
    }

    public void PushInstance(GameObject o)
    {
        o.transform.position = OFFSCREEN;
        o.transform.SetParent(transform);
        unusedInstances.Add(o);
    }

    public GameObject PopInstance()
    {
        if (unusedInstances.Count > 0)
        {
            // Objects are handed out first in, first out; removing index 0 shifts the rest of the
            // list down.
            var pop = unusedInstances[0];
            unusedInstances.RemoveAt(0);
            return pop;
        }
        return null;
    }
}
