namespace Quavilor.Toast
{
	/// <summary>
	/// Becomes the audio element only when set. Loop and silent appear only when true, and src only
	/// when non-empty.
	/// </summary>
	public class ToastSound
	{
		/// <summary>
		/// 알림음의 URI를 설정합니다.
		/// </summary>
		public string Source { get; set; }

		/// <summary>
		/// 재생이 완료된 후 현재 세션 동안 Toast Notification이 열려있는 경우 오디오를 반복할지 여부를 설정합니다.
		/// </summary>
		public bool IsLoop { get; set; }

		/// <summary>
		/// 알람음을 재생하지 않도록 설정합니다.
		/// </summary>
		public bool IsSilent { get; set; }
	}
}
