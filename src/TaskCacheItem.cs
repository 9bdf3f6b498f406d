using System;
using System.Threading.Tasks;

namespace FensaZo.Common
{
    /// <summary>
    /// ★★★ 注意：此类型执行新任务的过程中不等同于使用async/await，它的目的是啥都不用管直接获取getter的返回值，则当缓存项过期后，会立即返回历史发生的数据
    /// (使用async/await无法让当前线程立即return且等待到任务执行完成后再获取到最新的数据，只有另外启动线程并且Sleep等待特定时长来把当前线程拉长才会有效果)
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class TaskCacheItem<T>
    {
        public Task<T>? TaskObject { get; set; }
        public T? History { get; set; }
        /// <summary>
        /// 保存TaskObject实际发生时间，以便于比对是否过期
        /// </summary>
        public DateTime DataTime { get; set; }

        /// <summary>
        /// 执行一个指定的任务，并将任务执行完毕后的结果列入当前对象的被缓存描述的缓存项中；
        /// 执行任务时，如果从缓存中查找到可用项并且合法，则不执行实际任务（除非forceReal为true），而是使用历史上执行后的结果
        /// </summary>
        /// <param name="key">准备执行的任务对应的实际缓存项名称，当且仅当任务执行一个新发生的不参考历史的情况下会执行设定缓存项和缓存绝对过期点（cacheTime）操作，</param>
        /// <param name="forceReal">是否强制执行实际任务，如果为true，则不参考历史数据，总是导出function执行后的最新结果</param>
        /// <param name="function">准备执行的任务</param>
        /// <param name="cacheTime">缓存项绝对过期时长，此参数仅仅当改变key参数才会被使用，表式任务项（key）发生一个新的实际任务时候，会把实际任务的结果持续缓存时间</param>
        /// <param name="validTime">任务项过期时长，如果任务时间戳值达到（超过）此时长，则会检查任务的状态，如果任务状态已经完毕，则新启动一个对每个执行实际计算函数；抑或任务的状态未完毕，则直接继续使用历史数据</param>
        /// <returns></returns>
        public static T TaskRun(string key,bool forceReal, Func<T> function,int cacheTime=60,int validTime=5)
        {
            return TaskRun(key, forceReal, out _, function, cacheTime, validTime);
        }
        /// <summary>
        /// The first call for a key blocks until function returns. Later calls return the last
        /// finished result at once, while a refresh may run in the background.
        /// </summary>
        public static T TaskRun(string key,bool forceReal, out TaskCacheItem<T> cacheItemRef, Func<T> function, int cacheTime = 60, int validTime = 5)
        {
            TaskCacheItem<T>? cacheItem = null;
            try
            {
                // forceReal skips the lookup, so a fresh item is computed and replaces the cached
                // entry.
                if (!forceReal)
                    cacheItem = CacheHelper.GetCache(key) as TaskCacheItem<T>;
                T result = default(T);
                if (cacheItem == null)
                {
                    cacheItem = new TaskCacheItem<T>();
                    cacheItem.TaskObject = Task.Run(() =>
                    {
                        cacheItem.DataTime = DateTime.Now;
                        return function();
                    });

                    // Exceptions from function surface here as AggregateException, so nothing is
                    // cached for the key.
                    cacheItem.TaskObject.Wait();
                    result = cacheItem.TaskObject.Result;
                    //缓存项不存在，直接设定一个绝对过期的缓存项
                    CacheHelper.SetCache(key, cacheItem, cacheTime);
                }
                else
                {
                    //缓存项存在，无论是否过期，都优先返回缓存项中的数据，只是在缓存项过期后启动新的Task进行数据的更新
                    if (cacheItem.TaskObject.Status == TaskStatus.RanToCompletion)
                        result = cacheItem.TaskObject.Result;
                    else
                        result = cacheItem.History;
                    // Age is measured from when the last computation started. With validTime 5 and
                    // a run started at minute 0, the first call after minute 5 launches a refresh
                    // but still returns the earlier result.
                    lock (cacheItem)
                    {
                        if (cacheItem.DataTime.AddMinutes(validTime) < DateTime.Now)
                        {
                            // A new run starts only after the previous one has completed, so at most
                            // one refresh per item is in flight. Its result is kept as History; a
                            // running or failed refresh leaves History as it is.
                            if (cacheItem.TaskObject.Status == TaskStatus.RanToCompletion)
                            {
                                cacheItem.History = cacheItem.TaskObject.Result;
                                cacheItem.TaskObject = Task.Run(() =>
                                {
                                    cacheItem.DataTime = DateTime.Now;
                                    return function();
                                });
                            }
                        }
                    }
                }
                return result;
            }
            finally { cacheItemRef = cacheItem; }
        }
    }
}
