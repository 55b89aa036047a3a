using System.Collections.Generic;
using UnityEngine;

//Only IPoolable objects can be pooled with GameObject Prefabs
//This base class provides some helpful methods as well
public abstract class ObjectPool : ScriptableObject
{
    [SerializeField]
    [Tooltip("Poolable object to be instantiated, stored, and recycled")]
    protected GameObject poolableToCreate;

    [SerializeField]
    [Tooltip("How large of a pool to initialize with")]
    protected int poolSize;

    [Tooltip("Queue of objects to be used and recycled")]
    protected Queue<IPoolable> queueOfPoolables = new Queue<IPoolable>();

    //abstract methods must be implemented by the sub class
    //so when inheriting from ObjectPool make sure to add these methods
    public abstract void InitializePool(Transform poolableStorage);

    protected abstract void CreatePoolables(int amountToCreate);

    public abstract IPoolable GetPoolable();

    /// <summary>
    /// Returns amountNeeded poolables, each activated, and tops up the queue first when it holds
    /// fewer than that. For example, 3 queued and 5 needed creates 2 more before dequeuing.
    /// </summary>
    public List<IPoolable> GetPoolables(int amountNeeded)
    {
        // CreatePoolables runs before the loop, so Dequeue has enough items as long as creation
        // succeeds.
        if (this.queueOfPoolables.Count < amountNeeded)
            CreatePoolables(amountNeeded - this.queueOfPoolables.Count);

        List<IPoolable> poolables = new List<IPoolable>();

        for (int i = 0; i < amountNeeded; i++)
        {
            var pooled = queueOfPoolables.Dequeue();
            pooled.InitializePooledObject(true);
            poolables.Add(pooled);
        }

        return poolables;
    }

    /// <summary>
    /// Works like GetPoolables but hands back only each poolable's Transform. The activated objects
    /// stay out of the queue until AddPoolable returns them.
    /// </summary>
    public List<Transform> GetTransformOfPoolables(int amountNeeded)
    {
        if (this.queueOfPoolables.Count < amountNeeded)
            CreatePoolables(amountNeeded - this.queueOfPoolables.Count);

        List<Transform> poolables = new List<Transform>();

        for (int i = 0; i < amountNeeded; i++)
        {
            var pooled = queueOfPoolables.Dequeue();
            pooled.InitializePooledObject(true);
            poolables.Add(pooled.GetTransform());
        }

        return poolables;
    }

    //if when the GetPoolable method is called, there are no poolables available,
    //it is recommended to create some with the instantiated = false;
    public virtual void AddPoolable(IPoolable poolable)
    {
        // Deactivates the object before queueing it, so everything waiting in the queue is
        // inactive.
        poolable.InitializePooledObject(false);
        queueOfPoolables.Enqueue(poolable);
    }
}
