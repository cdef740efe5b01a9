// Stand-in for the Windows Runtime namespace Windows.Storage.FileProperties (basic properties of a file).
using System;

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        internal BasicProperties(DateTimeOffset itemDate)
        {
            ItemDate = itemDate;
        }

        public DateTimeOffset ItemDate { get; }
    }
}
