using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs actions queued from worker threads (device and server callbacks) on the main thread,
/// in order, at the next Update. One instance lives in the scene.
/// </summary>
public class UnityMainThreadDispatcher : MonoBehaviour
{
    private static readonly Queue<Action> actions = new Queue<Action>();
    private static UnityMainThreadDispatcher instance;

    /// <summary>
    /// Throws when the scene holds no dispatcher, since queued actions would never run.
    /// </summary>
    public static UnityMainThreadDispatcher Instance()
    {
        if (instance == null)
            throw new InvalidOperationException("The scene needs a UnityMainThreadDispatcher.");
        return instance;
    }

    public void Enqueue(Action action)
    {
        lock (actions)
            actions.Enqueue(action);
    }

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        while (true)
        {
            Action action;
            lock (actions)
            {
                if (actions.Count == 0)
                    return;
                action = actions.Dequeue();
            }
            action();
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }
}
