namespace EvdeVia.Patching;

/// <summary>Runs work items on a pool of workers that grows while more workers still raise throughput.</summary>
public static class AdaptiveParallel
{
    public sealed record Tuning(int InitialWorkers, int MaxWorkers, TimeSpan SampleInterval)
    {
        public static Tuning ForDownloads(int maxConnections)
            => new(Math.Min(4, maxConnections), maxConnections, TimeSpan.FromSeconds(1));
    }

    public static async Task RunAsync<T>(
        IEnumerable<T> items, Tuning tuning, Func<T, CancellationToken, Task> body,
        Func<long> readBytes, CancellationToken token, Action<int>? onConnections = null)
    {
        var queue = new System.Collections.Concurrent.ConcurrentQueue<T>(items);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        var workers = new List<Task>();
        var gate = new object();
        Exception? failure = null;

        async Task Worker()
        {
            try
            {
                while (queue.TryDequeue(out var item))
                {
                    stop.Token.ThrowIfCancellationRequested();
                    await body(item, stop.Token);
                }
            }
            catch (Exception error)
            {
                lock (gate) failure ??= error;
                stop.Cancel();
            }
        }

        void AddWorker()
        {
            lock (gate) workers.Add(Task.Run(Worker));
            onConnections?.Invoke(workers.Count);
        }

        for (int i = 0; i < Math.Max(1, tuning.InitialWorkers); i++) AddWorker();
        double bestRate = 0;
        long lastBytes = readBytes();
        while (true)
        {
            Task[] running;
            lock (gate) running = workers.ToArray();
            var all = Task.WhenAll(running);
            if (await Task.WhenAny(all, Task.Delay(tuning.SampleInterval, CancellationToken.None)) == all) break;
            long bytes = readBytes();
            double rate = (bytes - lastBytes) / tuning.SampleInterval.TotalSeconds;
            lastBytes = bytes;
            // Another connection is added only while the last one still paid off.
            if (!queue.IsEmpty && !stop.IsCancellationRequested && running.Length < tuning.MaxWorkers && rate > bestRate * 1.05)
            {
                bestRate = rate;
                AddWorker();
            }
        }
        token.ThrowIfCancellationRequested();
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
    }
}
