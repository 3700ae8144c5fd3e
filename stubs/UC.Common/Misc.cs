// Stand-in for the host's UC.Common framework: async locks, the scheduler, configuration items, update results and bundles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UC.Common.Logging;

namespace UC.Common.Misc
{
    /// <summary>One async lock per key.</summary>
    public sealed class AsyncDuplicateLock
    {
        private sealed class Entry
        {
            public readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
            public int Users;
        }

        private readonly Dictionary<object, Entry> _entries = new Dictionary<object, Entry>();

        public async Task<IDisposable> LockAsync(object key)
        {
            Entry entry;
            lock (_entries)
            {
                if (!_entries.TryGetValue(key, out entry))
                    _entries[key] = entry = new Entry();
                entry.Users++;
            }
            await entry.Semaphore.WaitAsync();
            return new Releaser(() =>
            {
                lock (_entries)
                {
                    if (--entry.Users == 0)
                        _entries.Remove(key);
                }
                entry.Semaphore.Release();
            });
        }

        private sealed class Releaser : IDisposable
        {
            private Action _release;

            public Releaser(Action release) => _release = release;

            public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
        }
    }

    /// <summary>
    /// One object behind an async reader/writer lock. Readers share it, an update is exclusive and replaces the object.
    /// Reader-preferring: a reader enters whenever no update runs, even while one waits, so nested reader locks never deadlock.
    /// </summary>
    public sealed class AsyncLocked<T>
    {
        private readonly object _gate = new object();
        private readonly List<TaskCompletionSource> _waitingReaders = new List<TaskCompletionSource>();
        private readonly LinkedList<TaskCompletionSource> _waitingWriters = new LinkedList<TaskCompletionSource>();
        private int _readers;
        private bool _writing;
        private T _value;

        public async Task ReaderLock(Func<T, Task> func)
        {
            await EnterRead();
            try { await func(_value); }
            finally { ExitRead(); }
        }

        public async Task<R> ReaderLockForResult<R>(Func<T, Task<R>> func)
        {
            await EnterRead();
            try { return await func(_value); }
            finally { ExitRead(); }
        }

        public Task UpdateObject(Func<T, Task<T>> func) =>
            UpdateObjectForResult(async o => Tuple.Create(true, await func(o)), null);

        /// <summary>Runs func exclusively, keeps its Item2 as the new object and returns its Item1; TimeoutException if the lock is not had within the timeout.</summary>
        public async Task<R> UpdateObjectForResult<R>(Func<T, Task<Tuple<R, T>>> func, TimeSpan? timeout)
        {
            await EnterWrite(timeout);
            try
            {
                var result = await func(_value);
                _value = result.Item2;
                return result.Item1;
            }
            finally { ExitWrite(); }
        }

        private Task EnterRead()
        {
            lock (_gate)
            {
                if (!_writing)
                {
                    _readers++;
                    return Task.CompletedTask;
                }
                var waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _waitingReaders.Add(waiter);
                return waiter.Task;
            }
        }

        private void ExitRead()
        {
            TaskCompletionSource writer = null;
            lock (_gate)
            {
                if (--_readers == 0 && _waitingWriters.Count > 0)
                    writer = TakeWriter();
            }
            writer?.SetResult();
        }

        private async Task EnterWrite(TimeSpan? timeout)
        {
            var waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_gate)
            {
                if (!_writing && _readers == 0)
                {
                    _writing = true;
                    return;
                }
                _waitingWriters.AddLast(waiter);
            }
            if (timeout == null || await Task.WhenAny(waiter.Task, Task.Delay(timeout.Value)) == waiter.Task)
            {
                await waiter.Task;
                return;
            }
            lock (_gate)
            {
                if (_waitingWriters.Remove(waiter))
                    throw new TimeoutException($"The update lock was not had within {timeout}");
            }
            // granted while timing out: the lock is held
        }

        private void ExitWrite()
        {
            List<TaskCompletionSource> readers = null;
            TaskCompletionSource writer = null;
            lock (_gate)
            {
                _writing = false;
                if (_waitingReaders.Count > 0)
                {
                    readers = _waitingReaders.ToList();
                    _waitingReaders.Clear();
                    _readers += readers.Count;
                }
                else if (_waitingWriters.Count > 0)
                    writer = TakeWriter();
            }
            readers?.ForEach(r => r.SetResult());
            writer?.SetResult();
        }

        private TaskCompletionSource TakeWriter()
        {
            var writer = _waitingWriters.First.Value;
            _waitingWriters.RemoveFirst();
            _writing = true;
            return writer;
        }
    }

    /// <summary>Runs actions once after a delay; scheduling a key again replaces its pending action.</summary>
    public sealed class Scheduler : IDisposable
    {
        private readonly Dictionary<string, CancellationTokenSource> _pending = new Dictionary<string, CancellationTokenSource>();

        public void ScheduleAction(string key, TimeSpan delay, Action action)
        {
            var cts = new CancellationTokenSource();
            lock (_pending)
            {
                if (_pending.Remove(key, out var previous))
                    previous.Cancel();
                _pending[key] = cts;
            }
            _ = Run(key, cts, delay, action);
        }

        public void UnscheduleAction(string key)
        {
            lock (_pending)
            {
                if (_pending.Remove(key, out var pending))
                    pending.Cancel();
            }
        }

        public void Dispose()
        {
            lock (_pending)
            {
                foreach (var pending in _pending.Values)
                    pending.Cancel();
                _pending.Clear();
            }
        }

        private async Task Run(string key, CancellationTokenSource cts, TimeSpan delay, Action action)
        {
            try
            {
                await Task.Delay(delay, cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            lock (_pending)
            {
                if (!_pending.TryGetValue(key, out var current) || current != cts)
                    return;
                _pending.Remove(key);
            }
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Logger.Error(LoggingConfiguration.RuleId.Extensions, nameof(Scheduler), $"{key}: {ex}");
            }
        }
    }

    /// <summary>A configuration item.</summary>
    public class KeyValueItem
    {
        public KeyValueItem(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }

        public string Value { get; set; }
    }

    /// <summary>Configuration items by key, with the values of the last commit to go back to.</summary>
    public class KeyValueItemDictionary : IEnumerable<KeyValuePair<string, KeyValueItem>>
    {
        private readonly Dictionary<string, KeyValueItem> _items = new Dictionary<string, KeyValueItem>();
        private readonly Dictionary<string, string> _committed = new Dictionary<string, string>();

        public IEnumerable<KeyValueItem> Values
        {
            get { lock (_items) return _items.Values.ToArray(); }
        }

        public KeyValueItem GetOrAddItem(string key, string defaultValue)
        {
            lock (_items)
            {
                if (!_items.TryGetValue(key, out var item))
                    _items[key] = item = new KeyValueItem(key, defaultValue);
                return item;
            }
        }

        /// <summary>Adds items as committed ones.</summary>
        public void AddRange(IDictionary<string, KeyValueItem> items)
        {
            lock (_items)
            {
                foreach (var pair in items)
                {
                    _items[pair.Key] = pair.Value;
                    _committed[pair.Key] = pair.Value.Value;
                }
            }
        }

        public void Clear()
        {
            lock (_items)
            {
                _items.Clear();
                _committed.Clear();
            }
        }

        public void CommitChanges()
        {
            lock (_items)
            {
                _committed.Clear();
                foreach (var pair in _items)
                    _committed[pair.Key] = pair.Value.Value;
            }
        }

        /// <summary>Drops the items added and restores the values changed since the last commit.</summary>
        public void DiscardChanges()
        {
            lock (_items)
            {
                foreach (var key in _items.Keys.Where(k => !_committed.ContainsKey(k)).ToList())
                    _items.Remove(key);
                foreach (var pair in _items)
                    pair.Value.Value = _committed[pair.Key];
            }
        }

        public IEnumerator<KeyValuePair<string, KeyValueItem>> GetEnumerator()
        {
            lock (_items)
                return _items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>What an update changed.</summary>
    public sealed class UpdateResult
    {
        public UpdateResult(bool changed) => Changed = changed;

        public bool Changed { get; }
    }

    /// <summary>Named values handed to the host.</summary>
    public sealed class Bundle
    {
        private readonly Dictionary<string, object> _values;

        private Bundle(Dictionary<string, object> values) => _values = values;

        public static Bundle FromDictionary(Dictionary<string, object> values) => new Bundle(new Dictionary<string, object>(values));

        public bool TryGetValue(string key, out object value) => _values.TryGetValue(key, out value);
    }
}
