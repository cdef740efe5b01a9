/*
 * Carries a test command, its ID, file type and file count between parts of the app, either as a
 * ValueSet or as a launch URI string. The ValueSet form uses keys taken from the member names, so
 * ToValueSet and the ValueSet constructor match each other.
 */
using System;
using Quavilor.Foundation.Collections;
using Quavilor.Foundation.Diagnostics;
using Windows.Foundation.Collections;

namespace Quavilor.ValnoRia.Notification.Test
{
    public class ValnoRiaTestMessage
    {
        public string ID = "";
        public string Command = "";
        public string FileType = "";
        public int FileCount = 0;

        public Uri LaunchUri
        {
            // The ID is joined into the URI without escaping.
            get { return new Uri("sec-uap-valnoria:ValnoRiaTest?Tag=AutoTest;ID=" + ID); }
        }

        public ValnoRiaTestMessage()
        {
            // Only this constructor makes a new GUID, and the others take the ID from the caller.
            ID = Guid.NewGuid().ToString();
        }

        public ValnoRiaTestMessage(string id, string command)
        {
            ID = id;
            Command = command;
        }
        public ValnoRiaTestMessage(string id, string command, string fileType, int fileCount)
        {
            ID = id;
            Command = command;
            FileType = fileType;
            FileCount = fileCount;
        }

        /// <summary>
        /// Fields are read in order, and an exception is logged instead of thrown. Fields read
        /// before the failure keep their new values, and the rest keep their initial values.
        /// </summary>
        public ValnoRiaTestMessage(ValueSet valueSet)
        {
            try
            {
                // The "as string" casts give null when a key is missing or holds a value that is
                // not a string.
                ID = ValueSetConverter.GetData(valueSet, () => ID) as string;
                Command = ValueSetConverter.GetData(valueSet, () => Command) as string;
                FileType = ValueSetConverter.GetData(valueSet, () => FileType) as string;
                // A missing or non-int FileCount makes this cast throw, so the exception is caught
                // and logged.
                FileCount = (int)ValueSetConverter.GetData(valueSet, () => FileCount);
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("(ValueSet inputs): " + e.ToString());
            }
        }       

        public ValueSet ToValueSet()
        {
            ValueSet valueSet = new ValueSet();
            ValueSetConverter.AddData(ref valueSet, () => ID, ID);
            ValueSetConverter.AddData(ref valueSet, () => Command, Command);
            ValueSetConverter.AddData(ref valueSet, () => FileType, FileType);
            ValueSetConverter.AddData(ref valueSet, () => FileCount, FileCount);
            return valueSet;
        }

        public string GetUriString()
        {
            // sec-uap-valnoria:ValnoRiaTest?Tag=AutoTest;ID=410C11D5-B788-442F-B4BE-1A5F8DA9E306;Command=Start;FileType=Image;FileCount=10
            return string.Format("{0};Command={1};FileType={2};FileCount={3}", LaunchUri.OriginalString, Command, FileType, FileCount);
        }
    }
}
