using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Quavilor.Toast
{
	/// <summary>
	/// Collects toast settings and turns them into one toast XML string. The lists start empty, so
	/// callers can add to them right away.
	/// </summary>
	public class ToastData
	{
		///////////////////////////////////////////////////////////////////////////////////////////
		private XElement _toast;

		///////////////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// 앱 실행 시, 전달할 명령어를 String 문자열로 설정합니다 (예: CMD:MyAppAction param1=this param2=that) (웹 문자열일 경우 앞에 'http://' 필수)
		/// 네이티브 응용 프로그램 및 웹 링크를 열 수 있습니다.
		/// 다중 명령의 경우 ';'를 구분자로 사용해야 합니다. (예: CMD:MyAppAction1 param1=this;CMD:MyAppAction2 param2=that) 
		/// </summary>
		public string LaunchArgs { get; set; }

		/// <summary>
		/// notification Toast의 지속 시간을 설정합니다.
		/// </summary>
		public DurationOption Duration { get; set; }

		/// <summary>
		/// 앱을 열 때, 실행될 앱의 상태를 설정합니다. 
		/// </summary>
		public ActivationTypeOption LaunchType { get; set; }

		/// <summary>
		/// Toast Notification의 사용 용도를 설정합니다.
		/// </summary>
		public ScenarioOption Scenario { get; set; }

		/// <summary>
		/// 타이틀 텍스트를 설정합니다.
		/// </summary>
		public string TitleText { get; set; }

		/// <summary>
		/// 바디 텍스트를 설정합니다.
		/// </summary>
		public List<string> BodyStrings { get; set; }

		/// <summary>
		/// Toast Notification 이미지 URI, 위치, Crop 여부 등을 설정합니다.
		/// </summary>
		public List<ToastImage> Images { get; set; }

		/// <summary>
		/// 수행 될 작업 (ex : 취소, 재시도 등)
		/// </summary>
		public List<ToastAction> Actions { get; set; }

		public ToastInput Input { get; set; }

		/// <summary>
		/// Toast Notification 알림음을 설정합니다.
		/// </summary>
		public ToastSound Audio { get; set; }

		///////////////////////////////////////////////////////////////////////////////////////////
		public ToastData()
		{
			Initialize();
			// Background is the default activation, so a new toast does not bring the app forward
			// unless LaunchType is changed.
			LaunchType = ActivationTypeOption.Background;
		}

		private void Initialize()
		{
			BodyStrings = new List<string>();
			Images = new List<ToastImage>();
			Actions = new List<ToastAction>();
		}

		/// <summary>
		/// 설정한 정보에 따라 toast를 생성합니다.
		/// </summary>
		/// <returns> XML 형태의 문자열 </returns>
		public string GetToastXmlString()
		{
			// toast
			_toast = new XElement("toast");
			// On null or empty the launch attribute is left out rather than written with an empty
			// value.
			if (!string.IsNullOrEmpty(LaunchArgs)) { _toast.Add(new XAttribute("launch", LaunchArgs)); }
			// Only Long is ever written. Any other duration leaves the attribute out. The name is
			// lowercased, so Long becomes "long".
			if (Duration == DurationOption.Long) { _toast.Add(new XAttribute("duration", FirstCharToLower(Duration.ToString()))); }
			_toast.Add(new XAttribute("activationType", FirstCharToLower((LaunchType == ActivationTypeOption.Activate ? ActivationTypeOption.Foreground : LaunchType).ToString())));
			// Scenario is always written, even when it still holds the enum's default value.
			_toast.Add(new XAttribute("scenario", FirstCharToLower(Scenario.ToString())));

			// toast > visual
			XElement visual = new XElement("visual");
			{
				// toast > visual > binding
				XElement binding = new XElement("binding");
				{
					// Every text, image and input element below sits inside this ToastGeneric
					// binding.
					binding.Add(new XAttribute("template", "ToastGeneric"));

					// toast > visual > binding > title
					if (!string.IsNullOrEmpty(TitleText)) { binding.Add(new XElement("text", TitleText)); }

					// toast > visual > binding > body strings
					foreach (string str in BodyStrings)
					{
						string bodyStr = str;
						// Each body line keeps only its first 100 characters, so a 150-character
						// string becomes 100. Shorter strings pass unchanged.
						if (bodyStr.Length > 100) { bodyStr = bodyStr.Substring(0, 100); }
						// Each body string becomes its own text element after the title, in list
						// order.
						binding.Add(new XElement("text", bodyStr));
					}

					// toast > visual > binding > image
					foreach (ToastImage image in Images)
					{
						XElement imageXml = new XElement("image");
						imageXml.Add(new XAttribute("placement", FirstCharToLower((image.Placement == ToastImage.PlacementOption.AppLogo ? ToastImage.PlacementOption.AppLogoOverride : image.Placement).ToString())));
						imageXml.Add(new XAttribute("src", image.Source));
						binding.Add(imageXml);
					}
				}
				visual.Add(binding);
			}
			_toast.Add(visual);

			// toast > audio
			if (Audio != null)
			{
				XElement audio = new XElement("audio");
				if (!string.IsNullOrEmpty(Audio.Source)) { audio.Add(new XAttribute("src", Audio.Source)); }
				if (Audio.IsLoop) { audio.Add(new XAttribute("loop", "true")); }
				if (Audio.IsSilent) { audio.Add(new XAttribute("silent", "true")); }
				_toast.Add(audio);
			}

			// toast > actions
			if (Actions.Count > 0)
			{
				// The actions element, and Input with it, is written only when at least one action
				// exists. An Input set on a toast with no actions never reaches the XML.
				XElement actions = new XElement("actions");
				{
					// toast > actions > input
					if (Input != null)
					{
						XElement input = new XElement("input");
						input.Add(new XAttribute("id", Input.Id));
						input.Add(new XAttribute("type", FirstCharToLower(Input.Type.ToString())));
						if (!string.IsNullOrEmpty(Input.PlaceHolderContent)) { input.Add(new XAttribute("placeHolderContent", Input.PlaceHolderContent)); }
						if (!string.IsNullOrEmpty(Input.Title)) { input.Add(new XAttribute("title", Input.Title)); }
						if (!string.IsNullOrEmpty(Input.DefaultInput)) { input.Add(new XAttribute("defaultInput", Input.DefaultInput)); }

						// toast > actions > input > selection
						if (Input.Type == ToastInput.InputTypeOption.Selection)
						{
							// Selections are written only for the Selection type. Any selections
							// on a Text input are ignored.
							foreach (var selection in Input.Selections)
							{
								XElement child = new XElement("selection");
								child.Add(new XAttribute("id", selection.Id));
								child.Add(new XAttribute("content", selection.Content));
								input.Add(child);
							}
						}

						// The input is added before the buttons, so it always comes first inside
						// actions.
						actions.Add(input);
					}

					// toast > actions > action
					foreach (ToastAction action in Actions)
					{
						XElement actionXml = new XElement("action");
						actionXml.Add(new XAttribute("content", action.Content));
						actionXml.Add(new XAttribute("arguments", action.ActionArgs));
						actionXml.Add(new XAttribute("activationType", FirstCharToLower(action.ActionType.ToString())));
						if (!string.IsNullOrEmpty(action.ImageUri)) { actionXml.Add(new XAttribute("imageUri", action.ImageUri)); }
						if (!string.IsNullOrEmpty(action.HintInputId)) { actionXml.Add(new XAttribute("hint-inputId", action.HintInputId)); }

						actions.Add(actionXml);
					}
				}
				_toast.Add(actions);
			}

			// _toast is rebuilt on every call, so the result always reflects the current property
			// values.
			return _toast.ToString();
		}

		/// <summary>
		/// Lowercases an enum name's first letter to match the XML spelling. For example,
		/// "AppLogoOverride" becomes "appLogoOverride".
		/// </summary>
		private string FirstCharToLower(string value) { return value.Replace(value.First(), char.ToLower(value.First())); }
	}
}
