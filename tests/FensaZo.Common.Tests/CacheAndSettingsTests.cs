/*
 * Exercises the process-wide cache, configuration reading, the SqlSugar client factory and
 * TaskCacheItem's cached runner. The cache tests set, read, list and remove keys, then flood the
 * cache from parallel threads. The config tests read from the default settings file and from a
 * named one. The database tests check that a name resolves to a master and a slave connection. The
 * TaskRun tests count how often the wrapped function really ran and use Guid keys, so their
 * entries never collide with other tests.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FensaZo.Common;
using Xunit;

namespace FensaZo.Common.Tests
{
    /// <summary>
    /// CacheHelper is process-wide and TaskCacheItem stores its items in it, so their tests share
    /// one collection and never run in parallel.
    /// </summary>
    [Collection("Cache")]
    public class CacheAndSettingsTests
    {
        public class Shop
        {
            public string Title { get; set; }
            public string[] Tags { get; set; }
        }

        [Fact]
        public void CacheStoresListsAndRemovesKeys()
        {
            CacheHelper.SetCache("a", 1, 0);
            // A null value is still stored: Exist reports the key, which GetCache alone could not
            // tell apart from a missing key.
            CacheHelper.SetCache("n", null, 5);
            Assert.Equal(1, CacheHelper.GetCache("a"));
            Assert.True(CacheHelper.Exist("n"));
            Assert.False(CacheHelper.Exist("missing"));
            Assert.Contains("a", CacheHelper.GetAllKey());

            CacheHelper.RemoveKeyCache("a");
            // After removal GetCache gives null, the same as for a key never set.
            Assert.Null(CacheHelper.GetCache("a"));
            Assert.DoesNotContain("a", CacheHelper.GetAllKey());

            // RemoveAllCache empties the whole shared store, which is why every cache-using test
            // sits in the one Cache collection.
            CacheHelper.RemoveAllCache();
            Assert.False(CacheHelper.Exist("n"));
            Assert.Empty(CacheHelper.GetAllKey());

            // Keys set from several threads at once all reach the key set.
            Parallel.For(0, 50000, i => CacheHelper.SetCache("p" + i, i, 1));
            // All 50000 distinct keys written by Parallel.For must be listed, so no write may be
            // lost under contention.
            Assert.Equal(50000, CacheHelper.GetAllKey().Count());
            // Cleared again so the p keys do not leak into later tests in the collection.
            CacheHelper.RemoveAllCache();
        }

        [Fact]
        public void GetConfigReadsAndConvertsOrGivesDefault()
        {
            // Port is expected as 30 from the default file but 8080 from other.json, so the third
            // argument picks the file that is read.
            Assert.Equal(30, ConfigHelper.GetConfig("Port", 0));
            Assert.Equal(8080, ConfigHelper.GetConfig("Port", 0, "other.json"));
            // The default -1 comes back for a missing key, for a value such as Name that does not
            // convert to int, and when appsettings.xml yields no usable Port.
            Assert.Equal(-1, ConfigHelper.GetConfig("Missing", -1));
            Assert.Equal(-1, ConfigHelper.GetConfig("Name", -1));
            Assert.Equal(-1, ConfigHelper.GetConfig("Port", -1, "appsettings.xml"));
        }

        [Fact]
        public void GetModelBindsSectionWithArray()
        {
            // A null default is passed, yet a bound object comes back, so a present section wins
            // over the default; Tags binds from the section's list in order.
            var shop = ConfigHelper.GetModel("Shop", (Shop)null);
            Assert.Equal("Main", shop.Title);
            Assert.Equal(new[] { "new", "sale" }, shop.Tags);
        }

        [Fact]
        public void GetConnectionStringReadsOrThrowsNamingIt()
        {
            Assert.Equal("Server=log;Database=log", ConfigHelper.GetConnectionString("Log"));
            // A missing name throws a plain Exception whose message names the key.
            var ex = Assert.Throws<Exception>(() => ConfigHelper.GetConnectionString("Nowhere"));
            Assert.Contains("Nowhere", ex.Message);
        }

        [Theory]
        [InlineData("Order")]
        [InlineData("OrderWrite")]
        [InlineData("OrderRead")]
        public void SqlSugarClientSplitsReadAndWrite(string name)
        {
            // All three names give the same pair, with the write server as master and the read
            // server as the only slave, so the base name and its Write and Read forms resolve to
            // one client.
            var config = DbConnectionHelper.GetSqlSugarClient(name).CurrentConnectionConfig;
            Assert.Equal("Server=write;Database=order", config.ConnectionString);
            Assert.Equal("Server=read;Database=order", config.SlaveConnectionConfigs.Single().ConnectionString);
            Assert.Equal(SqlSugar.DbType.MySql, config.DbType);
            Assert.True(config.IsAutoCloseConnection);
        }

        [Fact]
        public void SimpleSqlSugarClientUsesFullName()
        {
            // Log is used as the whole connection-string name and gives the same string that
            // GetConnectionString returns for Log.
            var config = DbConnectionHelper.GetSimpleSqlSugarClient("Log").CurrentConnectionConfig;
            Assert.Equal("Server=log;Database=log", config.ConnectionString);
            Assert.Equal(SqlSugar.DbType.MySql, config.DbType);
        }

        [Fact]
        public async Task TaskRunCachesRefreshesInBackgroundAndForces()
        {
            int runs = 0;
            Func<int> function = () => Interlocked.Increment(ref runs);
            // A fresh Guid key keeps this item apart from every other entry in the shared cache.
            string key = "task-" + Guid.NewGuid();

            // With 60 and 60 the second call returns the first result, and the function has run
            // once.
            Assert.Equal(1, TaskCacheItem<int>.TaskRun(key, false, function, 60, 60));
            Assert.Equal(1, TaskCacheItem<int>.TaskRun(key, false, function, 60, 60));
            Assert.Equal(1, runs);

            // validTime 0: the item is stale, so a refresh starts and the old result comes back.
            Assert.Equal(1, TaskCacheItem<int>.TaskRun(key, false, out var item, function, 60, 0));
            // The out item exposes the background refresh; awaiting it ensures 2 is stored before
            // the next read.
            await item.TaskObject;
            // With validTime back at 60, the refreshed 2 counts as fresh and comes straight from
            // the cache.
            Assert.Equal(2, TaskCacheItem<int>.TaskRun(key, false, function, 60, 60));

            // true forces the function to run now, giving 3 however fresh the cached item is.
            Assert.Equal(3, TaskCacheItem<int>.TaskRun(key, true, function));
        }

        [Fact]
        public void TaskRunCachesNothingWhenFunctionThrows()
        {
            string key = "task-" + Guid.NewGuid();
            // A first call that throws passes the exception on and leaves no entry under the key.
            Assert.ThrowsAny<Exception>(() => TaskCacheItem<int>.TaskRun(key, false, () => throw new InvalidOperationException()));
            Assert.False(CacheHelper.Exist(key));

            // A failed refresh leaves the last good result in use.
            int calls = 0;
            // flaky returns 1 on its first call and throws on every later one, since calls++
            // compares the old value with 0.
            Func<int> flaky = () => calls++ == 0 ? 1 : throw new InvalidOperationException();
            string staleKey = "task-" + Guid.NewGuid();
            // validTime 0 makes the stored 1 stale at once, so the next call starts a refresh.
            TaskCacheItem<int>.TaskRun(staleKey, false, flaky, 60, 0);
            Assert.Equal(1, TaskCacheItem<int>.TaskRun(staleKey, false, out var item, flaky, 60, 0));
            // The refresh task faults, and Wait wraps its InvalidOperationException in an
            // AggregateException.
            Assert.Throws<AggregateException>(() => item.TaskObject.Wait());
            // Even after that failed refresh, the stale 1 is still what the caller gets.
            Assert.Equal(1, TaskCacheItem<int>.TaskRun(staleKey, false, flaky, 60, 0));
        }
    }
}
