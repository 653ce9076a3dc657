/*
 * Message-only exception that, unlike BackBlazeHttpException, holds no status code or error code.
 */
using System;

namespace CloudInteractionManager.BackBlaze.Exceptions
{
    public class BackBlazeResponseWithNotSuccessStatusCodeException : Exception
    {

        public BackBlazeResponseWithNotSuccessStatusCodeException(string errorMessage) : base(errorMessage)
        {
        }

    }
}
