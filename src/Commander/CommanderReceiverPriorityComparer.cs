/*
 * Orders commander receivers by their Priority values, with lower values first.
 */
using System.Collections.Generic;

namespace SmsServer.Commander
{
    public class CommanderReceiverPriorityComparer : IComparer<ICommanderReceiver>
    {
        public int Compare(ICommanderReceiver x, ICommanderReceiver y)
        {
            // The sign of the difference decides the order: priorities 2 and 5 give -3, so x comes
            // first.
            return x.Priority - y.Priority;
        }
    }
}
