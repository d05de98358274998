using System;
using System.Web;
using System.Web.Caching;
using System.Collections;
namespace SelmeVio.Support.CommonAPI {

	/// <summary>
	/// CacheHelper 缓存帮助类
	/// </summary>
	public class CacheHelper {
		/// <summary>
		/// Private constructor to prevent instance creation
		/// </summary>
		private CacheHelper() { }

		/// <summary>
		/// 检查Cache是否存在
		/// </summary>
		/// <param name="cacheKey">Cache的Key</param>
		public static bool ExistCache(string cacheKey) {
			// HttpRuntime.Cache returns null both for a missing key and for an expired one, so a
			// null value can never be stored to signal presence.
			if (HttpRuntime.Cache[cacheKey] == null) {
				return false;
			}

			return true;
		}

		/// <summary>
		/// 移除指定Key的Cache
		/// </summary>
		/// <param name="keyValue">Cache的Key</param>
		public static void RemoveCache(string keyValue) {

			System.Web.HttpRuntime.Cache.Remove(keyValue);
		}

		/// <summary>
		/// 移除全部缓存
		/// </summary>
		public static void ClearCache() {
			// Entries are removed while the enumerator is still open; expired items vanish at the
			// same time, so any single Remove can throw and is swallowed per key.
			IDictionaryEnumerator er = HttpRuntime.Cache.GetEnumerator();

			while (er.MoveNext()) {
				try {
					HttpRuntime.Cache.Remove(er.Key.ToString());
				} catch {
					// 因为过期的项目也会被清除，所以会因为items已经被清除而引发异常，这里catch掉就行了。
				}
			}

		}
		/// <summary>
		/// 获取Cache
		/// </summary>
		/// <param name="cacheKey">CachedKey</param>
		public static object GetCache(string cacheKey) {
			return HttpRuntime.Cache[cacheKey];
		}

		/// <summary>
		/// 设置Cache
		/// </summary>
		/// <param name="cacheKey">Cached的Key</param>
		/// <param name="cacheObj">要存储的对象</param>
		/// <param name="milliseconds">超时的周期</param>
		public static bool SetCache(string cacheKey, object cacheObj, double milliseconds) {
			try {
				// Cache.Insert replaces an existing key, so its value and expiry are updated.
				HttpRuntime.Cache.Insert(
					cacheKey,
					cacheObj,
					null,
					DateTime.Now.AddMilliseconds(milliseconds),
					System.Web.Caching.Cache.NoSlidingExpiration,
					System.Web.Caching.CacheItemPriority.Normal,
					null);
				// False means Insert threw, for example on a null key or value.
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// 设置Cache
		/// </summary>
		/// <param name="cacheKey">cached的key</param>
		/// <param name="cacheObj">cached对象</param>
		/// <param name="seconds">超时秒数</param>
		public static bool SetCacheBySeconds(string cacheKey, object cacheObj, double seconds) {
			try {
				// Absolute expiry measured from local time now, e.g. seconds = 90 expires at now +
				// 1 min 30 s; no sliding renewal on read.
				HttpRuntime.Cache.Insert(
					cacheKey,
					cacheObj,
					null,
					DateTime.Now.AddSeconds(seconds),
					System.Web.Caching.Cache.NoSlidingExpiration,
					System.Web.Caching.CacheItemPriority.Normal,
					null);
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// 设置Cache
		/// </summary>
		/// <param name="cacheKey">cached的Key</param>
		/// <param name="cacheObj">cached对象</param>
		/// <param name="Minutes">超时分钟数</param>
		public static bool SetCacheByMinutes(string cacheKey, object cacheObj, double Minutes) {
			try {
				// Fractional values are allowed, e.g. 1.5 minutes expires 90 seconds after the
				// call.
				HttpRuntime.Cache.Insert(
				   cacheKey,
				   cacheObj,
				   null,
				   DateTime.Now.AddMinutes(Minutes),
				   System.Web.Caching.Cache.NoSlidingExpiration,
				   System.Web.Caching.CacheItemPriority.Normal,
				   null);
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// 设置Cache
		/// </summary>
		/// <param name="cacheKey">Cached的Key</param>
		/// <param name="cacheObj">Cached对象</param>
		/// <param name="Hours">超时时长（小时）</param>
		public static bool SetCacheByHours(string cacheKey, object cacheObj, double Hours) {
			try {
				HttpRuntime.Cache.Insert(
					cacheKey,
					cacheObj,
					null,
					DateTime.Now.AddHours(Hours),
					System.Web.Caching.Cache.NoSlidingExpiration,
					System.Web.Caching.CacheItemPriority.Normal,
					null);
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// 设置Cache
		/// </summary>
		/// <param name="cacheKey">cached的Key</param>
		/// <param name="cacheObj">cached对象</param>
		/// <param name="Days">超时时长</param>
		public static bool SetCacheByDays(string cacheKey, object cacheObj, double Days) {
			try {
				HttpRuntime.Cache.Insert(
					cacheKey,
					cacheObj,
					null,
					DateTime.Now.AddDays(Days),
					System.Web.Caching.Cache.NoSlidingExpiration,
					System.Web.Caching.CacheItemPriority.Normal,
					null);
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// 设置Cache
		/// </summary>
		/// <param name="cacheKey">cached的Key</param>
		/// <param name="cacheObj">cached对象</param>
		/// <param name="expireTime">到期时间</param>
		public static bool SetCache(string cacheKey, object cacheObj, DateTime expireTime) {
			try {
				// The caller gives the absolute expiry; a time already past makes the item expire
				// immediately.
				HttpRuntime.Cache.Insert(
					cacheKey,
					cacheObj,
					null,
					expireTime,
					System.Web.Caching.Cache.NoSlidingExpiration,
					System.Web.Caching.CacheItemPriority.Normal,
					null);
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// 设置Cache
		/// </summary>
		/// <param name="cacheKey">cacheKey</param>
		/// <param name="cacheObj">cachedString</param>
		/// <param name="milliseconds">超时时间</param>
		public static bool SetCache(string cacheKey, string cacheObj, double milliseconds) {
			try {
				// This overload wins over the object overload for string values; behaviour is the
				// same.
				HttpRuntime.Cache.Insert(
					cacheKey,
					cacheObj,
					null,
					DateTime.Now.AddMilliseconds(milliseconds),
					System.Web.Caching.Cache.NoSlidingExpiration,
					System.Web.Caching.CacheItemPriority.Normal,
					null);
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// 设置Cache
		/// </summary>
		public static bool SetCache(string cacheKey, int cacheObj, double milliseconds) {
			try {
				// The int is boxed into the cache, so GetCache returns an object that must be
				// unboxed as int.
				HttpRuntime.Cache.Insert(
					cacheKey,
					cacheObj,
					null,
					DateTime.Now.AddMilliseconds(milliseconds),
					System.Web.Caching.Cache.NoSlidingExpiration,
					System.Web.Caching.CacheItemPriority.Normal,
					null);
				return true;
			} catch {
				return false;
			}
		}
	}
}
