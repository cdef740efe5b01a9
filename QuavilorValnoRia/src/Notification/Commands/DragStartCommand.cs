/*
 * Handles the start of a file drag from the connected device and announces drags started on this
 * side. Run decodes the optional base64 thumbnail into a PNG in the local folder, named after the
 * current tick count. It then passes the file list and thumbnail file name to
 * ShareManager.ProgressDragStart. Send wraps a file list in a DragStartDataContract and writes it
 * through the shared session.
 */
using System;
using System.Collections.Generic;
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
            LogManager.Instance.Write();
            var data = Message.Body.DragStart;
            // DateTime.Now.Ticks gives each thumbnail its own name unless two drags read the same
            // tick value.
            string thumbnailPath = GetThumbnailFile(data.Thumbnail, DateTime.Now.Ticks);
            ShareManager.Instance.ProgressDragStart(data.FileList, thumbnailPath);
        }

        public async static Task Send(List<FileDataContract> fileList)
        {
            LogManager.Instance.Write();
            var message = new FlowMessage();
            message.Cmd = FlowCommandType.RecvDragStartCommand.ToString();
            message.Body = new FlowMessageBody();

            var data = new DragStartDataContract();
            data.FileList = fileList;
            message.Body.DragStart = data;

            await FlowSessionManager.Instance.SendJsonString(FlowMessage.ToJsonString(message));
        }

        /// <summary>
        /// Returns just the file name after saving, or string.Empty when no image text is given, in
        /// which case nothing is written.
        /// </summary>
        private string GetThumbnailFile(string imageString, long ticks)
        {
            string fileName = string.Format("drag_{0}.png", ticks);
            if (!string.IsNullOrEmpty(imageString))
            {
                var imgBuf = Convert.FromBase64String(imageString);
                ImageUtility.SaveImageFile(imgBuf, FlowFolders.LocalFolder + @"\" + fileName);
                return fileName;
            }

            return string.Empty;
        }
    }
}
