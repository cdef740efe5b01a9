/*
 * Handles the start of a file drag between phone and PC. Run saves the message's base64 thumbnail
 * as a timestamped PNG in the local folder and passes the file list and thumbnail name to
 * ShareManager. Send wraps a file list in a RecvDragStartCommand message and writes it to the
 * session.
 */
using System;
using System.Threading.Tasks;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Media.Imaging;
using Quavilor.ValnoRia.Notification.Configuration;
using Quavilor.ValnoRia.Notification.DataContracts;
using Quavilor.ValnoRia.Notification.Managers;

namespace Quavilor.ValnoRia.Notification.Commands
{
    public class DragStartCommand : IFlowCommand
    {
        public FlowMessage Message { get; set; }

        public DragStartCommand(FlowMessage message)
        {
            this.Message = message;
        }

        public async Task Run()
        {
            LogManager.Instance.Write("");
            var message = Message.Body.DragStart;
            // The tick count makes each drag's thumbnail name distinct, so thumbnails from
            // separate drags do not overwrite each other.
            string imageFile = GetThumbnailFile(message.Thumbnail, DateTime.Now.Ticks);
            // imageFile is an empty string when the message carried no thumbnail.
            ShareManager.Instance.ProgressDragStart(message.FileList, imageFile);
        }

        public static async Task Send(System.Collections.Generic.List<FileDataContract> fileList)
        {
            LogManager.Instance.Write("");
            FlowMessage message = new FlowMessage();
            // The command is sent as the enum member's name text.
            message.Cmd = FlowCommandType.RecvDragStartCommand.ToString();
            message.Body = new FlowMessageBody();

            DragStartDataContract dataContractBody = new DragStartDataContract();
            dataContractBody.FileList = fileList;

            message.Body.DragStart = dataContractBody;
            string jsonString = FlowMessage.ToJsonString(message);

            await FlowSessionManager.Instance.SendJsonString(jsonString);
        }

        private string GetThumbnailFile(string imageString, long ticks)
        {
            string thumbFile = $"drag_{ticks}.png";

            if (!string.IsNullOrEmpty(imageString))
            {
                ImageUtility.SaveImageFile(Convert.FromBase64String(imageString), FlowFolders.LocalFolder + "\\" + thumbFile);

                // Returns the bare file name; the file itself lives under FlowFolders.LocalFolder.
                return thumbFile;
            }

            return string.Empty;
        }
    }
}
