namespace Quavilor.Toast
{
	public class ToastAction
	{
		/// <summary>
		/// 버튼에 나타나는 텍스트를 설정합니다.
		/// </summary>
		public string Content { get; set; }

		/// <summary>
		/// Notification Toast에 표시된 입력 방법으로 보내지는 추가 정보를 설정합니다.
		/// </summary>
		public string ActionArgs { get; set; }

		/// <summary>
		/// 버튼을 클릭했을 때 실행될 앱의 상태를 설정합니다.
		/// </summary>
		public ActivationTypeOption ActionType { get; set; }

		/// <summary>
		/// (선택사항) 명시된 작업 버튼 근처에 나타나는 이미지 URI를 설정합니다.
		/// </summary>
		public string ImageUri { get; set; }

		/// <summary>
		/// Id of the ToastInput this button belongs to. It is left out of the XML when null or
		/// empty.
		/// </summary>
		public string HintInputId { get; set; }
	}
}
