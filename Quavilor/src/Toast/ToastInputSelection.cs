namespace Quavilor.Toast
{
	/// <summary>
	/// One option of a Selection input. Id and Content become attributes of a selection element.
	/// </summary>
	public class ToastInputSelection
	{
		/// <summary>
		/// 포그라운드 앱에 작업 입력을 라우팅하기 위해 Selection과 연관된 Input 요소를 설정합니다.
		/// </summary>
		public string Id { get; set; }

		/// <summary>
		/// 입력 후, 표시할 내용을 설정합니다.
		/// </summary>
		public string Content { get; set; }
	}
}
