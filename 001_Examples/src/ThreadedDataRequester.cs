using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class ThreadedDataRequester : MonoBehaviour
{
    private static ThreadedDataRequester instance;

    // Queue the background thread to deliver results onto the main thread, where callers
    // can safely construct Unity objects from the callback.
    private readonly Queue<ThreadInfo> dataQueue = new Queue<ThreadInfo>();

    private struct ThreadInfo
    {
        public readonly Action<object> callback;
        public readonly object parameter;

        public ThreadInfo(Action<object> callback, object parameter)
        {
            this.callback = callback;
            this.parameter = parameter;
        }
    }

    private void Awake()
    {
        instance = FindObjectOfType<ThreadedDataRequester>();
    }

    /// <summary>
    /// Generate data on a background thread. The callback is invoked on the main thread, so it is
    /// safe to instantiate GameObjects / store Unity handles from inside the callback.
    /// </summary>
    public static void RequestData(Func<object> generateData, Action<object> callback)
    {
        // Each request gets its own thread, so callbacks arrive in completion order, not request
        // order. instance must already be set by Awake, since the worker dereferences it.
        ThreadStart threadStart = delegate
        {
            instance.DataThread(generateData, callback);
        };

        new Thread(threadStart).Start();
    }

    private void DataThread(Func<object> generateData, Action<object> callback)
    {
        object data = generateData();
        lock (dataQueue)
        {
            dataQueue.Enqueue(new ThreadInfo(callback, data));
        }
    }

    private void Update()
    {
        lock (dataQueue)
        {
            if (dataQueue.Count > 0)
            {
                // Callbacks run while the lock is held, so workers finishing meanwhile wait for
                // the drain. If a callback throws, the rest stay queued for the next frame.
                int count = dataQueue.Count;
                for (int i = 0; i < count; i++)
                {
                    ThreadInfo data = dataQueue.Dequeue();
                    data.callback(data.parameter);
                }
            }
        }
    }
}
