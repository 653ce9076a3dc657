/*
 * Plain exception carrying only a message, with no extra fields or status code.
 */
using System;

namespace CloudInteractionManager.BackBlaze.Exceptions
{

    public class BackBlazeInvalidPartSizeException : Exception
    {

        public BackBlazeInvalidPartSizeException(string errorMessage) : base(errorMessage)
        {
        }

    }
}
