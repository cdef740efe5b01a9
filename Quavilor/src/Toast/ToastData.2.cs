using System.Linq;
using System.Xml.Linq;

namespace Quavilor.Toast
{
    /// <summary>
    /// Builds the XML of one toast. Nothing is validated here, so required values such as an input
    /// id or an action's content are written as given.
    /// </summary>
    public class ToastData
    {
        XElement _toast;

        /// <summary>
        /// launch, The argument that will be included when the app is launched from the toast notification.
        /// </summary>
        public string LaunchArgs { get; set; }

        /// <summary>
        /// duration, Specify how long the toast will be on the screen.
        /// </summary>
        public DurationOption Duration { get; set; }

        /// <summary>
        /// activationType, foreground, The action that will occur when the notification is clicked.
        /// </summary>
        public ActivationTypeOption LaunchType { get; set; }

        /// <summary>
        /// scenario, default, Whether the Toast should be displayed as an in-app Toast(default) or a System-wide Toast.
        /// </summary>
        public ScenarioOption Scenario { get; set; }

        /// <summary>
        /// text, Title
        /// </summary>
        public string TitleText { get; set; }


        /// <summary>
        /// text, Body
        /// </summary>
        public System.Collections.Generic.List<string> BodyStrings { get; set; }

        /// <summary>
        /// image
        /// </summary>
        public System.Collections.Generic.List<ToastImage> Images { get; set; }

        /// <summary>
        /// action
        /// </summary>
        public System.Collections.Generic.List<ToastAction> Actions { get; set; }

        /// <summary>
        /// input
        /// </summary>
        public ToastInput Input { get; set; }

        /// <summary>
        /// audio
        /// </summary>
        public ToastSound Audio { get; set; }

        /// <summary>
        /// LaunchType defaults to Background rather than the enum's first value, so a toast with no
        /// launch type set still gets activationType "background".
        /// </summary>
        public ToastData()
        {
            Initialize();

            LaunchType = ActivationTypeOption.Background;
        }

        void Initialize()
        {
            BodyStrings = new System.Collections.Generic.List<string>();
            Images = new System.Collections.Generic.List<ToastImage>();
            Actions = new System.Collections.Generic.List<ToastAction>();
        }

        /// <summary>
        /// Get Toast xml string
        /// </summary>
        public string GetToastXmlString()
        {
            // A fresh root is made on every call, so calling this twice gives the same string and
            // never doubles elements.
            _toast = new XElement("toast");

            // The launch attribute is left out when LaunchArgs is null or empty.
            if (!string.IsNullOrEmpty(LaunchArgs))
            {
                _toast.Add(new XAttribute("launch", LaunchArgs));
            }

            // Duration is written only when it is Long. Any other value leaves the attribute out,
            // so the platform's short display applies.
            if (Duration == DurationOption.Long)
            {
                _toast.Add(new XAttribute("duration", FirstCharToLower(Duration.ToString())));
            }

            // activationType and scenario are always written, even at their default values.
            _toast.Add(new XAttribute("activationType", FirstCharToLower(LaunchType.ToString())));

            _toast.Add(new XAttribute("scenario", FirstCharToLower(Scenario.ToString())));

            var visual = new XElement("visual");

            var binding = new XElement("binding");
            binding.Add(new XAttribute("template", "ToastGeneric"));

            // The title becomes the first text element, so it is the toast's title. Without a
            // title, the first body string takes that place.
            if (!string.IsNullOrEmpty(TitleText))
            {
                binding.Add(new XElement("text", TitleText));
            }

            // A null entry in BodyStrings throws a NullReferenceException on the Length check.
            foreach (var txt in BodyStrings)
            {
                string subTxt = txt;
                // Each body string is cut to its first 100 characters. For example, a
                // 130-character string keeps characters 0 to 99.
                if (subTxt.Length > 100)
                {
                    subTxt = subTxt.Substring(0, 100);
                }

                binding.Add(new XElement("text", subTxt));
            }

            // HintCrop is never written, so setting it has no effect on the output.
            foreach (var image in Images)
            {
                var imageElement = new XElement("image");

                imageElement.Add(new XAttribute("placement", FirstCharToLower(image.Placement.ToString())));

                // A null Source throws an ArgumentNullException when the attribute is created,
                // because XAttribute rejects a null value.
                imageElement.Add(new XAttribute("src", image.Source));

                binding.Add(imageElement);
            }

            visual.Add(binding);

            _toast.Add(visual);

            // With Audio null, no audio element is written and the platform's default sound plays.
            // An empty audio element behaves the same way.
            if (Audio != null)
            {
                var audio = new XElement("audio");

                if (!string.IsNullOrEmpty(Audio.Source))
                {
                    audio.Add(new XAttribute("src", Audio.Source));
                }

                if (Audio.IsLoop)
                {
                    audio.Add(new XAttribute("loop", "true"));
                }

                if (Audio.IsSilent)
                {
                    audio.Add(new XAttribute("silent", "true"));
                }

                _toast.Add(audio);
            }

            // Input is written inside the actions element only. A toast with an Input but no
            // Actions drops the input silently.
            if (Actions.Count > 0)
            {
                var actions = new XElement("actions");

                if (Input != null)
                {
                    var input = new XElement("input");

                    // A null Id throws an ArgumentNullException, because XAttribute rejects a null
                    // value.
                    input.Add(new XAttribute("id", Input.Id));

                    input.Add(new XAttribute("type", FirstCharToLower(Input.Type.ToString())));

                    if (!string.IsNullOrEmpty(Input.PlaceHolderContent))
                    {
                        input.Add(new XAttribute("placeHolderContent", Input.PlaceHolderContent));
                    }

                    if (!string.IsNullOrEmpty(Input.Title))
                    {
                        input.Add(new XAttribute("title", Input.Title));
                    }

                    if (!string.IsNullOrEmpty(Input.DefaultInput))
                    {
                        input.Add(new XAttribute("defaultInput", Input.DefaultInput));
                    }

                    // Selections are written only for the Selection type. A Text input ignores any
                    // selections it holds.
                    if (Input.Type == ToastInput.InputTypeOption.Selection)
                    {
                        foreach (var selection in Input.Selections)
                        {
                            var selectionElement = new XElement("selection");

                            selectionElement.Add(new XAttribute("id", selection.Id));

                            selectionElement.Add(new XAttribute("content", selection.Content));

                            input.Add(selectionElement);
                        }
                    }

                    // The input is added before the buttons, so it comes first inside the actions
                    // element.
                    actions.Add(input);
                }

                foreach (var action in Actions)
                {
                    var actionElement = new XElement("action");

                    // Content and ActionArgs are required here. Either one being null throws an
                    // ArgumentNullException.
                    actionElement.Add(new XAttribute("content", action.Content));

                    actionElement.Add(new XAttribute("arguments", action.ActionArgs));

                    actionElement.Add(new XAttribute("activationType", FirstCharToLower(action.ActionType.ToString())));

                    if (!string.IsNullOrEmpty(action.ImageUri))
                    {
                        actionElement.Add(new XAttribute("imageUri", action.ImageUri));
                    }

                    if (!string.IsNullOrEmpty(action.HintInputId))
                    {
                        // The attribute name "hint-inputId" contains a hyphen. It ties the button
                        // to the input box with that id.
                        actionElement.Add(new XAttribute("hint-inputId", action.HintInputId));
                    }

                    actions.Add(actionElement);
                }

                _toast.Add(actions);
            }

            return _toast.ToString();
        }

        /// <summary>
        /// Turns an enum name into the camelCase form the XML uses, for example "Foreground" to
        /// "foreground". Replace swaps every occurrence of the first character, not only the first
        /// one. An empty value throws an InvalidOperationException from First().
        /// </summary>
        private string FirstCharToLower(string value)
        {
            return value.Replace(value.First(), char.ToLower(value.First()));
        }
    }

    /// <summary>
    /// Image class
    /// </summary>
    public class ToastImage
    {
        /// <summary>
        ///  required, Specifies the resource location of the image.
        /// </summary>
        public string Source { get; set; }

        public PlacementOption Placement { get; set; }

        public HintCropOption HintCrop { get; set; }

        /// <summary>
        /// Placement
        /// </summary>
        public enum PlacementOption
        {
            AppLogoOverride,
            Inline,
            Hero,
        }

        public enum HintCropOption
        {
            None,
            Circle,
        }
    }

    /// <summary>
    /// Action class
    /// </summary>
    public class ToastAction
    {
        /// <summary>
        /// button content
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// button argument
        /// </summary>
        public string ActionArgs { get; set; }

        /// <summary>
        /// button type
        /// </summary>
        public ActivationTypeOption ActionType { get; set; }

        /// <summary>
        /// Specifies an icon for a button.
        /// </summary>
        public string ImageUri { get; set; }

        /// <summary>
        /// just type is input
        /// </summary>
        public string HintInputId { get; set; }
    }
    /// <summary>
    /// input class
    /// </summary>
    public class ToastInput
    {
        /// <summary>
        /// id, required, The ID for the input.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// required, The type of control displayed to collect input from the user.
        /// </summary>
        public InputTypeOption Type { get; set; }

        /// <summary>
        /// title, Specifies the title for the input box.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// placeHolderContent, Specifies the content to be displayed when the input box is empty.
        /// </summary>
        public string PlaceHolderContent { get; set; }

        /// <summary>
        /// defaultInput, Specifies the default selection for the input.
        /// </summary>
        public string DefaultInput { get; set; }

        /// <summary>
        /// selection list
        /// </summary>
        public System.Collections.Generic.List<ToastInputSelection> Selections { get; set; }

        public ToastInput()
        {
            Selections = new System.Collections.Generic.List<ToastInputSelection>();
        }

        public enum InputTypeOption
        {
            Text,
            Selection
        }
    }
    /// <summary>
    /// inputSelection class
    /// </summary>
    public class ToastInputSelection
    {
        /// <summary>
        /// id, required, An identifier passed when the app is activated when the notification is clicked.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// content, required, Specifies the displayed content.
        /// </summary>
        public string Content { get; set; }
    }
    /// <summary>
    /// audio class
    /// </summary>
    public class ToastSound
    {
        /// <summary>
        /// src, optional, Specifies the path of sound on local directory.
        ///  - Specify the absolute path.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// loop, optional, Boolean, Indicates whether the source file should play once or repeatedly.
        ///  - true : repeatedly
        ///  - false : once (default)
        /// </summary>
        public bool IsLoop { get; set; }

        /// <summary>
        /// silent, optional, Boolean, Indicates whether to mute.
        ///  - true : mute
        ///  - false : don't mute (default)
        /// </summary>
        public bool IsSilent { get; set; }
    }
}
