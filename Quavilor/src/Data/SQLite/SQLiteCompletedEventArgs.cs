using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Quavilor.Data.SQLite {
	/// <summary>일괄 작업 완료 이벤트 매개 변수 입니다.</summary>
	[DataContract]
	public class SQLiteCompletedEventArgs {
		#region Constructors
		/// <summary>
		/// CompletedCount is -1 to mark "no count given", distinct from a real count of 0.
		/// CompletedObjects is left null.
		/// </summary>
		public SQLiteCompletedEventArgs(SQLiteCommandType type, bool needEvent) {
			this.Type = type;
			this.NeedEvent = needEvent;

			this.CompletedCount = -1;
		}

		/// <summary>
		/// The list is stored by reference, not copied, so changes to the caller's list show here.
		/// </summary>
		public SQLiteCompletedEventArgs(SQLiteCommandType type, bool needEvent, List<object> completedObjects, int completedCount) {
			this.Type = type;
			this.NeedEvent = needEvent;

			this.CompletedObjects = completedObjects;
			this.CompletedCount = completedCount;
		}
		#endregion

		#region Properties

		/// <summary>SQLite 명령 유형</summary>
		[DataMember]
		public SQLiteCommandType Type {
			get;
			set;
		}

		/// <summary>이벤트 처리 유무</summary>
		[DataMember]
		public bool NeedEvent {
			get;
			set;
		}

		/// <summary>일괄 작업 완료 개체 목록 (Quavilor.Data.SQLite.v1.6.060216)</summary>
		[DataMember]
		public List<object> CompletedObjects {
			get;
			set;
		}

		/// <summary>일괄 작업 완료 수 (Quavilor.Data.SQLite.v1.6.060315)</summary>
		[DataMember]
		public int CompletedCount {
			get;
			set;
		}

		#endregion Properties
	}
}
