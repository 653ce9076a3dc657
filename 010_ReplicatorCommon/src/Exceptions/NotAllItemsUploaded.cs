/*
 * Exception carrying only a message; its type name identifies the condition.
 */
using System;

namespace ReplicatorCommon.Exceptions
{
    public class NotAllItemsUploaded : Exception
    {
        public NotAllItemsUploaded(string errorMessage): base(errorMessage)
        {
            
        }
    }
}
