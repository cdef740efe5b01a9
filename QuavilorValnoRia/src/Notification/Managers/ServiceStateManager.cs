/*
 * Keeps named service state behind one lazily created shared instance. String overloads parse a
 * name into ServiceStateType and then delegate to the typed GetState and SetState. Only the
 * FileTransferHost state is stored. It is kept as a FileTransferHostState and converted to and
 * from text.
 */
using Quavilor.Foundation.Diagnostics;
using Quavilor.ValnoRia.Notification.Messages;

using System;


namespace Quavilor.ValnoRia.Notification.Managers
{
    public class ServiceStateManager
    {
        private static ServiceStateManager _instance;
        /// <summary>
        /// Created on first access; the constructor then sets the file-transfer host to
        /// FileTransferNormal.
        /// </summary>
        public static ServiceStateManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ServiceStateManager();
                }
                return _instance;
            }
        }

        FileTransferHostState _fileTransferHostState;

        private ServiceStateManager()
        {
            SetState(ServiceStateType.FileTransferHost, FileTransferHostState.FileTransferNormal.ToString());
        }

        public ServiceStateType ParseType(string stateType)
        {
            ServiceStateType type = ServiceStateType.Invalid;
            // Enum.TryParse matches the text against ServiceStateType member names,
            // case-sensitively.
            Enum.TryParse<ServiceStateType>(stateType, out type);

            return type;
        }



        public string GetState(string stateType)
        {
            return GetState(ParseType(stateType));
        }

        public string GetState(ServiceStateType stateType)
        {
            // Any type other than FileTransferHost yields this empty string.
            string stateValue = "";
            if (stateType == ServiceStateType.FileTransferHost)
            {
                stateValue = _fileTransferHostState.ToString();
            }

            return stateValue;
        }

        public void SetState(string stateType, string value)
        {
            SetState(ParseType(stateType), value);
        }

        public void SetState(ServiceStateType stateType, string value)
        {
            // Other types are not stored, though the call is still logged below.
            if (stateType == ServiceStateType.FileTransferHost)
            {
                FileTransferHostState state = FileTransferHostState.FileTransferNormal;
                // The value text is parsed against FileTransferHostState member names with
                // Enum.TryParse.
                Enum.TryParse<FileTransferHostState>(value, out state);

                _fileTransferHostState = state;
            }

            LogManager.Instance.Write("ServiceStateType : " + stateType.ToString() + " = " + value);

        }

    }
}
