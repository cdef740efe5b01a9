namespace Quavilor.Data.Xml {
	using System;
	using System.Collections.Generic;
	using System.Xml.Serialization;

	/// <summary>XML 데이터 직력화 유틸리티 클래스입니다.</summary>
	public sealed class XmlDataSerializer {
		#region Fields

		/// <summary>직력화된 xml 데이터 키프레임 저장</summary>
		public static Dictionary<Type, XmlSerializer> _cache = new Dictionary<Type, XmlSerializer>();

		// thread locking
		private static object SyncRootCache = new Object();

		#endregion Fields

		#region Methods

		/// <summary>타입에 따라 직력화된 xml 데이터 키프레임 생성합니다.</summary>
		/// <param name="type">직력화할 타입</param>
		/// <returns>직력화된 데이터 키프레임</returns>
		public static XmlSerializer Create(Type type) {
			// Callers get one shared serializer per Type, created on first request.
			XmlSerializer xmlSerializer;

			// return from cache if we have it
			lock(SyncRootCache) {
				if (_cache.TryGetValue(type, out xmlSerializer)) {
					return xmlSerializer;
				}
			}

			// otherwise create it
			lock (type) {
				// Runs outside the cache lock so that a slow build does not block lookups for
				// other types. Two threads may both build a serializer for the same type, and the
				// last one stored wins.
				xmlSerializer = XmlSerializer.FromTypes(new[] { type })[0];
			}

			// save it into the cache
			lock (SyncRootCache) {
				// The indexer overwrites rather than adding, so a duplicate build does not throw.
				_cache[type] = xmlSerializer;
			}

			return xmlSerializer;
		}
		#endregion
	}
}
