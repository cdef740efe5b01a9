namespace Quavilor.Toast
{
	/// <summary>
	/// One image of the toast. Placement is written lowercased, so Hero becomes "hero". Source goes
	/// out unchanged as src.
	/// </summary>
	public class ToastImage
	{
		///////////////////////////////////////////////////////////////////////////////////////////
		public enum PlacementOption { AppLogoOverride, Inline, Hero, AppLogo /* placed as AppLogoOverride */ };

		public enum HintCropOption { None, Circle };

		///////////////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Notification Toast 상단에 보이게 되는 图片의 URI를 설정합니다.
		/// </summary>
		public string Source { get; set; }

		/// <summary>
		/// Notification Toast 상단에 보이게 되는 图片의 위치를 설정합니다.
		/// </summary>
		public PlacementOption Placement { get; set; }

		/// <summary>
		/// Notification Toast 상단에 보이게 되는 图片이 영역에 자동으로 맞게 하기 위해서 이미지를 잘라낼지 여부를 설정합니다.
		/// </summary>
		public HintCropOption HintCrop { get; set; }
	}
}
