using System;
using System.Collections.Generic;

namespace Quavilor.Toast
{
	/// <summary>
	/// A single input field in the actions area. It is written only when the toast has at least one
	/// action.
	/// </summary>
	public class ToastInput
	{
		public enum InputTypeOption { Text, Selection };

		///////////////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// 포그라운드 앱에 작업 입력을 라우팅하기 위해 작업 요소와 연관된 Input 요소를 설정합니다.
		/// </summary>
		public string Id { get; set; }

		/// <summary>
		/// 콘텐츠를 제공할 수 있는 입력 유형을 설정합니다. (Text|Selection)
		/// </summary>
		public InputTypeOption Type { get; set; }

		/// <summary>
		/// 사용자에게 표시할 텍스트(입력창 제목?)를 설정합니다.
		/// </summary>
		public string Title { get; set; }

		/// <summary>
		/// 현재 비어 있을 때 입력 요소가 표시하는 텍스트를 설정합니다.
		/// </summary>
		public string PlaceHolderContent { get; set; }

		/// <summary>
		/// default(최초입력) 텍스트 값을 설정합니다.
		/// </summary>
		public string DefaultInput { get; set; }

		/// <summary>
		/// Type이 SELECTION일 경우, 선택 옵션을 설정합니다.
		/// </summary>
		public List<ToastInputSelection> Selections { get; set; }

		/// <summary>
		/// Selections starts empty so options can be added directly. It is read only when Type is
		/// Selection.
		/// </summary>
		public ToastInput() { Selections = new List<ToastInputSelection>(); }
	}
}
