/*
 * Creates, hands out and takes back instances of one prefab through their IPoolable component,
 * keeping idle ones in a queue. InitializePool must be called first with a storage Transform,
 * since every new instance is parented to it. It fills the pool to poolSize only while the queue
 * is empty, so repeated calls do not grow it.
 */
using UnityEngine;

[CreateAssetMenu]
public class ObjectPoolingController : ObjectPool
{
    private Transform poolableStorage;

    public override void InitializePool(Transform poolableStorage)
    {
        if (poolableStorage == null)
        {
            Debug.LogError("No storage defined for: " + poolableToCreate.name);
            return;
        }

        this.poolableStorage = poolableStorage;
        if (queueOfPoolables.Count == 0)
            CreatePoolables(poolSize);
    }

    protected override void CreatePoolables(int amountToCreate)
    {
        for (int i = 0; i < amountToCreate; ++i)
        {
            var poolable = Instantiate(poolableToCreate, poolableStorage);
            // The index restarts at 0 on each call, so instances created in later batches repeat
            // earlier names.
            poolable.name = $"{poolableToCreate.name}_{i}";
            poolable.SetActive(false);

            IPoolable poolableInterface = poolable.GetComponent<IPoolable>();
            if (poolableInterface == null)
            {
                Debug.LogError("The poolableToCreate GameObject does not implement the IPoolable interface.");
                // Stops the whole batch, so fewer than amountToCreate objects may end up queued.
                return;
            }

            queueOfPoolables.Enqueue(poolableInterface);
        }
    }

    public override IPoolable GetPoolable()
    {
        // An empty pool grows by one instance rather than refusing the request.
        if (queueOfPoolables.Count == 0)
            CreatePoolables(1);

        var pooledPoolable = queueOfPoolables.Dequeue();
        pooledPoolable.InitializePooledObject(true);
        return pooledPoolable;
    }

    public override void AddPoolable(IPoolable poolable)
    {
        poolable.InitializePooledObject(false);
        queueOfPoolables.Enqueue(poolable);
    }
}
